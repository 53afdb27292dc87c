using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using VallaLio.Business.Mailing.Common;
using VallaLio.Seed.NLayer.Data;

namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    /// <summary>
    /// Domain service over the mailing unit of work; every change is saved at once.
    /// </summary>
    public class MailingService
    {
        private readonly IDataContext ctx;

        public MailingService(IDataContext ctx)
        {
            this.ctx = ctx;
        }

        public MailContact AddContact(MailContactDto contact) => Add(MailingContextAdapter.CopyToEntity(contact, new MailContact()));

        public MailContact UpdateContact(MailContactDto contact) => Update<MailContact>(contact.Id, e => MailingContextAdapter.CopyToEntity(contact, e));

        public ICollection<MailContact> AddContactList(ICollection<MailContactDto> contacts) => contacts.Select(AddContact).ToList();

        public ICollection<MailContact> UpdateContactList(ICollection<MailContactDto> contacts) => contacts.Select(UpdateContact).ToList();

        public MailContact GetContact(int id) => ctx.Set<MailContact>().Find(id);

        /// <summary>Contacts whose address contains the query; all of them when it is blank.</summary>
        public ICollection<MailContact> GetContactList(string query)
        {
            var contacts = ctx.Set<MailContact>().AsQueryable();
            if (!String.IsNullOrWhiteSpace(query))
            {
                contacts = contacts.Where(c => c.To.Contains(query));
            }
            return contacts.ToList();
        }

        public ICollection<MailContact> GetContactListForApp(string appCode) => ctx.Set<MailContact>().Where(c => c.AppCode == appCode).ToList();

        public MailMessage AddMailMessage(MailMessageDto message) => Add(MailingContextAdapter.CopyToEntity(message, new MailMessage()));

        public MailMessage UpdateMailMessage(MailMessageDto message) => Update<MailMessage>(message.Id, e => MailingContextAdapter.CopyToEntity(message, e));

        public MailMessage GetMailMessage(int id) => ctx.Set<MailMessage>().Find(id);

        public MailDelivery AddMailDelivery(MailDeliveryDto delivery) => Add(MailingContextAdapter.CopyToEntity(delivery, new MailDelivery()));

        public MailDelivery UpdateMailDelivery(MailDeliveryDto delivery) => Update<MailDelivery>(delivery.Id, e => MailingContextAdapter.CopyToEntity(delivery, e));

        public MailDelivery GetMailDelivery(int id) => ctx.Set<MailDelivery>().Find(id);

        /// <summary>
        /// Deliveries not delivered, with no "Failed" log, of a campaign not deactivated, whose planned
        /// time has passed or is unset; SQLite cannot compare DateTimeOffset in a query, so the planned
        /// time is compared after loading.
        /// </summary>
        public ICollection<MailDelivery> GetPendingMailDeliveries()
        {
            return ctx.Set<MailDelivery>().Include(d => d.Contact).Include(d => d.Logs).Include(d => d.MailCampaign).ThenInclude(c => c.Message)
                .Where(d => d.Delivered == null && !d.Logs.Any(l => l.LogCode == "Failed") && d.MailCampaign.DeactivatedDate == null)
                .AsEnumerable().Where(d => d.Planned == null || d.Planned <= DateTimeOffset.Now).ToList();
        }

        /// <summary>Adds the message, then a campaign on it planned then, with one delivery per contact.</summary>
        public MailCampaign CreateMailCampaign(MailMessageDto message, ICollection<MailContactDto> contacts, DateTimeOffset planned)
        {
            return CreateMailCampaign(AddMailMessage(message).Id, contacts, planned);
        }

        /// <summary>A campaign on a stored message, with one delivery per contact; null when there is no such message.</summary>
        public MailCampaign CreateMailCampaign(int messageId, ICollection<MailContactDto> contacts, DateTimeOffset planned)
        {
            var message = ctx.Set<MailMessage>().Find(messageId);
            if (message == null) return null;
            var campaign = new MailCampaign { Message = message, Planned = planned };
            ctx.Set<MailCampaign>().Add(campaign);
            return AddDeliveries(campaign, contacts);
        }

        public MailCampaign AddDeliveriesToMailCampaign(int campaignId, ICollection<MailContactDto> contacts)
        {
            var campaign = GetCampaign(campaignId);
            if (campaign == null) return null;
            return AddDeliveries(campaign, contacts);
        }

        /// <summary>The campaign with its message, deliveries, their contacts and logs; null when there is none.</summary>
        public MailCampaign GetCampaign(int id) => Campaigns().FirstOrDefault(c => c.Id == id);

        /// <summary>Campaigns not deactivated, not finished and planned at or before now, loaded as GetCampaign loads one.</summary>
        public ICollection<MailCampaign> GetPendingCampaigns()
        {
            return Campaigns().Where(c => c.DeactivatedDate == null && c.FinishedSending == null)
                .AsEnumerable().Where(c => c.Planned <= DateTimeOffset.Now).ToList();
        }

        public void CampaignSendingStarted(int campaignId) => Update<MailCampaign>(campaignId, c => c.StartedSending = DateTimeOffset.Now);

        public void CampaignSendingFinished(int campaignId) => Update<MailCampaign>(campaignId, c => c.FinishedSending = DateTimeOffset.Now);

        public MailCampaign DeactivateCampaign(int campaignId) => Update<MailCampaign>(campaignId, c => c.DeactivatedDate = DateTimeOffset.Now);

        /// <summary>Saves the changes made to a campaign of this unit of work.</summary>
        public MailCampaign UpdateCampaign(MailCampaign campaign)
        {
            ctx.SaveChanges();
            return campaign;
        }

        /// <summary>Saves the changes made to the tracked deliveries, their new logs included.</summary>
        public void ApplyChangesMailDelivery() => ctx.SaveChanges();

        private IQueryable<MailCampaign> Campaigns()
        {
            return ctx.Set<MailCampaign>().Include(c => c.Message)
                .Include(c => c.MailDeliveries).ThenInclude(d => d.Contact)
                .Include(c => c.MailDeliveries).ThenInclude(d => d.Logs);
        }

        /// <summary>One delivery more per contact: a stored contact is used as it is, any other is added.</summary>
        private MailCampaign AddDeliveries(MailCampaign campaign, ICollection<MailContactDto> contacts)
        {
            foreach (var contact in contacts)
            {
                var entity = ctx.Set<MailContact>().Find(contact.Id) ?? MailingContextAdapter.CopyToEntity(contact, new MailContact());
                campaign.MailDeliveries.Add(new MailDelivery { Contact = entity });
            }
            ctx.SaveChanges();
            return campaign;
        }

        private T Add<T>(T entity) where T : class
        {
            ctx.Set<T>().Add(entity);
            ctx.SaveChanges();
            return entity;
        }

        private T Update<T>(int id, Action<T> change) where T : class
        {
            var entity = ctx.Set<T>().Find(id);
            if (entity == null) return null;
            change(entity);
            ctx.SaveChanges();
            return entity;
        }
    }
}
