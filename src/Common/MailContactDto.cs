namespace VallaLio.Business.Mailing.Common
{
    public class MailContactDto
    {
        public int Id { get; set; }
        public string To { get; set; }
        public string AppCode { get; set; }
        /// <summary>JSON array of {"AttributeCode":…,"Value":…} that fills the mail's placeholders.</summary>
        public string ContactData { get; set; }
    }
}
