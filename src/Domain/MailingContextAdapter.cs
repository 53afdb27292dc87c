/*
 * Converts between the stored mailing entities and the DTOs the application layer hands out, and
 * parses the JSON placeholder lists. MapToDto copies scalar fields, ids and foreign keys out; for
 * a campaign it also maps each delivery, but it never maps navigation properties such as the
 * message, contact or logs. CopyToEntity goes the other way onto an entity the caller supplies,
 * new or already loaded, and never copies Id, so the key stays the one the database assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VallaLio.Business.Mailing.Common;

namespace VallaLio.Business.Mailing.Domain.MailingContext
{
    /// <summary>
    /// Maps the mailing entities to DTOs and back; a null entity maps to null.
    /// </summary>
    public static class MailingContextAdapter
    {
        public static MailContactDto MapToDto(MailContact entity)
        {
            if (entity == null) return null;
            return new MailContactDto { Id = entity.Id, To = entity.To, AppCode = entity.AppCode, ContactData = entity.ContactData };
        }

        public static MailMessageDto MapToDto(MailMessage entity)
        {
            if (entity == null) return null;
            return new MailMessageDto { Id = entity.Id, Subject = entity.Subject, Content = entity.Content };
        }

        public static MailDeliveryDto MapToDto(MailDelivery entity)
        {
            if (entity == null) return null;
            return new MailDeliveryDto
            {
                Id = entity.Id,
                MailCampaignId = entity.MailCampaignId,
                ContactId = entity.ContactId,
                Planned = entity.Planned,
                Delivered = entity.Delivered,
                DeliveryData = entity.DeliveryData
            };
        }

        public static MailCampaignDto MapToDto(MailCampaign entity)
        {
            if (entity == null) return null;
            // Only the deliveries already loaded into the entity's collection are mapped, each
            // through the delivery overload.
            return new MailCampaignDto
            {
                Id = entity.Id,
                MessageId = entity.MessageId,
                Planned = entity.Planned,
                StartedSending = entity.StartedSending,
                FinishedSending = entity.FinishedSending,
                DeactivatedDate = entity.DeactivatedDate,
                MailDeliveries = entity.MailDeliveries.Select(d => MapToDto(d)).ToList()
            };
        }

        /// <summary>Reads a JSON array of {"AttributeCode":…,"Value":…}; null or blank gives null.</summary>
        public static ICollection<MailAttributeDto> GetAttributesFromDefinition(string definition)
        {
            // Blank input is checked first because JsonSerializer throws on empty text; the JSON
            // literal null also gives null, and property names must match in case. Example:
            // [{"AttributeCode":"name","Value":"Ann"}] gives one attribute, name = Ann.
            if (String.IsNullOrWhiteSpace(definition)) return null;
            return JsonSerializer.Deserialize<List<MailAttributeDto>>(definition);
        }

        public static MailContact CopyToEntity(MailContactDto dto, MailContact entity)
        {
            // Neither argument may be null; the entity is changed in place and returned, so a
            // caller can pass a new one to add or a tracked one to update.
            entity.To = dto.To;
            entity.AppCode = dto.AppCode;
            entity.ContactData = dto.ContactData;
            return entity;
        }

        public static MailMessage CopyToEntity(MailMessageDto dto, MailMessage entity)
        {
            entity.Subject = dto.Subject;
            entity.Content = dto.Content;
            return entity;
        }

        public static MailDelivery CopyToEntity(MailDeliveryDto dto, MailDelivery entity)
        {
            entity.MailCampaignId = dto.MailCampaignId;
            entity.ContactId = dto.ContactId;
            entity.Planned = dto.Planned;
            entity.Delivered = dto.Delivered;
            entity.DeliveryData = dto.DeliveryData;
            return entity;
        }
    }
}
