/*
 * Runs one campaign end to end: it sets up the SMTP sender, stores a message and two contacts as a
 * campaign that is due now, sends it and prints each contact's delivery time.
 */
using System;
using System.Collections.Generic;
using VallaLio.Business.Mailing.Common;
using VallaLio.Business.Mailing.Service.MailingContext;

namespace VallaLio.Business.Mailing.Example
{
    /// <summary>
    /// Sends one campaign to two contacts through the SMTP server given on the command line
    /// (host and port, default 127.0.0.1 2525); the data is kept in Mailing.db in the working folder.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = args.Length > 0 ? args[0] : "127.0.0.1";
            // A second argument that is not a number makes int.Parse throw FormatException.
            var port = args.Length > 1 ? int.Parse(args[1]) : 2525;

            var sender = new MailingSenderApplicationService();
            // Sends without SSL and without an SMTP user or password, and uses the same address as
            // the default recipient and sender.
            sender.Initialize("news@example.com", "news@example.com", host, port, false, null, null);
            var mailing = new MailingApplicationService();

            var contacts = new List<MailContactDto>
            {
                new MailContactDto { To = "ann@example.com", AppCode = "example", ContactData = "[{\"AttributeCode\":\"name\",\"Value\":\"Ann\"}]" },
                new MailContactDto { To = "bob@example.com", AppCode = "example", ContactData = "[{\"AttributeCode\":\"name\",\"Value\":\"Bob\"}]" }
            };
            var message = new MailMessageDto { Subject = "News for {name}", Content = "<p>Hello {name}, here is our news.</p>" };
            // The campaign is planned for now, so it is already due when it is sent below; a later
            // time would make SendPendingCampaign throw.
            var campaign = mailing.CreateMailCampaign(message, contacts, DateTimeOffset.Now);

            campaign = mailing.SendPendingCampaign(campaign.Id, sender);
            foreach (var delivery in campaign.MailDeliveries)
            {
                // A delivery carries only a contact id, so the address is looked up; Delivered
                // stays empty for a mail that failed.
                Console.WriteLine($"{mailing.GetContact(delivery.ContactId).To}: delivered {delivery.Delivered}");
            }
        }
    }
}
