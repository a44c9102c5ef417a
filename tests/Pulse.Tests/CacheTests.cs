/*
 * Tests PulseCache against a running backend. Entries written through one PulseCache instance are
 * read back through a new one, so they live in the shared store and not in the instance. The first
 * test walks user groups, domain security, feed deliveries, subscriptions, activity children and
 * activity data, including the missing-key and size-limit cases. The second test checks that
 * subscribed activities are filtered through the cached security rows and the user's cached
 * groups.
 */
using System;
using System.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class CacheTests : IDisposable
    {
        public CacheTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void PulseCacheSetsAppendsAndReadsBack()
        {
            var cache = new PulseCache();
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var feed = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(ann);
            var groups = new[] { Guid.NewGuid(), Guid.NewGuid() };

            cache.SetUserGroups(ann, groups);
            // A second PulseCache instance reads back what the first one wrote.
            Assert.Equal(groups, new PulseCache().GetUserGroups(ann));

            var security = Backend.Current.Database.GetDomainSecurity(Backend.Current.Database.GetFeed(ann.FeedId).DomainSecurityId);
            cache.SetDomainSecurity(new PulseCache.CachedDomainSecurity { Value = security });
            // MultiGetDomainSecurity leaves out keys that hold nothing. Of the two ids asked for,
            // only the stored one comes back.
            Assert.Equal(new[] { security.Id }, cache.MultiGetDomainSecurity(new[] { security.Id, Guid.NewGuid() }).Select(x => x.Value.Id));

            // Reading deliveries that were never set throws KeyNotFoundException rather than
            // returning an empty array.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => cache.GetFeedDeliveries(feed));
            cache.AppendFeedDelivery(feed, Guid.NewGuid(), 1);
            // Appending before any Set creates nothing; the key is still missing afterwards.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => cache.GetFeedDeliveries(feed));
            cache.SetFeedDeliveries(feed, new CachedActivityDelivery[0]);
            var activities = Enumerable.Range(0, 105).Select(x => Guid.NewGuid()).ToList();
            // This makes 105 appends onto the empty list set just above, with sequences 0 through
            // 104.
            for (int i = 0; i < activities.Count; i++) cache.AppendFeedDelivery(feed, activities[i], i);
            var deliveries = cache.GetFeedDeliveries(feed);
            // Only the newest 100 deliveries are kept. Sequences 0 to 4 drop off, so the first
            // kept entry is activities[5] and the last has sequence 104.
            Assert.Equal(100, deliveries.Length);
            Assert.Equal(activities[5], deliveries[0].Activity);
            Assert.Equal(104, deliveries.Last().Sequence);

            cache.SetAccountSubscriptions(ann, new[] { feed.FeedId });
            cache.AppendAccountSubscription(ann, groups[0]);
            // An appended subscription goes after the ones that were set, and their order is kept.
            Assert.Equal(new[] { feed.FeedId, groups[0] }, cache.GetAccountSubscriptions(ann));
            cache.SetActivityChildren(activities[0], new Guid[0]);
            cache.AppendActivityChild(activities[0], activities[1]);
            Assert.Equal(new[] { activities[1] }, cache.GetActivityChildren(activities[0]));

            TestBackend.SignIn(ann);
            var post = Backend.Current.Activities.ShareText("Cached");
            cache.SetActivityData(Backend.Current.Database.GetActivityFull(post));
            Assert.Equal("Cached", cache.GetActivityData(post).Text);
            // Asking for an activity that was never cached throws KeyNotFoundException.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => cache.GetActivityData(Guid.NewGuid()));
        }

        [Fact]
        public void SubscribedActivitiesAreTheOnesTheSecurityRowsLetTheUserSee()
        {
            var cache = new PulseCache();
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var feed = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(ann);
            // This security row grants Viewer to the AllUsers group. It is written only to the
            // cache.
            var allUsers = new DomainSecurityRow(Guid.NewGuid(), null) { Groups = new[] { new DomainSecurityGroupRow { Id = Guid.NewGuid(), AccessLevel = AccessLevel.Viewer, GroupId = DatabaseConstants.GroupIds.AllUsers } } };
            var stored = Backend.Current.Database.GetDomainSecurity(Backend.Current.Database.GetFeed(ann.FeedId).DomainSecurityId);
            cache.SetDomainSecurity(new PulseCache.CachedDomainSecurity { Value = allUsers });
            cache.SetDomainSecurity(new PulseCache.CachedDomainSecurity { Value = stored });
            cache.SetUserGroups(ann, new[] { DatabaseConstants.GroupIds.AllUsers });
            // The user's cached groups hold only AllUsers, and the user is subscribed only to
            // their own primary feed filter.
            cache.SetAccountSubscriptions(ann, new[] { feed.FeedFilterId });

            var posts = Enumerable.Range(0, 4).Select(x => Backend.Current.Activities.ShareText("Post " + x)).ToList();
            foreach (var post in posts) cache.SetActivityData(Backend.Current.Database.GetActivityFull(post));
            // The first three deliveries point at the AllUsers row, and the fourth points at the
            // feed's stored row.
            cache.SetFeedDeliveries(feed, posts.Select((x, i) => new CachedActivityDelivery(x, i) { DomainSecurityId = i < 3 ? allUsers.Id : stored.Id }));
            // The three posts under the AllUsers row come back newest first, hence Reverse. The
            // fourth post, under the stored row, is not returned.
            Assert.Equal(posts.Take(3).Reverse(), cache.GetSubscribedActivities(ann, 0, 10).Select(x => x.Id));
        }
    }
}
