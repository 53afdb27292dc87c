/*
 * A stored recipient: its address, application code and JSON placeholder attributes.
 */
namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    public class MailContact
    {
        public int Id { get; set; }
        public string To { get; set; }
        public string AppCode { get; set; }
        public string ContactData { get; set; }
    }
}
