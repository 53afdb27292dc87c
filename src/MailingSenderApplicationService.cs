/*
 * Sends email through one SMTP client that `Initialize` configures along with a default sender and
 * recipient. Each send method first checks that `Initialize` has run. It then fills in missing
 * addresses from those defaults and builds a `MailMessage` with CC, BCC, file attachments and
 * alternate views. The message goes to `Send`, which retries once on certain recipient errors, and
 * is disposed whether or not sending succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace VallaLio.Business.Mailing.Service.MailingContext
{
    public class MailingSenderApplicationService : IMailingSenderApplicationService
    {
        /// <summary>
        /// Set only by `Initialize`; used when a send call passes no recipients or no sender.
        /// </summary>
        private string defaultEmailTo;
        private string defaultEmailFrom;
        /// <summary>
        /// Stays null until `Initialize` runs, and `ThrowIfNotInitialized` uses that null as its
        /// "not configured" signal.
        /// </summary>
        private SmtpClient smtp;

        public MailingSenderApplicationService()
        {}

        /// <summary>Initializes SMTP service configuration</summary>
        public void Initialize(string defaultEmailTo, string defaultEmailFrom, string smtpServerHost, int smtpMailPort, bool enableSsl, string smtpUser, string smtpPassword)
        {
            this.defaultEmailTo = defaultEmailTo;
            this.defaultEmailFrom = defaultEmailFrom;

            smtp = new SmtpClient(smtpServerHost, smtpMailPort);
            smtp.EnableSsl = enableSsl;

            // Credentials are attached only for a non-blank user name; otherwise the client keeps
            // its default credential setting.
            if (!String.IsNullOrWhiteSpace(smtpUser))
            {
                smtp.Credentials = new NetworkCredential(smtpUser, smtpPassword);
            }
        }

        /// <summary>Send an email in HTML format</summary>
        public void SendHtmlEmail(string subject, string htmlBody, ICollection<string> to = null, string from = null, ICollection<string> cc = null, ICollection<string> bcc = null, ICollection<string> attachment = null, ICollection<LinkedResource> resources=null, string plainBody=null)
        {
            ThrowIfNotInitialized();

            // A null or empty list falls back to the default recipient.
            to = to != null && to.Count > 0 ? to : new[] { defaultEmailTo };
            // Only a null sender falls back to the default; an empty string is passed through
            // unchanged.
            from = from ?? defaultEmailFrom;

            MailMessage msg = new MailMessage(from, String.Join(",", to))
            {
                Subject = subject,
                IsBodyHtml = true // Set the body of the mail message as HTML format.
            };

            string plainText = plainBody;
            // A blank plain body is replaced by a fixed notice so the text/plain alternative is
            // never empty for clients that cannot show HTML.
            if (String.IsNullOrWhiteSpace(plainBody))
            {
                plainText = "The content of this email can only be read in programs that support HTML format.";
            }

            AlternateView alternateHtmlView = AlternateView.CreateAlternateViewFromString(htmlBody, Encoding.Default, "text/html");

            if (resources != null)
            {
                // Linked resources go on the HTML view so its markup can reference them by content
                // ID.
                foreach (LinkedResource linkedResource in resources)
                {
                    alternateHtmlView.LinkedResources.Add(linkedResource);
                }
            }

            if (cc != null && cc.Count > 0)
            {
                msg.CC.Add(String.Join(",", cc));
            }

            if (bcc != null && bcc.Count > 0)
            {
                msg.Bcc.Add(String.Join(",", bcc));
            }

            if (attachment != null)
            {
                foreach (string att in attachment)
                {
                    try
                    {
                        // Paths that do not exist, or whose attachment creation throws, are
                        // skipped and the message is sent without them.
                        if (System.IO.File.Exists(att))
                        {
                            msg.Attachments.Add(new Attachment(att));
                        }
                    }
                    catch (Exception) { }
                }
            }

            // The plain view is added before the HTML view because MIME multipart/alternative puts
            // the preferred form last, so HTML-capable clients show the HTML version.
            msg.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(plainText, null, "text/plain"));
            msg.AlternateViews.Add(alternateHtmlView);
            msg.IsBodyHtml = true;

            try
            {
                Send(msg);
            }
            finally
            {
                // Disposing releases the attachments' file handles and the views even when `Send`
                // throws.
                msg.Dispose();
            }
        }

        /// <summary>Send an email in PLAIN format</summary>
        public void SendPlainEmail(string subject, string body, ICollection<string> to = null, string from = null, ICollection<string> cc = null, ICollection<string> bcc = null, ICollection<string> attachment = null, ICollection<LinkedResource> resources=null)
        {
            ThrowIfNotInitialized();

            to = to != null && to.Count > 0 ? to : new[] { defaultEmailTo };
            from = from ?? defaultEmailFrom;

            MailMessage msg = new MailMessage(from, String.Join(",",to))
            {
                Subject = subject,
                IsBodyHtml = true // Set the body of the mail message as HTML format.
            };

            //Add the CC and BCC if it is provided.
            if (cc != null && cc.Count > 0)
            {
                msg.CC.Add(String.Join(",", cc));
            }

            if (bcc != null && bcc.Count > 0)
            {
                msg.Bcc.Add(String.Join(",", bcc));
            }

            if (attachment != null)
            {
                foreach (string att in attachment)
                {
                    try
                    {
                        if (System.IO.File.Exists(att))
                        {
                            msg.Attachments.Add(new Attachment(att));
                        }
                    }
                    catch (Exception) { }
                }
            }

            // The plain body is carried only as a text/plain alternate view, and any linked
            // resources are attached to that view.
            AlternateView plainView = AlternateView.CreateAlternateViewFromString(body, null, "text/plain");
            if (resources != null)
            {
                foreach (LinkedResource linkedResource in resources)
                {
                    plainView.LinkedResources.Add(linkedResource);
                }
            }

            msg.AlternateViews.Add(plainView);
            // Overrides the `true` set in the initializer above, so the message is marked as plain
            // text.
            msg.IsBodyHtml = false;

            try
            {
                Send(msg);
            }
            finally
            {
                msg.Dispose();
            }
        }

        /// <summary>
        /// Makes at most two attempts. For example, if the first attempt fails with `MailboxBusy`,
        /// it waits 5 seconds and tries again. If the second attempt fails the same way, it waits
        /// again and then rethrows because `i + 1 == 2`.
        /// </summary>
        private void Send(MailMessage msg)
        {
            //2 attempts:
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    smtp.Send(msg);

                    // A successful send leaves the loop, so a message is not resent after it has
                    // been accepted.
                    break;
                }
                catch (SmtpFailedRecipientException ex)
                {
                    switch (ex.StatusCode)
                    {
                        case SmtpStatusCode.MailboxBusy:
                        case SmtpStatusCode.MailboxUnavailable:
                        case SmtpStatusCode.TransactionFailed:
                            System.Threading.Thread.Sleep(5000);

                            if (i + 1 == 2)
                            {
                                throw;
                            }
                            break;
                        // Other status codes are rethrown at once, and exception types other than
                        // `SmtpFailedRecipientException` are never caught here.
                        default:
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Guards both send methods so that calling them before `Initialize` fails with a clear
        /// message rather than a null reference on `smtp`.
        /// </summary>
        private void ThrowIfNotInitialized()
        {
            if (smtp == null)
            {
                throw new Exception("SMTP is not initialized.");
            }
        }
    }
}
