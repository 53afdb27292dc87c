/*
 * A stored subject and body shared by campaigns.
 */
namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    public class MailMessage
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
    }
}
