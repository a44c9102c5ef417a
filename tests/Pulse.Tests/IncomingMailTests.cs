/*
 * Tests how mail sent to Pulse becomes comments, page posts and direct messages, and how mail that
 * can't be placed is answered. Each test creates users and content, then puts raw messages built
 * by mail() either into a local POP3 listener or into a pickup folder. It runs
 * IncomingMailPoller.Poll once and checks both the stored content and what was sent through the
 * local SMTP listener. receiveMailAs points the incoming mail settings at the chosen source and
 * sets the domain that the To addresses in these tests use.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Pulse.Tests
{
    public class IncomingMailTests : IDisposable
    {
        /// <summary>
        /// Both listeners belong to one test instance and are disposed after the backend stops.
        /// </summary>
        private readonly SmtpListener _smtp = new SmtpListener();
        private readonly Pop3Listener _pop3 = new Pop3Listener();

        public IncomingMailTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); _smtp.Dispose(); _pop3.Dispose(); }

        /// <summary>
        /// Builds a minimal plain-text message with a unique Message-ID. Lines end in CRLF, and the
        /// headers end at the blank line before the body.
        /// </summary>
        private static string mail(string from, string to, string body)
        {
            return "From: " + from + "\r\nTo: " + to + "\r\nSubject: Re: Pulse\r\nMessage-ID: <" + Guid.NewGuid() + "@example.org>\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n\r\n" + body + "\r\n";
        }

        private static void receiveMailAs(IncomingMailType type, string host)
        {
            var settings = Backend.Current.Settings.GetSettings();
            // Notification reply addresses are built on this domain.
            settings.NotificationEmailConfig = new DynamicDomainNotificationEmailConfig { Domain = "pulse.example.org", DisplayName = "Pulse" };
            settings.IncomingMailType = type;
            settings.IncomingMailHost = host;
            settings.IncomingMailUsername = "pulse";
            settings.IncomingMailPassword = "pop-secret";
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
        }

        [Fact]
        public void RepliesAndPagePostsArriveOverPop3()
        {
            var activities = Backend.Current.Activities;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.UseSmtp(_smtp);
            // The POP3 host is given as the local address and the listener's port.
            receiveMailAs(IncomingMailType.Pop3, "127.0.0.1:" + _pop3.Port);

            TestBackend.SignIn(ann);
            var post = activities.ShareText("Lunch at noon?");
            var garden = feeds.CreatePage("Gardening", "About gardening", "garden", access: new Access(new[] { new PrincipalAccess(ann, AccessLevel.Owner) }));
            TestBackend.SignIn(bob);
            activities.AddComment(post, "Count me in");
            var conversation = feeds.GetConversation(new Account[] { bob, ann }, true);
            feeds.CreateDirectMessage(conversation.Id, "Where?", new Guid[0], "Pulse");
            TestBackend.SignIn(ann);
            // The comment produced exactly one notification for the post's owner. Its id is the
            // one the reply address encodes.
            var notification = activities.ListRecentNotifications(NotificationFilter.All).Notifications.Single();

            // Three mails are queued: a reply to the notification with a quoted block under it, a
            // mail to the page's name at the domain, and a reply addressed with the conversation
            // id.
            _pop3.Messages.Add(mail("Ann Lee <ann@example.org>", "notification+" + EmailGuidEncoding.FromGuid(notification.Id) + "@pulse.example.org", "Sounds good\r\n\r\nOn Mon, Bob wrote:\r\n> Count me in"));
            _pop3.Messages.Add(mail("ann@example.org", "garden@pulse.example.org", "Tulips are up"));
            _pop3.Messages.Add(mail("ann@example.org", "notification+" + EmailGuidEncoding.FromGuid(conversation.Id) + "@pulse.example.org", "The canteen"));
            new IncomingMailPoller().Poll();

            // Poll removed all three messages from the POP3 server.
            Assert.Empty(_pop3.Messages);
            TestBackend.SignIn(ann);
            // Only "Sounds good" is added as a comment; the quoted "On Mon, … wrote:" block is
            // left out of the comment text.
            Assert.Equal(new[] { "Count me in", "Sounds good" }, ((TopLevelActivity)activities.GetActivityFull(post)).Comments.Select(x => x.Text));
            Assert.Equal("Tulips are up", activities.Cache.ListFeedActivities(feeds.GetPrimaryPageFeedFilter(garden), ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.First().Text);
            Assert.Equal("The canteen", feeds.ListDirectMessages(conversation.Id, null, null).First().Text);
            TestBackend.SendQueuedMail();
            // No reply beginning "Your message" was sent back for these three mails.
            Assert.DoesNotContain(_smtp.Messages, x => x.Subject.StartsWith("Your message"));
        }

        [Fact]
        public void MailThatCantBePlacedFromAPickupFolder()
        {
            TestBackend.CreateUser("Ann", "Lee");
            TestBackend.UseSmtp(_smtp);
            var folder = Path.Combine(Path.GetTempPath(), "pulse-pickup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // With IncomingMailType.Sfs, mail is read from .eml files in the folder, which is
            // given as a file URI.
            receiveMailAs(IncomingMailType.Sfs, new Uri(folder).AbsoluteUri);

            // None of these mails can be placed: one goes to an unknown address, one replies to a
            // notification that doesn't exist, and one comes from a sender with no account.
            System.IO.File.WriteAllText(Path.Combine(folder, "1.eml"), mail("ann@example.org", "nowhere@pulse.example.org", "Hello?"));
            System.IO.File.WriteAllText(Path.Combine(folder, "2.eml"), mail("ann@example.org", "notification+" + EmailGuidEncoding.FromGuid(Guid.NewGuid()) + "@pulse.example.org", "Late reply"));
            System.IO.File.WriteAllText(Path.Combine(folder, "3.eml"), mail("stranger@example.net", "nowhere@pulse.example.org", "Spam"));
            new IncomingMailPoller().Poll();

            // Every file is gone from the folder after polling, including those that weren't
            // placed.
            Assert.Empty(Directory.GetFiles(folder));
            TestBackend.SendQueuedMail();
            // Only the two mails from a known user get a reply; the third sender gets none. The
            // first reply says the group wasn't found, and the second says the notification wasn't
            // found.
            Assert.Equal(new[] { "ann@example.org", "ann@example.org" }, _smtp.Messages.Select(x => x.To));
            Assert.Contains("Couldn't find the group in Pulse.", _smtp.Messages[0].Body);
            Assert.Contains("Could not find the correct notification.", _smtp.Messages[1].Body);
        }

        [Fact]
        public void AReplyToAnotherMembersNotificationIsRefused()
        {
            var activities = Backend.Current.Activities;
            var kim = TestBackend.CreateUser("Kim", "Park");
            var lena = TestBackend.CreateUser("Lena", "Voss");
            TestBackend.UseSmtp(_smtp);
            receiveMailAs(IncomingMailType.Pop3, "127.0.0.1:" + _pop3.Port);
            TestBackend.SignIn(kim);
            var post = activities.ShareText("Lunch at noon?");
            TestBackend.SignIn(lena);
            activities.AddComment(post, "Count me in");
            TestBackend.SignIn(kim);
            var notification = activities.ListRecentNotifications(NotificationFilter.All).Notifications.Single();
            // The notification belongs to the post's owner, not to the user who commented.
            Assert.Equal(kim.Id, activities.GetNotification(notification.Id).To.Id);

            _pop3.Messages.Add(mail("lena@example.org", "notification+" + EmailGuidEncoding.FromGuid(notification.Id) + "@pulse.example.org", "Me too"));
            new IncomingMailPoller().Poll();
            // The commenter's reply to the owner's notification is not added as a comment.
            Assert.Equal(new[] { "Count me in" }, ((TopLevelActivity)activities.GetActivityFull(post)).Comments.Select(x => x.Text));
        }

        [Fact]
        public void AReplyQuotingTheReferenceLineToAFixedAddressBecomesAComment()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.UseSmtp(_smtp);
            receiveMailAs(IncomingMailType.Pop3, "127.0.0.1:" + _pop3.Port);
            var settings = Backend.Current.Settings.GetSettings();
            // With one fixed address, the To of a reply no longer names a notification; the test
            // instead relies on the reference line quoted from the sent mail.
            settings.NotificationEmailConfig = new StaticNotificationEmailConfig { Email = "pulse@example.org", DisplayName = "Pulse" };
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
            TestBackend.SignIn(ann);
            var post = activities.ShareText("Lunch at noon?");
            TestBackend.SignIn(bob);
            activities.AddComment(post, "Count me in");
            TestBackend.SendQueuedMail();

            // Takes the text around "Reference" in the single sent body, running back to the
            // nearest ">" and on to the nearest "<".
            var reference = System.Text.RegularExpressions.Regex.Match(_smtp.Messages.Single().Body, @"[^>]*Reference[^<]*").Value;
            // The reference line is placed inside the quoted block, the way a mail client's reply
            // would carry it.
            _pop3.Messages.Add(mail("ann@example.org", "pulse@example.org", "Sounds good\r\n\r\nOn Mon, Pulse wrote:\r\n> Count me in\r\n> " + reference));
            new IncomingMailPoller().Poll();
            TestBackend.SignIn(ann);
            // The reply becomes a comment after the existing one, with the quoted block removed.
            Assert.Equal(new[] { "Count me in", "Sounds good" }, ((TopLevelActivity)activities.GetActivityFull(post)).Comments.Select(x => x.Text));
        }
    }
}
