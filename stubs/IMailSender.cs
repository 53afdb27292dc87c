// Stand-in for the VallaLio.Seed framework (not to be had): what sends a mail.
using System.Collections.Generic;
using System.Net.Mail;

namespace VallaLio.Seed.Comm
{
    public interface IMailSender
    {
        void SendHtmlEmail(string subject, string htmlBody, ICollection<string> to = null, string from = null, ICollection<string> cc = null, ICollection<string> bcc = null, ICollection<string> attachment = null, ICollection<LinkedResource> resources = null, string plainBody = null);
    }
}
