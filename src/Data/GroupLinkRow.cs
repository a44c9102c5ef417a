/*
 * Ties a group to a key in an external system and to an authentication provider, with a row id of
 * its own. It has the same shape as the account link row, with a group id in place of the account
 * id.
 */
using System;

namespace Pulse.Data
{
    public class GroupLinkRow
    {
        public Guid Id { get; set; }
        public Guid GroupId { get; set; }
        public string ExternalSystem { get; set; }
        public string ExternalSystemKey { get; set; }
        public Guid AuthenticationProviderId { get; set; }

        public GroupLinkRow(Guid id, Guid groupID, string externalSystem,
            string externalSystemKey, Guid authenticationProviderId)
        {
            Id = id;
            GroupId = groupID;
            ExternalSystem = externalSystem;
            ExternalSystemKey = externalSystemKey;
            AuthenticationProviderId = authenticationProviderId;
        }
    }
}
