/*
 * One code and value pair read from the JSON placeholder lists.
 */
namespace VallaLio.Business.Mailing.Common
{
    public class MailAttributeDto
    {
        public string AttributeCode { get; set; }
        public string Value { get; set; }
    }
}
