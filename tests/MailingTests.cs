/*
 * Runs the mailing services end to end against a real SQLite file and an in-process netDumbster
 * SMTP server, then checks both the stored rows and the mails the server caught. Each test writes
 * through one MailingApplicationService and reads back through a fresh one from Open, so
 * assertions see what was saved rather than what the writing context still tracks. Sending tests
 * use the shared sender, which the constructor points at the test server's random port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using netDumbster.smtp;
using VallaLio.Business.Mailing.Common;
using VallaLio.Business.Mailing.Data.Context;
using VallaLio.Business.Mailing.Domain.MailingContext;
using VallaLio.Business.Mailing.Service.MailingContext;
using VallaLio.Seed.NLayer.ExceptionHandling;
using Xunit;

namespace VallaLio.Business.Mailing.Tests
{
    /// <summary>
    /// Each test has a SQLite file of its own and a real SMTP server on 127.0.0.1.
    /// </summary>
    public class MailingTests : IDisposable
    {
        /// <summary>
        /// Contact attributes that set {name} to Ann, for the placeholder checks.
        /// </summary>
        private const string Ann = "[{\"AttributeCode\":\"name\",\"Value\":\"Ann\"}]";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own database file.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        /// <summary>
        /// Pooling is off so that no pooled connection keeps the file open when Dispose deletes it.
        /// </summary>
        private string Connection => $"Data Source={db};Pooling=False";
        /// <summary>
        /// A random loopback port keeps test runs from clashing; the constructor reads the port
        /// back.
        /// </summary>
        private readonly SimpleSmtpServer smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        private readonly MailingSenderApplicationService sender = new MailingSenderApplicationService();
        private readonly MailingApplicationService app;

        public MailingTests()
        {
            app = Open();
            // No SSL and no credentials, since the test server takes plain SMTP; SendsHtmlMail
            // checks both default addresses.
            sender.Initialize("default@example.com", "from@example.com", "127.0.0.1", smtp.Configuration.Port, false, null, null);
        }

        public void Dispose()
        {
            smtp.Stop();
            File.Delete(db);
        }

        /// <summary>A new service over a new context on the test's file, to read back what was saved.</summary>
        private MailingApplicationService Open() => new MailingApplicationService { MailingCtx = new MailingContext(Connection) };

        private MailContactDto Contact(string to, string data = null) => new MailContactDto { To = to, AppCode = "app", ContactData = data };

        /// <summary>
        /// Both subject and body hold {name} and {code}, so each test can see which source filled
        /// which placeholder.
        /// </summary>
        private MailCampaignDto Campaign(DateTimeOffset planned, params MailContactDto[] contacts) =>
            app.CreateMailCampaign(new MailMessageDto { Subject = "Hi {name} {code}", Content = "<p>{name} {code}</p>" }, contacts, planned);

        private string[] LogCodes(int deliveryId)
        {
            // Logs are read through a context of their own because the DTOs carry none; each entry
            // reads as code:data, so a Sent log with null data gives "Sent:".
            using var ctx = new MailingContext(Connection);
            return ctx.Set<MailDeliveryLog>().Where(l => l.MailDeliveryId == deliveryId).Select(l => l.LogCode + ":" + l.Data).ToArray();
        }

        [Fact]
        public void KeepsContacts()
        {
            var ann = app.AddContact(Contact("ann@example.com"));
            // The returned DTO is changed and sent back, and the Id it carries picks the row to
            // update.
            ann.To = "ann@example.org";
            app.UpdateContact(ann);
            var list = app.AddContactList(new[] { Contact("bob@example.com"), Contact("cid@example.com") }).ToList();
            list[1].AppCode = "other";
            // No contact has Id 999, so its slot in the result is null and no row is added, as the
            // last assertion checks.
            var updated = app.UpdateContactList(new[] { list[1], new MailContactDto { Id = 999 } }).ToList();

            var read = Open();
            Assert.Equal("ann@example.org", read.GetContact(ann.Id).To);
            Assert.Equal("bob@example.com", read.GetContact(list[0].Id).To);
            Assert.Equal("other", read.GetContact(list[1].Id).AppCode);
            Assert.Null(updated[1]);
            Assert.Null(read.GetContact(999));
        }

        [Fact]
        public void FindsContacts()
        {
            // Only the third contact has AppCode "other", for the GetContactListForApp check.
            app.AddContactList(new[] { Contact("ann@example.com"), Contact("bob@example.org"), new MailContactDto { To = "cid@example.org", AppCode = "other" } });

            // The query matches part of the address: example.org matches bob and cid but not ann.
            Assert.Equal(new[] { "bob@example.org", "cid@example.org" }, Open().GetContactList("example.org").Select(c => c.To));
            // A whitespace query counts as blank and returns all three contacts.
            Assert.Equal(3, Open().GetContactList(" ").Count);
            Assert.Equal(new[] { "cid@example.org" }, Open().GetContactListForApp("other").Select(c => c.To));
        }

        [Fact]
        public void KeepsMailMessages()
        {
            var message = app.AddMailMessage(new MailMessageDto { Subject = "S", Content = "C" });
            message.Content = "Changed";
            app.UpdateMailMessage(message);

            Assert.Equal("Changed", Open().GetMailMessage(message.Id).Content);
            // An unknown message id gives null.
            Assert.Null(app.UpdateMailMessage(new MailMessageDto { Id = 999 }));
        }

        [Fact]
        public void KeepsDeliveries()
        {
            // The campaign is planned for tomorrow, and its one delivery has no planned time of
            // its own.
            var campaign = Campaign(DateTimeOffset.Now.AddDays(1), Contact("ann@example.com"));
            var first = campaign.MailDeliveries.Single();
            // A second delivery for the same campaign and contact, planned for tomorrow, so it is
            // not yet pending.
            var later = app.AddMailDelivery(new MailDeliveryDto { MailCampaignId = campaign.Id, ContactId = first.ContactId, Planned = DateTimeOffset.Now.AddDays(1) });
            // Planning the first delivery a minute ago makes it due, because pending deliveries
            // are chosen by their own planned time.
            first.Planned = DateTimeOffset.Now.AddMinutes(-1);
            first.DeliveryData = "[]";
            app.UpdateMailDelivery(first);

            var read = Open();
            Assert.Equal("[]", read.GetMailDelivery(first.Id).DeliveryData);
            Assert.Equal(later.Planned, read.GetMailDelivery(later.Id).Planned);
            // Only the first delivery is due; the later one waits until tomorrow.
            Assert.Equal(new[] { first.Id }, read.GetPendingMailDeliveries().Select(d => d.Id));
        }

        [Fact]
        public void PlansCampaigns()
        {
            // Ann is stored first, so her Id is found and reused; bob and cid have Id 0, find no
            // row and are added as new contacts.
            var ann = app.AddContact(Contact("ann@example.com"));
            var campaign = Campaign(DateTimeOffset.Now, ann, Contact("bob@example.com"));
            // A second campaign on the same message, again with Ann, adds no new contact.
            var again = app.CreateMailCampaign(campaign.MessageId, new[] { ann }, DateTimeOffset.Now);
            // Cid becomes the third delivery of the first campaign.
            app.AddDeliveriesToMailCampaign(campaign.Id, new[] { Contact("cid@example.com") });
            app.CampaignSendingStarted(campaign.Id);
            app.CampaignSendingFinished(campaign.Id);
            app.DeactivateCampaign(again.Id);

            var read = Open();
            var stored = read.GetMailCampaign(campaign.Id);
            Assert.Equal(3, stored.MailDeliveries.Count);
            Assert.Equal(ann.Id, stored.MailDeliveries.First().ContactId);
            // Three contacts in all, because Ann was reused by both campaigns rather than copied.
            Assert.Equal(3, read.GetContactList(null).Count);
            Assert.NotNull(stored.StartedSending);
            Assert.NotNull(stored.FinishedSending);
            Assert.NotNull(read.GetMailCampaign(again.Id).DeactivatedDate);
            // An unknown message id or campaign id gives null instead of throwing.
            Assert.Null(app.CreateMailCampaign(999, new[] { ann }, DateTimeOffset.Now));
            Assert.Null(app.AddDeliveriesToMailCampaign(999, new[] { ann }));
        }

        [Fact]
        public void SendsOneCampaignWithPlaceholdersFilled()
        {
            var campaign = Campaign(DateTimeOffset.Now, Contact("ann@example.com", Ann), Contact("bob@example.com"));
            var annDelivery = campaign.MailDeliveries.First();
            // The contact fills {name} before the delivery's attributes are read; the subject takes contact attributes only.
            annDelivery.DeliveryData = "[{\"AttributeCode\":\"name\",\"Value\":\"Zed\"},{\"AttributeCode\":\"code\",\"Value\":\"X1\"}]";
            app.UpdateMailDelivery(annDelivery);

            // The campaign is planned for now, so it is due and both of its deliveries are sent.
            var sent = app.SendPendingCampaign(campaign.Id, sender);

            Assert.NotNull(sent.StartedSending);
            Assert.NotNull(sent.FinishedSending);
            Assert.All(Open().GetMailCampaign(campaign.Id).MailDeliveries, d => Assert.NotNull(d.Delivered));
            Assert.Equal(new[] { "Sent:" }, LogCodes(annDelivery.Id));
            // Ann's mail is picked by recipient because the order in which the server receives
            // mails is not asserted.
            var mail = smtp.ReceivedEmail.Single(m => m.ToAddresses.Single().Address == "ann@example.com");
            Assert.Equal("Hi Ann {code}", mail.Headers["Subject"]);
            // Body trace: the contact data turns {name} into Ann first, so the delivery's Zed
            // finds no {name} left, and X1 fills {code}.
            Assert.Contains("<p>Ann X1</p>", mail.Data);
            Assert.Equal(2, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void RefusesUnknownOrFutureCampaign()
        {
            var future = Campaign(DateTimeOffset.Now.AddHours(1), Contact("ann@example.com"));

            // A campaign id that does not exist throws.
            Assert.Throws<BusinessRulesException>(() => app.SendPendingCampaign(999, sender));
            // A campaign planned an hour ahead is not due yet, so it also throws.
            Assert.Throws<BusinessRulesException>(() => app.SendPendingCampaign(future.Id, sender));
            // Neither call sent anything.
            Assert.Equal(0, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void SendsEveryPendingCampaign()
        {
            var due = Campaign(DateTimeOffset.Now, Contact("ann@example.com"));
            var future = Campaign(DateTimeOffset.Now.AddHours(1), Contact("bob@example.com"));

            // Only the due campaign is sent and returned; the future one is not even marked as
            // started.
            var sent = app.SendPendingCampaigns(sender);

            Assert.Equal(new[] { due.Id }, sent.Select(c => c.Id));
            var read = Open();
            Assert.NotNull(read.GetMailCampaign(due.Id).FinishedSending);
            Assert.Null(read.GetMailCampaign(future.Id).StartedSending);
            Assert.Equal("ann@example.com", smtp.ReceivedEmail.Single().ToAddresses.Single().Address);
        }

        [Fact]
        public void SendsPendingDeliveries()
        {
            // The campaign is planned an hour ahead, but its delivery has no planned time, so
            // sending by delivery still picks it up.
            var campaign = Campaign(DateTimeOffset.Now.AddHours(1), Contact("ann@example.com", Ann));

            app.SendPendingDeliveries(sender);

            Assert.NotNull(Open().GetMailDelivery(campaign.MailDeliveries.Single().Id).Delivered);
            Assert.Equal("Hi Ann {code}", smtp.ReceivedEmail.Single().Headers["Subject"]);
        }

        [Fact]
        public void FailedAndDeactivatedDeliveriesAreNotSent()
        {
            // A contact with no address makes the send fail, which leaves one Failed log with some
            // data and Delivered still null.
            var noAddress = Campaign(DateTimeOffset.Now, Contact(null));
            var deactivated = Campaign(DateTimeOffset.Now, Contact("bob@example.com"));
            // The campaign is deactivated before anything is sent, so its delivery is skipped.
            app.DeactivateCampaign(deactivated.Id);

            app.SendPendingDeliveries(sender);

            var failed = noAddress.MailDeliveries.Single().Id;
            Assert.Matches("^Failed:.+", Assert.Single(LogCodes(failed)));
            Assert.Null(Open().GetMailDelivery(failed).Delivered);
            // Nothing is pending now: one delivery has a Failed log and the other belongs to a
            // deactivated campaign.
            Assert.Empty(Open().GetPendingMailDeliveries());
            // Sending the campaign directly still skips the failed delivery; the log count stays
            // at one and no mail goes out.
            app.SendPendingCampaign(noAddress.Id, sender);
            Assert.Single(LogCodes(failed));
            Assert.Equal(0, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void SendsHtmlMail()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "attached");

            // No recipient or sender is given, so the defaults from Initialize are used; the path
            // to a file that does not exist does not stop the send.
            sender.SendHtmlEmail("Html", "<b>Hello</b>", cc: new[] { "cc@example.com" }, bcc: new[] { "bcc@example.com" }, attachment: new[] { file, "missing.txt" }, plainBody: "Hello plain");
            // The file can go now because the server already holds the mail data.
            File.Delete(file);

            var mail = smtp.ReceivedEmail.Single();
            Assert.Equal("default@example.com", mail.ToAddresses.Single().Address);
            Assert.Equal("cc@example.com", mail.CcAddresses.Single().Address);
            Assert.Equal("bcc@example.com", mail.BccAddresses.Single().Address);
            Assert.Equal("from@example.com", mail.FromAddress.Address);
            Assert.Contains("Hello plain", mail.Data);
            // The mail carries both the plain-text body and the HTML body.
            Assert.Contains("<b>Hello</b>", mail.Data);
            Assert.Contains(Path.GetFileName(file), mail.Data);
            // A sender that was never initialized throws; Assert.Throws requires exactly
            // Exception, not a subtype of it.
            Assert.Throws<Exception>(() => new MailingSenderApplicationService().SendHtmlEmail("S", "B"));
            // Empty cc and bcc lists mean none.
            sender.SendHtmlEmail("No copies", "<b>Hello</b>", cc: new string[0], bcc: new string[0]);
            // The two mails are the first one and the one with no copies.
            Assert.Equal(2, smtp.ReceivedEmailCount);
        }

        [Fact]
        public void SendsPlainMail()
        {
            // An explicit recipient and sender take the place of the defaults.
            sender.SendPlainEmail("Plain", "Hello plain", to: new[] { "ann@example.com" }, from: "me@example.com");

            var mail = smtp.ReceivedEmail.Single();
            Assert.Equal("ann@example.com", mail.ToAddresses.Single().Address);
            Assert.Equal("me@example.com", mail.FromAddress.Address);
            // The body goes out as text/plain.
            Assert.Contains("text/plain", mail.Data);
            Assert.Contains("Hello plain", mail.Data);
            sender.SendPlainEmail("No copies", "Hello plain", cc: new string[0], bcc: new string[0]);
            // Empty copy lists still let the second mail go out.
            Assert.Equal(2, smtp.ReceivedEmailCount);
        }
    }
}
