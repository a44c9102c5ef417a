/*
 * Records a token issued to an account for a client. The four-argument constructor leaves
 * IssuedUtc at DateTime's default and Expiration null. The six-argument one chains to it and then
 * sets both, and a null expiration stays null.
 */
using System;

namespace Pulse.Data
{
    public class AuthorizationTokenRow
    {
        public Guid AccountId { get; set; }
        public Guid ClientId { get; set; }
        public string Token { get; set; }
        public DateTime IssuedUtc { get; set; }
        public Guid Id { get; set; }
        public DateTime? Expiration { get; set; }

        public AuthorizationTokenRow(Guid id, Guid accountId, Guid clientId, string token)
        {
            Id = id;
            AccountId = accountId;
            Token = token;
            ClientId = clientId;
        }

        public AuthorizationTokenRow(Guid id, Guid accountId, Guid clientId, string token, DateTime issuedUtc, DateTime? expiration)
            : this(id, accountId, clientId, token)
        {
            IssuedUtc = issuedUtc;
            Expiration = expiration;
        }
    }
}
