/*
 * Carries a stored campaign out to callers: its message by id, its planned, started, finished and
 * deactivated times, and its deliveries as DTOs.
 */
using System;
using System.Collections.Generic;

namespace VallaLio.Business.Mailing.Common
{
    public class MailCampaignDto
    {
        public int Id { get; set; }
        public int MessageId { get; set; }
        public DateTimeOffset Planned { get; set; }
        public DateTimeOffset? StartedSending { get; set; }
        public DateTimeOffset? FinishedSending { get; set; }
        public DateTimeOffset? DeactivatedDate { get; set; }
        public ICollection<MailDeliveryDto> MailDeliveries { get; set; }
    }
}
