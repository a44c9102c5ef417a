using System;
using System.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class ActivityTests : IDisposable
    {
        public ActivityTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void PostAndReadBackInFeedsAndStreams()
        {
            var activities = Backend.Current.Activities;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var garden = TestBackend.CreatePage("Gardening", ann);

            TestBackend.SignIn(bob);
            feeds.SubscribeToAccount(ann);

            TestBackend.SignIn(ann);
            var mine = activities.ShareText("Hello world");
            var onPage = activities.ShareText("Planting #tulips today", feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId);
            activities.DeliverPendingActivities();

            var cache = activities.Cache;
            Assert.Equal("Hello world", cache.GetActivity(mine).Text);
            Assert.Contains(mine, cache.ListMyActivitiesFromSubscriptions(ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            Assert.Equal(new[] { onPage }, cache.ListFeedActivities(feeds.GetPrimaryPageFeedFilter(garden), ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            Assert.Equal(new[] { onPage, mine }, cache.ListActivitiesByAuthor(ann, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id).Take(2));

            TestBackend.SignIn(bob);
            Assert.Contains(mine, cache.ListMyActivitiesFromSubscriptions(ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
        }
    }
}
