/*
 * Finds the front client for a guest sent by the reservation service, or makes one from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PluginInstance.RpcMethods;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace PluginInstance.Helpers
{
    public static class GuestHelper
    {
        /// <summary>
        /// The client with the guest's id, else the first client found by the guest's first phone,
        /// else a new client with the guest's id (or a new id), name, surname, phones, first card
        /// and emails. The first phone and the first email become the main ones.
        /// </summary>
        public static IClient GetOrCreateClient(Guest guest, IEditSession editSession, ICredentials credentials)
        {
            var client = guest.GuestId.HasValue ? TryGetClientById(guest.GuestId.Value) : null;
            var phones = guest.Phones?.Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>();

            if (client == null && phones.Count > 0)
            {
                client = PluginContext.Operations
                    .SearchClients(phones[0], credentials, SearchType.Exact, ClientFields.Phone).FirstOrDefault();
            }

            if (client != null)
            {
                return client;
            }

            client = PluginContext.Operations.CreateClient(
                guest.GuestId ?? Guid.NewGuid(),
                guest.Name,
                phones.Select((phone, index) => new PhoneDto { IsMain = index == 0, PhoneValue = phone }).ToList(),
                guest.Cards?.FirstOrDefault(c => !string.IsNullOrEmpty(c?.CardNumber))?.CardNumber,
                DateTime.Now,
                credentials);

            if (!string.IsNullOrEmpty(guest.Surname))
            {
                PluginContext.Operations.ChangeClientSurname(guest.Surname, client, credentials);
            }

            var emails = guest.Emails?.Where(e => !string.IsNullOrEmpty(e)).ToList() ?? new List<string>();
            if (emails.Count > 0)
            {
                PluginContext.Operations.ChangeClientEmails(
                    emails.Select((email, index) => new EmailDto { EmailValue = email, IsMain = index == 0 }).ToList(),
                    client,
                    credentials);
            }

            PluginContext.Log.Info($"Client {client.Id} created for guest {guest.Name} {guest.Surname}.");
            return client;
        }

        /// <summary>
        /// The front has no lookup that answers null for an unknown client, so a failed lookup
        /// counts as not found.
        /// </summary>
        private static IClient TryGetClientById(Guid clientId)
        {
            try
            {
                return PluginContext.Operations.GetClientById(clientId);
            }
            catch (Exception e)
            {
                PluginContext.Log.Info($"Client {clientId} not found: {e.Message}");
                return null;
            }
        }
    }
}
