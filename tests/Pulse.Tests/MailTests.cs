using System;
using System.IO;
using System.Linq;
using System.Text;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class MailTests : IDisposable
    {
        private readonly SmtpListener _smtp = new SmtpListener();

        public MailTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); _smtp.Dispose(); }

        [Fact]
        public void InviteByMailAndRegisterWithTheCode()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            Assert.Throws<ValidationPulseException>(() => accounts.InviteUsers(new[] { "bob@example.org" }, "Join us"));

            TestBackend.UseSmtp(_smtp);
            Assert.Throws<ValidationPulseException>(() => accounts.InviteUsers(new[] { "not an address" }, "Join us"));
            Assert.Throws<DuplicateUserException>(() => accounts.InviteUsers(new[] { "ann@example.org" }, "Join us"));
            accounts.InviteUsers(new[] { "bob@example.org" }, "Join <us>");
            TestBackend.SendQueuedMail();

            var mail = _smtp.Messages.Single();
            Assert.Equal("bob@example.org", mail.To);
            Assert.Equal("Ann Lee invited you to join Pulse", mail.Subject);
            Assert.Contains("Join &lt;us&gt;", mail.Body);
            var code = System.Text.RegularExpressions.Regex.Match(mail.Body, "code=([0-9a-f-]{36})").Groups[1].Value;

            var bob = accounts.AcceptInvite(code);
            Assert.Equal("bob@example.org", ((UserAccount)bob).EmailAddress);
            Assert.Null(accounts.AcceptInvite(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void EachInvitedAddressGetsItsOwnCode()
        {
            var accounts = Backend.Current.Accounts;
            TestBackend.SignIn(TestBackend.CreateUser("Ann", "Lee"));
            TestBackend.UseSmtp(_smtp);
            accounts.InviteUsers(new[] { "sam@example.org", "tara@example.org" }, "Join us");
            TestBackend.SendQueuedMail();

            Assert.Equal(2, _smtp.Messages.Count());
            foreach (var mail in _smtp.Messages)
            {
                var code = System.Text.RegularExpressions.Regex.Match(mail.Body, "code=([0-9a-f-]{36})").Groups[1].Value;
                Assert.Equal(mail.To, ((UserAccount)accounts.AcceptInvite(code)).EmailAddress);
            }
        }

        [Fact]
        public void ImportUsersFromCsvWithAndWithoutInvites()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var csv = "FirstName,LastName,EmailAddress,Password,Groups\r\nBob,Stone,bob@example.org,bobpass,Employees\r\nCy,Moor,cy@example.org,,Employees\r\n";
            var table = Import.CsvData.ReadFrom(new MemoryStream(Encoding.UTF8.GetBytes(csv)));
            Assert.Throws<ValidationPulseException>(() => accounts.ImportUsers(table, true, "Welcome"));

            accounts.ImportUsers(table, false, null);
            Assert.Equal("Stone", ((UserAccount)accounts.GetAccountByEmail("bob@example.org")).LastName);
            Assert.NotNull(accounts.ValidateInternalLogin("bob@example.org", "bobpass") ?? accounts.ValidateInternalLogin("bob", "bobpass"));

            TestBackend.UseSmtp(_smtp);
            var more = Import.CsvData.ReadFrom(new MemoryStream(Encoding.UTF8.GetBytes("FirstName,LastName,EmailAddress,Groups\r\nDee,Hart,dee@example.org,Employees\r\n")));
            accounts.ImportUsers(more, true, "Welcome");
            TestBackend.SendQueuedMail();
            Assert.Equal("dee@example.org", _smtp.Messages.Single().To);
        }

        [Fact]
        public void PasswordResetMailAndItsOneHourToken()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann");
            TestBackend.SignIn(ann);
            TestBackend.UseSmtp(_smtp);

            accounts.SendResetPasswordEmail(ann);
            var mail = _smtp.Messages.Single();
            Assert.Equal("Reset your password", mail.Subject);
            var ticket = Uri.UnescapeDataString(System.Text.RegularExpressions.Regex.Match(mail.Body, "Ticket=([^\"<]+)").Groups[1].Value);
            var token = PasswordResetToken.CreateFromTicket(ticket, Backend.Current.Settings.GetSettings());
            Assert.Equal("ann", token.UserName);
            Assert.False(token.Expired);

            var old = SettingsStore.Hash(Backend.Current.Settings.GetSettings(), "ann|" + DateTime.UtcNow.AddHours(-2));
            Assert.True(PasswordResetToken.CreateFromTicket(old, Backend.Current.Settings.GetSettings()).Expired);
        }

        [Fact]
        public void NotificationMailIsQueuedAndSent()
        {
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);
            Backend.Current.Notifications.SendAccountNotification(NotificationType.SubscribeNotification, bob, ann);
            TestBackend.SendQueuedMail();
            Assert.Empty(_smtp.Messages);

            TestBackend.UseSmtp(_smtp);
            Backend.Current.Notifications.SendAccountNotification(NotificationType.SubscribeNotification, bob, ann);
            Assert.Empty(_smtp.Messages);
            TestBackend.SendQueuedMail();

            var mail = _smtp.Messages.Single();
            Assert.Equal("bob@example.org", mail.To);
            Assert.Equal("Ann Lee started following you", mail.Subject);
            Assert.Contains("<p>Ann Lee started following you</p>", mail.Body);
        }

        [Fact]
        public void CommentAndDirectMessageMailAndTheDailyDigest()
        {
            var activities = Backend.Current.Activities;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.UseSmtp(_smtp);

            TestBackend.SignIn(ann);
            var post = activities.ShareText("Lunch at noon?");
            Assert.False(new DailyDigest(ann, DateTime.Now).HasItems);
            TestBackend.SignIn(bob);
            activities.AddComment(post, "Count me in");
            TestBackend.SendQueuedMail();
            var mail = _smtp.Messages.Single();
            Assert.Equal("Bob Stone commented on your post", mail.Subject);
            Assert.Contains("Count me in", mail.Body);

            var conversation = feeds.GetConversation(new Account[] { bob, ann }, true);
            feeds.Notify(conversation, feeds.CreateDirectMessage(conversation.Id, "See you there", new Guid[0], "Pulse"), ann);
            TestBackend.SendQueuedMail();
            Assert.Equal("Bob Stone sent you a message", _smtp.Messages.Last().Subject);

            var digest = new DailyDigest(ann, DateTime.Now);
            Assert.True(digest.HasItems);
            Assert.Equal("Ann Lee's Pulse digest for " + DateTime.Now.ToString("D"), digest.Message.Subject);
            Assert.Contains("Bob Stone commented on your post", digest.Message.Body);
        }

        [Fact]
        public void ADirectMessageIsNotMailedToWhoOptedOut()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.UseSmtp(_smtp);
            TestBackend.SignIn(ann);
            Backend.Current.Accounts.SaveNotificationSetting(ann, false, false, false, false, false, false, false, false, false, false, false, true);
            Assert.True(Backend.Current.Accounts.GetNotificationSettingByAccountId(ann.Id).DirectMessageDisabled);

            TestBackend.SignIn(bob);
            var conversation = feeds.GetConversation(new Account[] { bob, ann }, true);
            feeds.Notify(conversation, feeds.CreateDirectMessage(conversation.Id, "See you there", new Guid[0], "Pulse"), ann);
            TestBackend.SendQueuedMail();
            Assert.Empty(_smtp.Messages);
        }
    }
}
