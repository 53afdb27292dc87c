/*
 * One recorded event on a delivery, such as "Sent" or "Failed", with its time and data.
 */
using System;

namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    public class MailDeliveryLog
    {
        public int Id { get; set; }
        public int MailDeliveryId { get; set; }
        public string LogCode { get; set; }
        public DateTimeOffset LogDate { get; set; }
        public string Data { get; set; }
    }
}
