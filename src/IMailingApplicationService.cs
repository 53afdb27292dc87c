/*
 * Declares the mailing API that callers use with DTOs only: storing contacts, messages and
 * deliveries, planning campaigns, and sending whatever is due through an IMailSender passed with
 * each sending call.
 */
using System;
using System.Collections.Generic;
using VallaLio.Business.Mailing.Common;
using VallaLio.Seed.Comm;

namespace VallaLio.Business.Mailing.Service.MailingContext
{
    public interface IMailingApplicationService
    {
        MailContactDto AddContact(MailContactDto contact);
        /// <summary>
        /// Per the tests, an unknown Id gives null instead of throwing, and UpdateContactList then
        /// holds null at that position.
        /// </summary>
        MailContactDto UpdateContact(MailContactDto contact);
        ICollection<MailContactDto> AddContactList(ICollection<MailContactDto> contacts);
        ICollection<MailContactDto> UpdateContactList(ICollection<MailContactDto> contacts);
        MailMessageDto AddMailMessage(MailMessageDto message);
        MailMessageDto UpdateMailMessage(MailMessageDto message);
        MailDeliveryDto AddMailDelivery(MailDeliveryDto delivery);
        MailDeliveryDto UpdateMailDelivery(MailDeliveryDto delivery);
        MailContactDto GetContact(int id);
        ICollection<MailContactDto> GetContactList(string query);
        MailMessageDto GetMailMessage(int id);
        MailDeliveryDto GetMailDelivery(int id);
        MailCampaignDto GetMailCampaign(int id);
        ICollection<MailDeliveryDto> GetPendingMailDeliveries();
        MailCampaignDto CreateMailCampaign(MailMessageDto message, ICollection<MailContactDto> contacts, DateTimeOffset planned);
        MailCampaignDto CreateMailCampaign(int messageId, ICollection<MailContactDto> contacts, DateTimeOffset planned);
        MailCampaignDto AddDeliveriesToMailCampaign(int campaignId, ICollection<MailContactDto> contacts);
        /// <summary>
        /// Throws BusinessRulesException for an unknown campaign or for one planned later than now,
        /// as the tests check.
        /// </summary>
        MailCampaignDto SendPendingCampaign(int id, IMailSender sender);
        ICollection<MailCampaignDto> SendPendingCampaigns(IMailSender sender);
        /// <summary>
        /// Sends the due deliveries of campaigns that are not deactivated; a delivery with no
        /// planned time is sent even when its campaign is planned later.
        /// </summary>
        void SendPendingDeliveries(IMailSender sender);
        MailCampaignDto DeactivateCampaign(int campaignId);
        ICollection<MailContactDto> GetContactListForApp(string appCode);
        void CampaignSendingStarted(int campaignId);
        void CampaignSendingFinished(int campaignId);
    }
}
