/*
 * One mail of a campaign to one contact, with its own optional planned time, its delivered time,
 * its extra placeholder data and its event logs.
 */
using System;
using System.Collections.Generic;

namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    public class MailDelivery
    {
        public int Id { get; set; }
        public int MailCampaignId { get; set; }
        public MailCampaign MailCampaign { get; set; }
        public int ContactId { get; set; }
        public MailContact Contact { get; set; }
        public DateTimeOffset? Planned { get; set; }
        public DateTimeOffset? Delivered { get; set; }
        public string DeliveryData { get; set; }
        /// <summary>
        /// A "Failed" entry here keeps the delivery out of later pending queries.
        /// </summary>
        public ICollection<MailDeliveryLog> Logs { get; set; } = new List<MailDeliveryLog>();
    }
}
