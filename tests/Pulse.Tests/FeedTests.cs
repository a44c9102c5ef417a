using System;
using System.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class FeedTests : IDisposable
    {
        public FeedTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void FollowAndUnfollowUsersPagesAndFeedFilters()
        {
            var feeds = Backend.Current.Feeds;
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(bob);
            var page = TestBackend.CreatePage("Gardening", bob);

            TestBackend.SignIn(ann);
            var toBob = feeds.SubscribeToAccount(bob);
            Assert.Throws<DuplicateActionPulseException>(() => feeds.SubscribeToAccount(bob));
            var toPage = feeds.SubscribeToPage(page);
            Assert.True(feeds.IsFollowing(page));

            var followed = feeds.ListMySubscriptions().Select(x => x.FeedId).ToList();
            Assert.Contains(bob.FeedId, followed);
            Assert.Contains(page.FeedId, followed);
            Assert.Equal(1, accounts.GetAccountFollowerStats(bob.Id, false).FollowerUsers);
            int total;
            Assert.Equal(new[] { bob.Id }, accounts.ListUsers(out total, EntityListViewType.FollowedByMe).Select(x => x.Id));

            toBob.EnableNotifications = true;
            feeds.UpdateSubscription(toBob);
            Assert.True(Backend.Current.Database.ListFeedSubscriptionsByFeedFilter(feeds.GetPrimaryAccountFeedFilter(bob).FeedFilterId).Single(x => x.AccountId == ann.Id).EnableNotifications);

            feeds.Unsubscribe(toBob);
            feeds.Unsubscribe(toPage);
            Assert.False(feeds.IsFollowing(page));
            Assert.DoesNotContain(bob.FeedId, feeds.ListMySubscriptions().Select(x => x.FeedId));
        }

        [Fact]
        public void SavedSearchSubscriptions()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);

            feeds.SubscribeToPhrase("rose garden");
            Assert.True(feeds.IsFollowing("rose garden"));
            Assert.Throws<DuplicateActionPulseException>(() => feeds.SubscribeToPhrase("rose garden"));
            Assert.Equal(new[] { "rose garden" }, feeds.ListMySearchSubscriptions().Select(x => x.Phrase));
            feeds.UnsubscribeFromPhrase("rose garden");
            Assert.False(feeds.IsFollowing("rose garden"));

            feeds.CreateSearchFeed("tulips");
            Assert.True(feeds.IsFollowing("tulips"));
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreateSearchFeed("tulips"));
            feeds.DeleteSearchFeed("tulips");
            Assert.False(feeds.IsFollowing("tulips"));
        }
    }
}
