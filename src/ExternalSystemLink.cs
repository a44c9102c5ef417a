/*
 * Ties a key in a named external system to the Guid of an authentication provider; all properties
 * stay publicly settable after construction.
 */
using System;

namespace Pulse {
    public class ExternalSystemLink {

        public string ExternalSystem { get; set; }

        public string Key { get; set; }

        public Guid AuthenticationProviderId { get; set; }

        public ExternalSystemLink(string externalSystem, string key, Guid authenticationProviderId) {
            ExternalSystem = externalSystem;
            Key = key;
            AuthenticationProviderId = authenticationProviderId;
        }
    }
}
