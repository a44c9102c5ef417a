/*
 * Exercises the access service at Backend.Current.Access: client apps and the access tokens issued
 * through them, per-app permissions, and signed authorization tickets. xUnit builds a new class
 * instance for each test, so every test gets a backend started in the constructor and stopped in
 * Dispose. Each test creates and signs in a user, then checks both the accepted and the refused
 * cases.
 */
using System;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class AccessTests : IDisposable
    {
        public AccessTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void ClientsTokensAndAppPermissions()
        {
            var access = Backend.Current.Access;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann", "secret");
            TestBackend.SignIn(ann);

            var app = access.CreateClient("Planner", "planner-key", "http://planner.example.org", true);
            Assert.Contains(access.ListClientApps(), x => x.Id == app.Id && x.Url == "http://planner.example.org");
            // An unknown client key and a wrong password both throw InvalidOperationException;
            // neither returns a null token.
            Assert.Throws<InvalidOperationException>(() => access.GetAccessToken("no-such-key", "ann", "secret"));
            Assert.Throws<InvalidOperationException>(() => access.GetAccessToken("planner-key", "ann", "wrong"));

            var token = access.GetAccessToken("planner-key", "ann", "secret");
            Account account;
            ClientInfo client;
            // Resolving a token returns false or fills both out values: the account the token was
            // issued to and the client app it went through.
            Assert.True(access.GetAccountForToken(token.Value, out account, out client));
            Assert.Equal(ann.Id, account.Id);
            Assert.Equal(app.Id, client.Id);
            Assert.False(access.GetAccountForToken("unknown", out account, out client));

            // A lifetime of minus one second makes a token that has already expired, so the lookup
            // fails. Without a lifetime argument, the token reports an Expiration of 3600.
            var expired = access.GetAccessToken("planner-key", ann, true, TimeSpan.FromSeconds(-1));
            Assert.False(access.GetAccountForToken(expired.Value, out account, out client));
            Assert.Equal(3600, access.GetAccessToken("planner-key", ann, true).Expiration);

            Assert.Equal(AppPermission.None, access.GetMyPermission(app));
            access.SetMyPermission(app, AppPermission.ViewProfile | AppPermission.ReadPublicPosts);
            // The second SetMyPermission replaces the flags instead of merging them. After
            // ViewProfile | ReadPublicPosts and then ViewProfile, only ViewProfile is read back.
            access.SetMyPermission(app, AppPermission.ViewProfile);
            Assert.Equal(AppPermission.ViewProfile, access.GetMyPermission(app));
        }

        [Fact]
        public void SignedAuthorizationTicketsExpire()
        {
            var access = Backend.Current.Access;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann", "secret");
            TestBackend.SignIn(ann);
            // Until a key pair is stored in settings, GetAuthorizationTicket throws, so the keys
            // must be generated and saved first.
            Assert.Throws<InvalidOperationException>(() => access.GetAuthorizationTicket("ann", "files"));

            string publicKey, privateKey;
            access.GenerateAuthenticationKeys(out publicKey, out privateKey);
            var settings = Backend.Current.Settings.GetSettings();
            settings.AuthenticationKey = publicKey;
            settings.AuthenticationPrivateKey = privateKey;
            // The generated pair takes effect only after it is written back through
            // Settings.Update.
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);

            // A ticket string is decrypted back into a ticket that still resolves to the account
            // it was issued for.
            var ticket = access.DecryptAuthorizationTicket(access.GetAuthorizationTicket("ann", "files"));
            Account account;
            Assert.True(access.GetAccountForTicket(ticket, out account));
            Assert.Equal(ann.Id, account.Id);
            // CanAccess compares the resource named in the ticket: a ticket issued for "files" is
            // refused for "photos".
            Assert.True(access.CanAccess(access.GetAuthorizationTicket("ann", "files"), "files"));
            Assert.False(access.CanAccess(access.GetAuthorizationTicket("ann", "files"), "photos"));

            // A ticket built by hand with a time sixteen minutes in the past is rejected, which
            // shows that a ticket's age is checked.
            var old = new AuthorizationTicket("ann", "files", DateTime.UtcNow.AddMinutes(-16), AuthorizationTicketType.LoginName);
            Assert.False(access.GetAccountForTicket(old, out account));
        }
    }
}
