/*
 * Exposes mailing operations as calls that take and return DTOs. Each call builds a domain
 * MailingService over a shared data context and maps the entities it returns with
 * MailingContextAdapter. Sending selects the eligible deliveries and marks the campaign as
 * started. Each delivery then goes through an IMailSender with placeholders filled in its subject
 * and body, gets a "Sent" or "Failed" log and is saved at once, and the campaign is marked
 * finished. The data context is created on first use and reused by every later call on the same
 * instance, unless a caller set MailingCtx beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using VallaLio.Business.Mailing.Common;
using VallaLio.Business.Mailing.Data.Context;
using VallaLio.Business.Mailing.Domain.MailingContext;
using VallaLio.Seed.NLayer;
using VallaLio.Seed.NLayer.Data;
using VallaLio.Seed.NLayer.ExceptionHandling;
using VallaLio.Seed.Comm;
using VallaLio.Seed.Logging;

namespace VallaLio.Business.Mailing.Service.MailingContext
{
    public class MailingApplicationService : IMailingApplicationService
    {
        /// <summary>
        /// Context shared by every MailingService this instance creates; while it is null,
        /// GetContext creates a MailingContext and stores it here, so setting it before any call
        /// lets the caller supply its own.
        /// </summary>
        public IDataContext MailingCtx { get; set; }

        #region Mailing

        public MailContactDto AddContact(MailContactDto contact)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var c = svc.AddContact(contact);
            return MailingContextAdapter.MapToDto(c);
        }

        public MailContactDto UpdateContact(MailContactDto contact)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var c = svc.UpdateContact(contact);
            return MailingContextAdapter.MapToDto(c);
        }

        public ICollection<MailContactDto> AddContactList(ICollection<MailContactDto> contacts)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            ICollection<MailContact> result = svc.AddContactList(contacts);
            // Select is lazy; ToList below runs the mapping at once and returns a concrete list
            // rather than a deferred query.
            var list = result.Select(c =>
            {
                return MailingContextAdapter.MapToDto(c);
            });

            return list.ToList();
        }

        public ICollection<MailContactDto> UpdateContactList(ICollection<MailContactDto> contacts)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            ICollection<Domain.MailingContext.MailContact> result = svc.UpdateContactList(contacts);
            var list = result.Select(c =>
            {
                return MailingContextAdapter.MapToDto(c);
            });

            return list.ToList();
        }

        public MailMessageDto AddMailMessage(MailMessageDto message)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.AddMailMessage(message);
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailMessageDto UpdateMailMessage(MailMessageDto message)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.UpdateMailMessage(message);
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailDeliveryDto AddMailDelivery(MailDeliveryDto delivery)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.AddMailDelivery(delivery);
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailDeliveryDto UpdateMailDelivery(MailDeliveryDto delivery)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.UpdateMailDelivery(delivery);
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailContactDto GetContact(int id)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.GetContact(id);
            return MailingContextAdapter.MapToDto(entity);
        }


        public ICollection<MailContactDto> GetContactList(string query)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entities = svc.GetContactList(query);
            var result = entities.Select(o =>
            {
                return MailingContextAdapter.MapToDto(o);
            });
            return result.ToList();
        }

        public MailMessageDto GetMailMessage(int id)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.GetMailMessage(id);
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailDeliveryDto GetMailDelivery(int id)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.GetMailDelivery(id);
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailCampaignDto GetMailCampaign(int id)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entity = svc.GetCampaign(id);
            return MailingContextAdapter.MapToDto(entity);
        }


        public ICollection<MailDeliveryDto> GetPendingMailDeliveries()
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var entities = svc.GetPendingMailDeliveries();

            // A null result from the domain is passed through as null rather than turned into an
            // empty list.
            if (entities == null)
            {
                return null;
            }
            var result = entities.Select(d =>
            {
                return MailingContextAdapter.MapToDto(d);
            });
            return result.ToList();
        }

        public MailCampaignDto CreateMailCampaign(MailMessageDto message, ICollection<MailContactDto> contacts, DateTimeOffset planned)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            MailCampaign entity = svc.CreateMailCampaign(message, contacts, planned);
            // When the domain service returns no campaign, the caller gets null instead of a
            // mapped DTO.
            if (entity == null) return null;
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailCampaignDto CreateMailCampaign(int messageId, ICollection<MailContactDto> contacts, DateTimeOffset planned)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            MailCampaign entity = svc.CreateMailCampaign(messageId, contacts, planned);
            if (entity == null) return null;
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailCampaignDto AddDeliveriesToMailCampaign(int campaignId, ICollection<MailContactDto> contacts)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            MailCampaign entity = svc.AddDeliveriesToMailCampaign(campaignId, contacts);
            if (entity == null) return null;
            return MailingContextAdapter.MapToDto(entity);
        }

        public MailCampaignDto SendPendingCampaign(int id, IMailSender sender)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            MailCampaign camp = svc.GetCampaign(id);
            if (camp == null)
            {
                // Thrown only when GetCampaign returns null; nothing else is checked at this
                // point.
                throw new BusinessRulesException("Campaign does not exists or is already active");
            }
            // Only a Planned time strictly later than now blocks sending, so a campaign planned
            // for exactly now is allowed through.
            if (camp.Planned>DateTimeOffset.Now)
            {
                throw new BusinessRulesException("The campaign cannot be sent. Planning date after the current date.");
            }
            // A delivery is eligible if its own Planned is null or not in the future, it has no
            // Delivered time, it has no log coded "Failed", and its campaign is attached and not
            // deactivated. For example, a delivery with Planned null, Delivered null and one
            // "Failed" log is skipped, so failures are not retried here. ToList takes a snapshot
            // before SendDeliveries adds logs to these same objects.
            var deliveries = camp.MailDeliveries.Where(d => (d.Planned == null || d.Planned <= DateTimeOffset.Now) &&
                    (d.Delivered == null && !d.Logs.Any(l => l.LogCode.Equals("Failed")) && d.MailCampaign != null && d.MailCampaign.DeactivatedDate == null)).ToList();


            // Marked as started before any mail goes out; if an exception escapes SendDeliveries,
            // EndProcess and CampaignSendingFinished below are never reached.
            svc.CampaignSendingStarted(camp.Id);
            var processLog = Logg.BeginProcess($"CampaignSendingStarted - CampaingId: {camp.Id}");

            SendDeliveries(sender, svc, deliveries);

            Logg.EndProcess(processLog);


            svc.CampaignSendingFinished(camp.Id);

            // The deliveries were taken from camp.MailDeliveries, so the Delivered times and logs
            // set during sending appear in this mapping.
            return MailingContextAdapter.MapToDto(camp);


        }

        /// <summary>
        /// Applies the same eligibility filter as SendPendingCampaign to every pending campaign.
        /// The finish is recorded differently here: FinishedSending is set on the entity and saved
        /// through UpdateCampaign, and the mapped result of that call is discarded.
        /// </summary>
        public ICollection<MailCampaignDto> SendPendingCampaigns(IMailSender sender)
        {
            var process = Logg.BeginProcess("SendDeliveries");
            var svc = new Domain.MailingContext.MailingService(GetContext());
            ICollection<MailCampaign> campaigns = svc.GetPendingCampaigns();

            if (campaigns != null && campaigns.Count > 0)
            {
                foreach (var campaign in campaigns)
                {
                    var deliveries = campaign.MailDeliveries.Where(d => (d.Planned == null || d.Planned <= DateTimeOffset.Now) &&
                    (d.Delivered == null && !d.Logs.Any(l => l.LogCode.Equals("Failed")) && d.MailCampaign != null && d.MailCampaign.DeactivatedDate == null)).ToList();

                    svc.CampaignSendingStarted(campaign.Id);

                    SendDeliveries(sender, svc, deliveries);

                    campaign.FinishedSending = DateTimeOffset.Now;
                    MailingContextAdapter.MapToDto(svc.UpdateCampaign(campaign));

                }
            }
            Logg.EndProcess(process);

            // Null from GetPendingCampaigns gives null, and an empty collection gives an empty
            // list after the logging above has still run.
            if (campaigns == null) return null;

            return campaigns.Select(c =>
            {
                return MailingContextAdapter.MapToDto(c);
            }).ToList();
        }

        /// <summary>
        /// Sends whatever GetPendingMailDeliveries returns, without the per-delivery filter of the
        /// campaign paths and without marking any campaign started or finished.
        /// </summary>
        public void SendPendingDeliveries(IMailSender sender)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var pendingDeliveries = svc.GetPendingMailDeliveries().ToList();
            SendDeliveries(sender, svc, pendingDeliveries);
        }

        /// <summary>
        /// Sends every delivery in order, recording the outcome on the delivery and persisting it
        /// before moving to the next. A null or empty list only opens and closes the log process.
        /// </summary>
        private static void SendDeliveries(IMailSender sender, Domain.MailingContext.MailingService svc, List<MailDelivery> pendingDeliveries)
        {
            // When the list is null, the logged count is a null string.
            var processLog = Logg.BeginProcess("SendDeliveries", new Dictionary<string, string> { { "TotalPendingDeliveries", pendingDeliveries?.Count.ToString() } });
            if (pendingDeliveries != null && pendingDeliveries.Count > 0)
            {

                var totalDelivered = 0;
                foreach (var delivery in pendingDeliveries)
                {
                    // A missing campaign or message gives a null body, and the replacement helpers
                    // keep it null.
                    var htmlBody = delivery.MailCampaign?.Message?.Content;
                    htmlBody = ReplaceBodyAttributes(delivery, htmlBody);
                    var subject = ReplaceSubjectAttributes(delivery, delivery?.MailCampaign?.Message?.Subject);

                    try
                    {
                        // Each mail has exactly one recipient, the contact's To address; a missing
                        // contact puts a null entry in the array.
                        sender.SendHtmlEmail(subject, htmlBody, new string[] { delivery.Contact?.To });
                        // Delivered is set only when SendHtmlEmail returns without throwing.
                        delivery.Delivered = DateTimeOffset.Now;
                        delivery.Logs.Add(new MailDeliveryLog()
                        {
                            LogCode = "Sent",
                            LogDate = DateTimeOffset.Now
                        });
                    }
                    catch (Exception ex)
                    {
                        // The exception message is kept in Data, and the "Failed" code is what the
                        // campaign filters use to exclude this delivery later.
                        delivery.Logs.Add(new MailDeliveryLog()
                        {
                            LogCode = "Failed",
                            LogDate = DateTimeOffset.Now,
                            Data = ex.Message
                        });
                    }
                    finally
                    {
                        // Runs after success and failure alike, so progress is saved one delivery
                        // at a time; an exception from saving leaves the loop and skips the rest.
                        svc.ApplyChangesMailDelivery();
                    }
                    // Counts attempts, failed ones included. With 450 pending deliveries, progress
                    // is logged as "450/200" and "450/400", then a final total of 450.
                    totalDelivered++;
                    if (totalDelivered % 200 == 0)
                    {
                        Logg.Info($"SendDeliveries - {pendingDeliveries.Count}/{totalDelivered} mails delivered - MailCampaign Id: {delivery.MailCampaignId}");
                    }
                }
                // The list is known to be non-empty here, and the campaign id logged is the first
                // delivery's, even when the list mixes campaigns.
                Logg.Info($"SendDeliveries - {totalDelivered} Mails delivered - MailCampaign Id: {pendingDeliveries.FirstOrDefault().MailCampaignId}");


            }

            Logg.EndProcess(processLog);
        }

        #endregion

        public MailCampaignDto DeactivateCampaign(int campaignId)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var c = svc.DeactivateCampaign(campaignId);
            return MailingContextAdapter.MapToDto(c);
        }

        public ICollection<MailContactDto> GetContactListForApp(string appCode)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            var result = svc.GetContactListForApp(appCode);
            var list = result.Select(s =>
            {
                return MailingContextAdapter.MapToDto(s);
            });

            return list.ToList();
        }

        /// <summary>
        /// Public wrappers around the same domain calls that SendPendingCampaign makes itself, for
        /// callers that drive sending in their own steps.
        /// </summary>
        public void CampaignSendingStarted(int campaignId)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            svc.CampaignSendingStarted(campaignId);
        }

        public void CampaignSendingFinished(int campaignId)
        {
            var svc = new Domain.MailingContext.MailingService(GetContext());
            svc.CampaignSendingFinished(campaignId);
        }

        /// <summary>
        /// Replaces each "{Code}" token in the subject with the matching contact attribute value;
        /// delivery attributes are not applied to subjects. For example, code Order with value 42
        /// turns "Ref {Order}" into "Ref 42".
        /// </summary>
        private static string ReplaceSubjectAttributes(MailDelivery delivery, string subject)
        {
            var contactAttrs = MailingContextAdapter.GetAttributesFromDefinition(delivery.Contact?.ContactData);

            if (contactAttrs != null)
            {
                foreach (var attr in contactAttrs)
                {
                    subject = subject?.Replace("{" + attr.AttributeCode + "}", attr.Value);
                }
            }

            return subject;
        }

        /// <summary>
        /// Contact attributes are applied before delivery attributes, so when both define the same
        /// code the contact value wins, because the token is already gone when the delivery pass
        /// runs.
        /// </summary>
        private static string ReplaceBodyAttributes(MailDelivery delivery, string htmlBody)
        {
            var contactAttrs = MailingContextAdapter.GetAttributesFromDefinition(delivery.Contact?.ContactData);
            var deliveryAttrs = MailingContextAdapter.GetAttributesFromDefinition(delivery.DeliveryData);

            if (contactAttrs != null)
            {
                foreach (var attr in contactAttrs)
                {
                    htmlBody = htmlBody?.Replace("{" + attr.AttributeCode + "}", attr.Value);
                }
            }

            if (deliveryAttrs != null)
            {
                foreach (var attr in deliveryAttrs)
                {
                    htmlBody = htmlBody?.Replace("{" + attr.AttributeCode + "}", attr.Value);
                }
            }
            return htmlBody;
        }

        private IDataContext GetContext()
        {
            // The assignment inside the null-coalescing expression stores the new context, so only
            // the first call creates one and every later MailingService shares it.
            return this.MailingCtx ?? (this.MailingCtx = new Data.Context.MailingContext());
        }
    }
}
