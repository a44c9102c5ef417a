/*
 * Issues and checks the credentials that let client applications act for Pulse accounts:
 * registered clients, RSA-encrypted authorization tickets and stored access tokens.
 * GetAuthorizationTicket encrypts with the public key held in settings and
 * DecryptAuthorizationTicket reads the result with the private key, so both settings must hold the
 * two halves of one pair such as GenerateAuthenticationKeys produces. CanAccess and GetAccountKey
 * compare a ticket with the account in PulseContext.Current. GetAccountForTicket maps a ticket
 * back to an account through the same external-system link names. Access tokens are rows written
 * through the database and found again by GetAccountForToken, which also applies their expiration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Pulse
{
    public class AccessStore
    {
        /// <summary>
        /// Used when a token is asked to expire but no span is given: 60 minutes, reported to the
        /// caller as 3600 seconds.
        /// </summary>
        const int DefaultExpirationMinutes = 60;

        SettingsStore _settingsStore;
        Data.IDatabase _database;

        public AccessStore(Data.IDatabase database, AccountStore accountStore, SettingsStore settingsStore)
        {
            _database = database;
            _accountStore = accountStore;
            _settingsStore = settingsStore;
        }

        /// <summary>
        /// Three fixed client identifiers in braced GUID string form.
        /// </summary>
        public static class ClientIds
        {
            public const string Android = @"{2AD95EEC-8AF6-4BAF-835F-DBDC6E626EB7}";
            public const string SharePoint = @"{07D2F1AC-50C5-4505-9E18-8B570DB216A3}";
            public const string Crm = @"{1A8A41E2-9B39-4FF8-AA8B-A730926008E6}";
        }

        /// <summary>
        /// Converts every client row the database lists as an app into a ClientInfo, keeping the
        /// database's order.
        /// </summary>
        public List<ClientInfo> ListClientApps()
        {
            var list = new List<ClientInfo>();
            foreach (var item in _database.ListClientApps())
            {
                list.Add(ClientInfo.CreateFrom(item));
            }

            return list;
        }

        /// <summary>
        /// A new random Guid becomes the client's id; the returned info is built from the row just
        /// written, with the url taken straight from the argument.
        /// </summary>
        public ClientInfo CreateClient(string name, string key, string url, bool isApp) 
        {
            var app = new Data.ClientRow(Guid.NewGuid(), name, key, url, isApp);
            _database.CreateClient(app);
            return new ClientInfo(app.Id, app.Name, app.ClientKey, url, isApp);
        }

        /// <summary>
        /// Returns null, not an exception, when no client has the key, which lets the token methods
        /// turn that case into their own error.
        /// </summary>
        public ClientInfo GetClient(string key)
        {
            var row = _database.GetClientByKey(key);
            if (row == null)
                return null;
            else
                return new ClientInfo(row.Id, row.Name, row.ClientKey, row.Url, row.IsApp);
        }

        public void DeleteClient(Guid id)
        {
            _database.DeleteClient(id);
        }

        // Tickets are generated differently from access tokens.  The ticket is a key generated with the public key stored by the application.  
        // Only the server can read the ticket which contains the user name of the account being accessed plus a time stamp..
        public string GetAuthorizationTicket(string accountKey, string resource, AuthorizationTicketType type = AuthorizationTicketType.LoginName)
        {
            // Settings are read on every call, so a key pair changed in settings takes effect on
            // the next ticket.
            var settings = _settingsStore.GetSettings();
            var publicKey = settings.AuthenticationKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                throw new InvalidOperationException("Authentication keys have not been initialized.");
            }

            // Despite the variable name, the stored value is a base64 CSP key blob, which
            // ImportCspBlob expects, not XML.
            var xmlKey = Convert.FromBase64String(publicKey);
            // The fields are joined with '|' and DecryptAuthorizationTicket splits them back by
            // position, so the account key and resource must not contain '|'. The "o" format keeps
            // the UTC kind, for example 2024-01-01T12:00:00.0000000Z.
            var key = '|' + resource + '|' + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + '|' + type;
            var data = accountKey + key;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(xmlKey);
                // OAEP padding (true) with SHA-1 leaves room for at most 214 bytes of UTF-8 text
                // under a 2048-bit key; a longer account key or resource makes Encrypt throw.
                var encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(data), true);                
                return Convert.ToBase64String(encrypted);
            }
        }

        /// <summary>
        /// Reverses GetAuthorizationTicket: field 0 is the account key, 1 the resource, 2 the
        /// timestamp and the optional field 3 the ticket type. The result is not checked for age
        /// here; callers use IsCurrent or IsValidFor.
        /// </summary>
        public AuthorizationTicket DecryptAuthorizationTicket(string ticket)
        {
                var settings = _settingsStore.GetSettings();
                var privateKey = settings.AuthenticationPrivateKey;
                if (string.IsNullOrWhiteSpace(privateKey))
                {
                    throw new InvalidOperationException("Authentication keys have not been initialized.");
                }

                var xmlKey = Convert.FromBase64String(privateKey);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(xmlKey);
                    // The padding flag must match the one used to encrypt, or decryption throws.
                    var data = rsa.Decrypt(Convert.FromBase64String(ticket), true);

                    var parts = Encoding.UTF8.GetString(data).Split('|');
                    var type = AuthorizationTicketType.LoginName;
                    // A ticket with only three fields is treated as a LoginName ticket; a fourth
                    // field that is not a known type name is rejected.
                    if (parts.Length >= 4)
                    {
                        if (!Enum.TryParse<AuthorizationTicketType>(parts[3], out type))
                        {
                            throw new InvalidOperationException("Authorization ticket type is not recognized.");
                        }
                    }
                    DateTime timestamp;
                    // The exact "o" parse with RoundtripKind keeps the UTC kind that IsCurrent
                    // relies on; anything else falls back to a parse under the current culture,
                    // which throws if that also fails.
                    if (!(DateTime.TryParseExact(parts[2], "o", null, DateTimeStyles.RoundtripKind, out timestamp)))
                    {
                        timestamp = Convert.ToDateTime(parts[2]);
                    }
                    return new AuthorizationTicket(parts[0], parts[1], timestamp, type);

            }
        }

        /// <summary>
        /// Creates a fresh 2048-bit pair and returns both halves as base64 CSP blobs, the form the
        /// two ticket methods decode from settings.
        /// </summary>
        public void GenerateAuthenticationKeys(out string publicKey, out string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] publicXmlKey = rsa.ExportCspBlob(false);
                byte[] privateXmlKey = rsa.ExportCspBlob(true);
                publicKey = Convert.ToBase64String(publicXmlKey);
                privateKey = Convert.ToBase64String(privateXmlKey);                        
            }
        }

        /// <summary>
        /// True only when the ticket names the current account's key for its type and the same
        /// resource and is under 15 minutes old; a type with no key for the current account gives
        /// false.
        /// </summary>
        public bool CanAccess(string ticket, string resource)
        {
            var decrypted = DecryptAuthorizationTicket(ticket);
            var accountKey = GetAccountKey(decrypted.Type);
            return !string.IsNullOrWhiteSpace(accountKey) && decrypted.IsValidFor(accountKey, resource);
        }

        /// <summary>
        /// Works out the key the current account would have in a ticket of the given type. It
        /// returns null when no matching link or email exists, or when the type is Email and the
        /// account is not a UserAccount.
        /// </summary>
        public string GetAccountKey(AuthorizationTicketType type)
        {
            string accountKey = null;
            if (type == AuthorizationTicketType.LoginName || type == AuthorizationTicketType.Sid)
            {
                var links = _accountStore.ListExternalSystemLinksForAccount(PulseContext.Current.SecurityContext.Account.Id);
                // LoginName and Sid tickets look up the account's link under a different
                // external-system name; GetAccountForTicket uses the same two names to go the
                // other way.
                string externalSystem = type == AuthorizationTicketType.LoginName ? "AccountProvider/Name" : "AccountProvider/Id";
                var link = links.FirstOrDefault(x => x.ExternalSystem == externalSystem);
                if (link != null)
                {
                    accountKey = link.Key;
                }
            }
            else if (type == AuthorizationTicketType.Email && PulseContext.Current.SecurityContext.Account is UserAccount)
            {
                accountKey = ((UserAccount)PulseContext.Current.SecurityContext.Account).EmailAddress;
            }

            return accountKey;
        }

        /// <summary>
        /// Maps a ticket back to its account; out account is null and the result false when the key
        /// is blank, the ticket is 15 minutes old or more, the type is not handled, or no account
        /// matches.
        /// </summary>
        public bool GetAccountForTicket(AuthorizationTicket ticket, out Account account)
        {
            account = null;

            if (!string.IsNullOrWhiteSpace(ticket.AccountKey) && ticket.IsCurrent())
            {
                if (ticket.Type == AuthorizationTicketType.LoginName)
                {
                    account = _accountStore.GetLinkedAccount("AccountProvider/Name", ticket.AccountKey, Data.DatabaseConstants.AuthenticationProviders.Any);
                }
                else if (ticket.Type == AuthorizationTicketType.Sid)
                {
                    account = _accountStore.GetLinkedAccount("AccountProvider/Id", ticket.AccountKey, Data.DatabaseConstants.AuthenticationProviders.Any);
                }
                else if (ticket.Type == AuthorizationTicketType.Email)
                {
                    account = _accountStore.GetAccountByEmail(ticket.AccountKey);
                }
            }

            return account != null;
        }

        /// <summary>
        /// Password login for a client: the validator chosen by settings yields a user id, which
        /// must be linked under "AccountProvider/Id" to a Pulse account. The token row stores no
        /// expiration date.
        /// </summary>
        public AccessToken GetAccessToken(string clientKey, string userName, string password)
        {
            var client = GetClient(clientKey);
            if (client == null)
            {
                throw new InvalidOperationException("A client does not exist with the specified key");
            }
            
            string userId;
            var validator = _settingsStore.GetSettings().GetUserNamePasswordValidator(_database);
            if (validator.IsValid(userName, password, out userId))
            {
                var account = _accountStore.GetLinkedAccount("AccountProvider/Id", userId, Data.DatabaseConstants.AuthenticationProviders.Any);
                if (account != null)
                {
                    var token = AccessToken.Generate();
                    _database.CreateAuthorizationToken(new Data.AuthorizationTokenRow(Guid.NewGuid(), account.Id, client.Id, token.Value));
                    return token;
                }
                else
                {
                    throw new InvalidOperationException("Your account does not have access to Pulse");
                }
            }
            else
            {
                throw new InvalidOperationException("Invalid username or password");
            }
        }

        /// <summary>
        /// Issues a token for whoever is signed in on the current context, again without an
        /// expiration date.
        /// </summary>
        public AccessToken GetAccessToken(string clientKey)
        {
            var client = GetClient(clientKey);
            if (client == null)
            {
                throw new InvalidOperationException("A client does not exist with the specified key");
            }

            if (PulseContext.Current.SecurityContext.Account != null)
            {
                var token = AccessToken.Generate();
                _database.CreateAuthorizationToken(new Data.AuthorizationTokenRow(Guid.NewGuid(), PulseContext.Current.SecurityContext.Account.Id, client.Id, token.Value));
                return token;
            }
            else
            {
                throw new InvalidOperationException("Not logged in");
            }
        }
		
		/// <summary>
		/// Issues a token for an explicit account. Expiration applies only when hasExpiration is
		/// true; otherwise requestedExpiration is ignored and the row has no end date.
		/// </summary>
		public AccessToken GetAccessToken(string clientKey, Account user, bool hasExpiration, TimeSpan? requestedExpiration = null)
		{
			var client = GetClient(clientKey);
            if (client == null)
            {
                throw new InvalidOperationException("A client does not exist with the specified key");
            }

            if (user != null)
            {
                var token = AccessToken.Generate();
				DateTime? expirationDateTime = null;
				if(hasExpiration)
				{
					if( requestedExpiration != null)
					{
						DateTime currentTime = DateTime.UtcNow;
						expirationDateTime = currentTime.Add((TimeSpan)requestedExpiration);
						// The caller sees the lifetime in whole seconds: a 90-minute request gives
						// 5400, and a fractional second is cut off by the int cast.
						token.Expiration = (int)((TimeSpan)requestedExpiration).TotalSeconds;
					}
					else
					{
						expirationDateTime = DateTime.UtcNow.AddMinutes(DefaultExpirationMinutes);
						token.Expiration = DefaultExpirationMinutes * 60;
					}
				}
                // The row keeps the creation time and the UTC end date, which GetAccountForToken
                // later compares with the current time.
                _database.CreateAuthorizationToken(new Data.AuthorizationTokenRow(Guid.NewGuid(), user.Id, client.Id, token.Value, DateTime.UtcNow, expirationDateTime));
                return token;
            }
            else
            {
                throw new ArgumentNullException("user");
            }			
		}

        /// <summary>
        /// Returns false for an unknown token, with both outs null. For a known token the outs are
        /// filled even if it has expired, and account can be null while the result is true when the
        /// account row no longer exists.
        /// </summary>
        public bool GetAccountForToken(string tokenValue, out Account account, out ClientInfo client)
        {
            var authToken = _database.GetAuthorizationToken(tokenValue);
            if (authToken != null)
            {
                var accountRow = _database.GetAccount(authToken.AccountId);
                if (accountRow != null)
                {
					account = Account.CreateFrom(accountRow);
                }
				else
				{
					account = null;
				}
                client = ClientInfo.CreateFrom(_database.GetClient(authToken.ClientId));
				// A null expiration means the token never lapses; otherwise it is valid only until
				// its stored UTC end date.
				if(authToken.Expiration != null)
				{
					return ((DateTime)authToken.Expiration) > DateTime.UtcNow;
				}
                return true;
            }

            client = null;
            account = null;
            return false;
        }
        
        /// <summary>
        /// Set once by the constructor; used to resolve external-system links and email addresses
        /// to accounts.
        /// </summary>
        private AccountStore _accountStore;

        //
        // OAuth Clients 
        //
        public void SetMyPermission(ClientInfo client, AppPermission permission)
        {
            // One grant row per client and current account: an existing row is updated in place,
            // so repeated calls never add a second row.
            var existing = _database.GetClientGrant(client.Id, PulseContext.Current.SecurityContext.Account.Id);
            if (existing != null)
            {
                existing.Value = (long)permission;
                _database.UpdateClientGrant(existing);
            }
            else
            {
                _database.CreateClientGrant(new Data.ClientGrantRow(Guid.NewGuid(), client.Id, PulseContext.Current.SecurityContext.Account.Id, (long)permission));
            }
        }

        public AppPermission GetMyPermission(ClientInfo client)
        {
            var row = _database.GetClientGrant(client.Id, PulseContext.Current.SecurityContext.Account.Id);
            // The grant is stored as a long and cast straight back to AppPermission; no row means
            // None.
            return row == null ? AppPermission.None : (AppPermission)row.Value;
        }

        /// <summary>
        /// Looks up a client by its id rather than by its key and returns it untyped.
        /// </summary>
        public object GetClient(Guid id)
        {
            return ClientInfo.CreateFrom(_database.GetClient(id));
        }
    }
}
