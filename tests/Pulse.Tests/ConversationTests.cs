/*
 * Tests direct messaging: conversations between accounts and group chats tied to pages, message
 * listing and search, delivery tracking, unread counts and hiding, access by membership, and file
 * attachments. The constructor starts a fresh test backend for every test and Dispose stops it.
 * TestBackend.SignIn sets the account the Feeds calls act for, so the order of sign-ins in each
 * test decides who sends, reads or is refused.
 */
using System;
using System.Linq;
using Xunit;

namespace Pulse.Tests
{
    public class ConversationTests : IDisposable
    {
        public ConversationTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void DirectMessagesAndConversations()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var cy = TestBackend.CreateUser("Cy", "Moor");

            TestBackend.SignIn(ann);
            // Without the create flag no conversation exists yet, so the lookup returns null;
            // passing true creates it.
            Assert.Null(feeds.GetConversation(new Account[] { ann, bob }));
            var conversation = feeds.GetConversation(new Account[] { ann, bob }, true);
            // The same conversation is found with the members given in reverse order, so the
            // lookup does not depend on member order.
            Assert.Equal(conversation.Id, feeds.GetConversation(new Account[] { bob, ann }).Id);
            var hello = feeds.CreateDirectMessage(conversation.Id, "Hello Bob", new Guid[0], "Pulse");
            var again = feeds.CreateDirectMessage(conversation.Id, "Lunch?", new Guid[0], "Pulse");
            // Messages come back newest first: the later Lunch? precedes Hello Bob.
            Assert.Equal(new[] { "Lunch?", "Hello Bob" }, feeds.ListDirectMessages(conversation.Id, null, null).Select(x => x.Text));
            // The lowercase term matches Hello Bob, so search ignores case, and Lunch? is left
            // out.
            Assert.Equal(new[] { "Hello Bob" }, feeds.FindDirectMessages("hello", null, null, 10).Select(x => x.Text));

            // The sender is not counted as pending; only the other member, bob, still awaits the
            // first message.
            Assert.Equal(new[] { bob.Id }, feeds.ListUndeliveredConversationMembers(hello.Id).Select(x => x.Id));
            Assert.False(feeds.IsDelivered(hello, bob));
            feeds.MarkDelivered(hello, bob, "Mail");
            Assert.True(feeds.IsDelivered(hello, bob));
            // Once hello is marked delivered to bob by mail, only the second message remains
            // undelivered across all conversations.
            Assert.Equal(new[] { again.Id }, feeds.ListUndeliveredDirectMessages().Select(x => x.Id));

            TestBackend.SignIn(bob);
            Assert.Equal(2, feeds.ListConversations(true).Single().UnreadMessages);
            // Hiding with the sequence of the later message removes both messages from bob's view,
            // so hiding covers every message up to that sequence.
            feeds.HideMessages(conversation, again.Sequence);
            Assert.Empty(feeds.ListDirectMessages(conversation.Id, null, null));

            TestBackend.SignIn(cy);
            // For a non-member the id lookup throws, while the overload taking an account id
            // returns null instead.
            Assert.Throws<ForbiddenPulseException>(() => feeds.GetConversation(conversation.Id));
            Assert.Null(feeds.GetConversation(cy.Id, conversation.Id));
        }

        [Fact]
        public void OnlineFollowedAccountsAndConversationMembers()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var cy = TestBackend.CreateUser("Cy", "Moor");
            foreach (var user in new[] { bob, cy })
            {
                TestBackend.SignIn(user);
                // bob and cy each record being online while signed in; only bob, whom ann follows,
                // is returned below.
                Backend.Current.Accounts.UpdateLastOnline();
            }

            TestBackend.SignIn(ann);
            feeds.SubscribeToAccount(bob);
            Assert.Equal(new[] { bob.Id }, Backend.Current.Accounts.GetOnlineFollowedAccounts(ann).Select(x => x.Id));
            var conversation = feeds.GetConversation(new Account[] { ann, bob }, true);
            // Both sides are sorted because member order is not fixed.
            Assert.Equal(new[] { ann.Id, bob.Id }.OrderBy(x => x), feeds.GetConversationMember(conversation.Id).Select(x => x.Id).OrderBy(x => x));
        }

        [Fact]
        public void GroupChatOfAPage()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var page = TestBackend.CreatePage("Board", ann);

            TestBackend.SignIn(bob);
            feeds.SubscribeToPage(page);
            // A page has no group chat until one is requested with the create flag, and the chat
            // then carries the page id.
            Assert.Null(feeds.GetConversationByPage(page.Id));
            var chat = feeds.GetConversationByPage(page.Id, true);
            Assert.Equal(page.Id, chat.PageId);
            feeds.CreateDirectMessage(chat.Id, "Agenda?", new Guid[0], "Pulse");

            TestBackend.SignIn(ann);
            // The page owner finds the same chat by page id and sees the message the follower
            // posted.
            Assert.Equal(new[] { "Agenda?" }, feeds.ListDirectMessages(feeds.GetConversationByPage(page.Id).Id, null, null).Select(x => x.Text));
        }

        [Fact]
        public void FilesAttachedToDirectMessages()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var cy = TestBackend.CreateUser("Cy", "Moor");

            TestBackend.SignIn(ann);
            var file = feeds.CreateFile(new System.IO.MemoryStream(new byte[] { 1, 2, 3 }), "plan.txt", "text/plain");
            var conversation = feeds.GetConversation(new Account[] { ann, bob }, true);
            var message = feeds.CreateDirectMessage(conversation.Id, "The plan", new[] { file }, "Pulse");
            Assert.Equal("plan.txt", message.Attachments.Single().FileName);
            // Viewing the attachment follows conversation membership: bob is a member and may see
            // it, cy is not and may not.
            Assert.True(feeds.CanViewMessageFileAttachment(file, bob));
            Assert.False(feeds.CanViewMessageFileAttachment(file, cy));
        }
    }
}
