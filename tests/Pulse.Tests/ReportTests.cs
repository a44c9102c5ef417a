using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Pulse.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own backend, started here
    /// and stopped in Dispose.
    /// </summary>
    public class ReportTests : IDisposable
    {
        public ReportTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void UsageReports()
        {
            var reports = Backend.Current.Reports;
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var garden = TestBackend.CreatePage("Gardening", ann);
            TestBackend.SignIn(ann);
            var tulips = activities.ShareText("Tulips tulips everywhere", Backend.Current.Feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId);
            // This 5-byte file is the only upload, and the storage report below expects exactly 5
            // bytes from it.
            activities.ShareText("Tulips again", fileId: Backend.Current.Feeds.CreateFile(new MemoryStream(new byte[5]), "bulbs.bin", "application/octet-stream"));
            TestBackend.SignIn(bob);
            activities.AddComment(tulips, "Lovely");
            activities.CreateLike(tulips);
            // Bob following Ann is the single follow the most-followed report is expected to
            // count.
            Backend.Current.Feeds.SubscribeToAccount(ann);

            var from = DateTime.UtcNow.AddDays(-1);
            var to = DateTime.UtcNow.AddDays(1);
            // Ann wrote both shares, while Bob only commented and liked.
            Assert.Equal(ann.Id, reports.GetMostActiveAccounts(from, to).First().AccountId);
            // Only the Gardening page received a post, so the report must hold exactly one page.
            Assert.Equal(garden.Id, reports.GetMostActivePages(from, to).Single().PageId);
            // A page subscription must not add to Ann's follower count, which is still expected to
            // be 1.
            Backend.Current.Feeds.SubscribeToPage(garden);
            var mostFollowed = reports.GetMostFollowedAccounts().First();
            Assert.Equal(new object[] { ann.Id, 1 }, new object[] { mostFollowed.AccountId, mostFollowed.Count });
            Assert.Equal(tulips, reports.GetMostLikedActivities(from, to).Single().Id);
            Assert.Equal(tulips, reports.GetMostCommentedActivities(from, to).Single().Id);
            Assert.Equal("tulips", reports.GetTrendingWords(from, to).First().Word.ToLower());
            // Only the change in today's count is compared, so earlier activity in the same day
            // does not matter.
            Func<int> activityToday = () => reports.GetSystemActivityByDate(from, to, ReportPeriod.Day).Single(x => x.Period == DateTime.Today).Count;
            var before = activityToday();
            activities.ShareText("One more");
            Assert.Equal(before + 1, activityToday());
            // Ann and Bob are the only users created.
            Assert.Equal(2, reports.GetUserCountByDate(from, to, ReportPeriod.Day).Single(x => x.Period == DateTime.Today).Count);
            // Two daily entries are expected, 0 bytes and then 5 bytes.
            Assert.Equal(new[] { 0L, 5L }, reports.GetStorageUsageByDate(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).Select(x => x.FileSize));
        }

        [Fact]
        public void LikesAndCommentsCountOnEveryPostAndWithdrawnLikesNot()
        {
            var reports = Backend.Current.Reports;
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);
            Func<Guid> file = () => Backend.Current.Feeds.CreateFile(new MemoryStream(new byte[1]), "notes.bin", "application/octet-stream");
            var first = activities.ShareText("First post", fileId: file());
            var second = activities.ShareText("Second post", fileId: file());
            TestBackend.SignIn(bob);
            foreach (var post in new[] { first, second })
            {
                activities.CreateLike(post);
                activities.AddComment(post, "Nice");
            }
            // Bob withdraws his like on the second post, so likes drop from 2 to 1 while both
            // comments remain.
            activities.DeleteLike(second, bob.Id);

            var from = DateTime.UtcNow.AddDays(-1);
            var to = DateTime.UtcNow.AddDays(1);
            // Both comments are on Ann's posts, so one account with a count of 2.
            Assert.Equal(2, reports.GetMostCommentedAccounts(from, to).Single().Count);
            Assert.Equal(1, reports.GetMostLikedAccounts(from, to).Single().Count);
            Assert.Equal(new[] { first }, reports.GetMostLikedActivities(from, to).Select(x => x.Id));
            // Both posts carry a file, but only the first still has a like.
            Assert.Equal(new[] { first }, reports.GetMostLikedFileShares(from, to).Select(x => x.Id));
        }

        [Fact]
        public void ATagThatDoesNotExistHasNoExperts()
        {
            TestBackend.SignIn(TestBackend.CreateUser("Ann", "Lee"));
            // An unknown tag yields an empty result rather than an exception.
            Assert.Empty(Backend.Current.Reports.GetExpertsByTag("Beekeeping"));
        }
    }
}
