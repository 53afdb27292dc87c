/*
 * One mail to one contact in a campaign, linked by ids; Delivered stays null until it is sent, and
 * an unset Planned means due at once.
 */
using System;

namespace VallaLio.Business.Mailing.Common
{
    public class MailDeliveryDto
    {
        public int Id { get; set; }
        public int MailCampaignId { get; set; }
        public int ContactId { get; set; }
        public DateTimeOffset? Planned { get; set; }
        public DateTimeOffset? Delivered { get; set; }
        /// <summary>JSON array of {"AttributeCode":…,"Value":…} that fills the body's placeholders.</summary>
        public string DeliveryData { get; set; }
    }
}
