/*
 * Holds the fields decrypted from an authorization ticket and decides whether the ticket still
 * matches a given account key and resource.
 */
using System;

namespace Pulse
{
    public class AuthorizationTicket
    {
        public AuthorizationTicket(string accountKey, string resource, DateTime timestamp, AuthorizationTicketType type)
        {
            AccountKey = accountKey;
            Resource = resource;
            Timestamp = timestamp;
            Type = type;
        }

        public string AccountKey { get; private set; }
        public string Resource { get; private set; }
        public DateTime Timestamp { get; private set; }
        public AuthorizationTicketType Type { get; private set; }

        public bool IsValidFor(string accountKey, string resource)
        {
            return AccountKey == accountKey && Resource == resource && IsCurrent();
        }

        /// <summary>
        /// A ticket stamped 12:00 UTC passes until just before 12:15. The subtraction ignores
        /// DateTimeKind, so the timestamp must already be in UTC.
        /// </summary>
        public bool IsCurrent()
        {
            return DateTime.UtcNow - Timestamp < TimeSpan.FromMinutes(15);
        }
    }
}
