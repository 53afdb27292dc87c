/*
 * Adds to IMailSender the SMTP setup and a plain-text send. Initialize must come first; sending
 * without it throws, and the default addresses it takes are used when a send names no recipient or
 * sender.
 */
using System.Collections.Generic;
using System.Net.Mail;
using VallaLio.Seed.Comm;

namespace VallaLio.Business.Mailing.Service.MailingContext
{
    public interface IMailingSenderApplicationService : IMailSender
    {
        void Initialize(string defaultEmailTo, string defaultEmailFrom, string smtpServerHost, int smtpMailPort, bool enableSsl, string smtpUser, string smtpPassword);

        void SendPlainEmail(string subject, string body, ICollection<string> to = null, string from = null, ICollection<string> cc = null, ICollection<string> bcc = null, ICollection<string> attachment = null, ICollection<LinkedResource> resources = null);
    }
}
