/*
 * A stored campaign: one message planned for a time and sent to the contact of each delivery, with
 * stamps for when sending starts and finishes and when the campaign is deactivated.
 */
using System;
using System.Collections.Generic;

namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    public class MailCampaign
    {
        public int Id { get; set; }
        public int MessageId { get; set; }
        public MailMessage Message { get; set; }
        public DateTimeOffset Planned { get; set; }
        public DateTimeOffset? StartedSending { get; set; }
        public DateTimeOffset? FinishedSending { get; set; }
        public DateTimeOffset? DeactivatedDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so deliveries can be added to a new campaign before it is
        /// saved.
        /// </summary>
        public ICollection<MailDelivery> MailDeliveries { get; set; } = new List<MailDelivery>();
    }
}
