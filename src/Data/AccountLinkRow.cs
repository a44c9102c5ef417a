/*
 * Ties an account to a key in an external system and to the authentication provider the link
 * belongs to, with a row id of its own. The constructor copies each argument into the matching
 * property.
 */
using System;

namespace Pulse.Data
{
    public class AccountLinkRow
    {
        public Guid Id { get; set; }
        public Guid AccountId { get; set; }
        public string ExternalSystem { get; set; }
        public string ExternalSystemKey { get; set; }
        public Guid AuthenticationProviderId { get; set; }

        public AccountLinkRow(Guid id, Guid accountID, string externalSystem,
            string externalSystemKey, Guid authenticationProviderId)
        {
            Id = id;
            AccountId = accountID;
            ExternalSystem = externalSystem;
            ExternalSystemKey = externalSystemKey;
            AuthenticationProviderId = authenticationProviderId;
        }
    }
}
