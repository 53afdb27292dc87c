/*
 * Subject and body of a mail, which may hold {code} placeholders.
 */
namespace VallaLio.Business.Mailing.Common
{
    public class MailMessageDto
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
    }
}
