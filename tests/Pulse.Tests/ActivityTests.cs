/*
 * Exercises the activity service reached through Backend.Current.Activities, together with feeds,
 * the activity cache, notifications and reports, on a back end that each test starts anew.
 * TestBackend.SignIn switches users between steps, because posting, liking, answering and reading
 * notifications all act as the signed-in account. Several tests call DeliverPendingActivities
 * before reading feeds from activities.Cache or running the archive. The tests cover posts and
 * streams, comments and likes, questions, tasks, articles and shares, search, timelines,
 * archiving, posting rules, paging and invitations.
 */
using System;
using System.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class ActivityTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test runs on its own back end.
        /// </summary>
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
            // Bob follows Ann before she posts, so her own-feed post shows in his subscription
            // view at the end.
            feeds.SubscribeToAccount(ann);

            TestBackend.SignIn(ann);
            // One post goes to Ann's own feed and one to the primary feed filter of the Gardening
            // page. The cache reads below are checked against the ids these calls return.
            var mine = activities.ShareText("Hello world");
            var onPage = activities.ShareText("Planting #tulips today", feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId);
            activities.DeliverPendingActivities();

            var cache = activities.Cache;
            Assert.Equal("Hello world", cache.GetActivity(mine).Text);
            Assert.Contains(mine, cache.ListMyActivitiesFromSubscriptions(ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            // The page feed holds only the page post. The author list holds both, newest first:
            // onPage, then mine.
            Assert.Equal(new[] { onPage }, cache.ListFeedActivities(feeds.GetPrimaryPageFeedFilter(garden), ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            Assert.Equal(new[] { onPage, mine }, cache.ListActivitiesByAuthor(ann, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id).Take(2));

            TestBackend.SignIn(bob);
            // "0" as the last seen sequence counts every activity in the page stream, here its one
            // post.
            Assert.Equal(1, activities.CountNewActivitiesForStream(garden, "0"));
            // Counting Ann's activities newer than mine's own sequence gives 1, the page post, so
            // the sequence passed in is not counted itself.
            Assert.Equal(1, activities.CountNewAccountActivitiesFromAllFeeds(ann.Id, cache.GetActivity(mine).Sequence.ToString()));
            Assert.Contains(mine, cache.ListMyActivitiesFromSubscriptions(ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
        }

        [Fact]
        public void CommentLikeAndNotify()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");

            TestBackend.SignIn(ann);
            var post = activities.ShareText("Lunch at noon?");

            TestBackend.SignIn(bob);
            // The comment text carries a [pulse.person:...] token with Ann's id.
            var comment = activities.AddComment(post, "Count me in [pulse.person:" + ann.Id + "]");
            activities.CreateLike(post);
            // A second like by the same user throws DuplicateActionPulseException.
            Assert.Throws<DuplicateActionPulseException>(() => activities.CreateLike(post));

            var read = (TopLevelActivity)activities.GetActivityFull(post);
            Assert.Equal(new[] { comment }, read.Comments.Select(x => x.Id));
            Assert.Equal(new[] { bob.Id }, read.Likes.Select(x => x.PostedBy.Id));

            TestBackend.SignIn(ann);
            // Ann expects exactly two unread notifications from Bob's comment and like, one of
            // them a LikeNotification. ClearNotifications then brings the unread count to zero.
            Assert.Equal(2, activities.GetUnreadNotificationCount());
            var types = activities.ListRecentNotifications(NotificationFilter.All).Notifications.Select(x => x.NotificationType);
            Assert.Contains(NotificationType.LikeNotification, types);
            activities.ClearNotifications();
            Assert.Equal(0, activities.GetUnreadNotificationCount());

            TestBackend.SignIn(bob);
            // DeleteLike takes the liker's id, and removing a like that is already gone throws
            // NoActionPulseException.
            activities.DeleteLike(post, bob.Id);
            Assert.Empty(((TopLevelActivity)activities.GetActivityFull(post)).Likes);
            Assert.Throws<NoActionPulseException>(() => activities.DeleteLike(post, bob.Id));
        }

        [Fact]
        public void QuestionsAnswersAndVotes()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");

            TestBackend.SignIn(ann);
            // Question text of white space only is rejected with ValidationPulseException.
            Assert.Throws<ValidationPulseException>(() => activities.CreateQuestion(" ", null));
            var question = activities.CreateQuestion("Where is the printer?", null);

            TestBackend.SignIn(bob);
            var answer = activities.CreateAnswer(question, "Second floor");
            activities.CreateActivityVote(answer, true);
            Assert.Throws<DuplicateActionPulseException>(() => activities.CreateActivityVote(answer, true));
            // A second answer is posted and deleted at once. The answer that remains keeps the
            // question off Ann's list of unanswered questions.
            activities.DeleteActivity(activities.CreateAnswer(question, "Ask Ann"));
            Assert.Empty(Backend.Current.Database.ListPreviousUnansweredQuestions(ann.Id, 10).ActivityIndexes);

            TestBackend.SignIn(ann);
            var read = (QuestionActivity)activities.GetActivityFull(question);
            read.Text = "Where is the printer now?";
            // UpdateActivity on the full question stores the new text, and the question read back
            // still carries Bob's single vote on his answer.
            activities.UpdateActivity(read);
            read = (QuestionActivity)activities.GetActivityFull(question);
            Assert.Equal("Where is the printer now?", read.Text);
            Assert.Equal(1, read.Answers.Single(x => x.Id == answer).TotalVotes);
            // The question has an answer, so it appears in GetQuestionActivityIds but not among
            // the unanswered ids, and the union of both lists is the question alone.
            Assert.Equal(new[] { question }, activities.GetUnansweredQuestionActivityIds().Concat(activities.GetQuestionActivityIds()).Distinct());
            Assert.Empty(activities.GetUnansweredQuestionActivityIds());
            // Bob's answer gave Ann an AnswerNotification, and FindQuestions matches "printer" in
            // the edited text.
            Assert.Contains(NotificationType.AnswerNotification, activities.ListRecentNotifications(NotificationFilter.All).Notifications.Select(x => x.NotificationType));
            Assert.Equal(question, activities.FindQuestions("printer").Single().Id);

            TestBackend.SignIn(bob);
            // Withdrawing the same vote twice throws NoActionPulseException on the second call.
            activities.DeleteActivityVote(answer);
            Assert.Throws<NoActionPulseException>(() => activities.DeleteActivityVote(answer));
        }

        [Fact]
        public void TasksAssignedAcceptedAndCompleted()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");

            TestBackend.SignIn(ann);
            // The due date lies a day in the past, so ListDueTasks(now) returns the task until it
            // is completed.
            var task = activities.ShareTask("Order toner", "Two boxes", Importance.High, DateTime.UtcNow.AddDays(-1));
            // Ann assigns the task to Bob, passing the full TaskActivity rather than its id.
            activities.CreateActivityAssignments((TaskActivity)activities.GetActivityFull(task), ann, DateTime.UtcNow, new System.Collections.Generic.List<Account> { bob });
            Assert.Equal(new[] { task }, activities.ListDueTasks(DateTime.UtcNow).Activities.Select(x => x.Id));

            TestBackend.SignIn(bob);
            // Bob accepts. Acceptance alone leaves his completion rate at 0 percent, and
            // completing the task raises it to 100.
            activities.UpdateActivityAssignment(task, bob.Id, true);
            Assert.Equal(0, activities.GetTaskCompletionPercentage(bob.Id));
            activities.UpdateActivityTask(task, bob.Id, true);

            var done = (TaskActivity)activities.GetActivityFull(task);
            Assert.Equal(bob.Id, done.CompletedBy.Id);
            Assert.True(done.ActivityAssignments.Single().Accepted);
            Assert.Equal(100, activities.GetTaskCompletionPercentage(bob.Id));
            // Filtered by Ann's primary feed, where the task was posted, Bob's rate stays 100.
            // Filtered by his own feed, which holds no task of his, it is 0.
            Assert.Equal(100, activities.GetTaskCompletionPercentage(bob.Id, feedFilterId: Backend.Current.Feeds.GetPrimaryAccountFeedFilter(ann).FeedFilterId));
            Assert.Equal(0, activities.GetTaskCompletionPercentage(bob.Id, feedFilterId: Backend.Current.Feeds.GetPrimaryAccountFeedFilter(bob).FeedFilterId));
            // A completed task leaves the due list.
            Assert.Empty(activities.ListDueTasks(DateTime.UtcNow).Activities);
        }

        [Fact]
        public void AssigningATaskThatOthersFollowNamesTheAssignee()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var ines = TestBackend.CreateUser("Ines", "Roth");
            var omar = TestBackend.CreateUser("Omar", "Said");

            TestBackend.SignIn(ann);
            var task = activities.ShareTask("Paint hives", "Before May", Importance.Medium, null);
            TestBackend.SignIn(ines);
            // Ines follows the task before it is assigned. Omar is the assignee, and Ann makes the
            // assignment.
            activities.SubscribeToActivity(task);
            TestBackend.SignIn(ann);
            activities.CreateActivityAssignments((TaskActivity)activities.GetActivityFull(task), ann, DateTime.UtcNow, new System.Collections.Generic.List<Account> { omar });

            // The history entry for the assignment names Omar, the assignee, not Ann, who made it.
            // Ines, as a follower, gets a TaskAssignedNotification.
            Assert.Equal(omar.Id, ((TaskActivity)activities.GetActivityFull(task)).History.Single(x => x.SubType == NotificationType.TaskAssignedNotification).ReferencedAccountId);
            TestBackend.SignIn(ines);
            Assert.Contains(NotificationType.TaskAssignedNotification, activities.ListRecentNotifications(NotificationFilter.All).Notifications.Select(x => x.NotificationType));
        }

        [Fact]
        public void AnArticleKeepsItsSourceId()
        {
            var activities = Backend.Current.Activities;
            TestBackend.SignIn(TestBackend.CreateUser("Ann", "Lee"));
            // The sourceId is stored and read back unchanged.
            var article = activities.ShareArticle("Hive 7", "Queen found", "<p>Queen found</p>", sourceId: "wiki:hive-7");
            Assert.Equal("wiki:hive-7", activities.GetActivityFull(article).SourceId);
        }

        [Fact]
        public void AReSharedArticleListsItsShares()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);
            var article = activities.ShareArticle("Spring", "Bulbs go in now", "<p>Bulbs</p>");
            TestBackend.SignIn(bob);
            // Bob's share of Ann's article is the only entry in the article's Shares.
            var share = activities.ShareActivity((TopLevelActivity)activities.GetActivityFull(article), "Worth a read", null);
            Assert.Equal(new[] { share }, ((TopLevelActivity)activities.GetActivityFull(article)).Shares.Select(x => x.Id));
        }

        [Fact]
        public void SearchFindsWhatIsWrittenNowInAnyCaseTasksIncluded()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var article = activities.ShareArticle("Spring", "Bulbs go in now", "<p>Bulbs</p>");
            var edited = (ShareArticleActivity)activities.GetActivityFull(article);
            edited.Text = "Seeds go in now";
            activities.UpdateActivity(edited);
            var post = activities.ShareText("Propolis harvest");
            var task = activities.ShareTask("Order frames", "Twenty deep frames", Importance.Medium, null);

            // Search follows the edited text: "bulbs" no longer finds the article and "seeds"
            // does. Lower-case terms match capitalized words, and tasks are searched too.
            Assert.Empty(activities.FindActivities(ann, "bulbs"));
            Assert.Equal(new[] { article }, activities.FindActivities(ann, "seeds"));
            Assert.Equal(new[] { post }, activities.FindActivities(ann, "propolis"));
            Assert.Equal(new[] { task }, activities.FindActivities(ann, "frames"));
        }

        [Fact]
        public void ArchiveTakesTasksAndTheirNotificationsToo()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);
            // Bob follows the task and is then assigned it, so he has notifications before the
            // archive runs.
            var task = activities.ShareTask("Order toner", "Two boxes", Importance.High, null);
            TestBackend.SignIn(bob);
            activities.SubscribeToActivity(task);
            TestBackend.SignIn(ann);
            activities.CreateActivityAssignments((TaskActivity)activities.GetActivityFull(task), ann, DateTime.UtcNow, new System.Collections.Generic.List<Account> { bob });
            activities.DeliverPendingActivities();
            TestBackend.SignIn(bob);
            Assert.NotEmpty(activities.ListRecentNotifications(NotificationFilter.All).Notifications);

            // With TimeSpan.Zero as the age limit the archive takes everything: Bob's
            // notifications and all of Ann's own activities, the task among them, are gone
            // afterwards.
            activities.RunArchive(TimeSpan.Zero);
            Assert.Empty(activities.ListRecentNotifications(NotificationFilter.All).Notifications);
            TestBackend.SignIn(ann);
            Assert.Empty(activities.GetMyActivityIds());
        }

        [Fact]
        public void NotificationsListedByFilterAndPageSize()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);
            var post = activities.ShareText("Lunch at noon?");
            TestBackend.SignIn(bob);
            activities.AddComment(post, "Count me in");
            // "@ann" names Ann by her login, which gives a mention alongside the comment on her
            // post.
            activities.ShareText("Ask @ann about lunch");

            TestBackend.SignIn(ann);
            // Ann has two notifications in all, and the Comments filter keeps only the comment
            // one. With a page size of one, the mention is returned; it was posted later, so the
            // list runs newest first.
            Assert.Equal(2, activities.ListRecentNotifications(NotificationFilter.All).Notifications.Count);
            Assert.Equal(NotificationType.CommentNotification, activities.ListRecentNotifications(NotificationFilter.Comments).Notifications.Single().NotificationType);
            Assert.Equal(NotificationType.MentionNotification, activities.ListRecentNotifications(NotificationFilter.All, pageSize: 1).Notifications.Single().NotificationType);
        }

        [Fact]
        public void TheTimelineStartsOnItsFirstDay()
        {
            var activities = Backend.Current.Activities;
            TestBackend.SignIn(TestBackend.CreateUser("Ann", "Lee"));
            activities.ShareText("Hello");
            // The range runs from three days ago to two days ahead. The days returned run from
            // start to today+1, five days in all, so the first day is included and the end day is
            // not.
            var start = DateTime.Today.AddDays(-3);
            Assert.Equal(new[] { start, start.AddDays(1), start.AddDays(2), DateTime.Today, DateTime.Today.AddDays(1) },
                activities.GetTimeline(start, DateTime.Today.AddDays(2)).Days.Select(x => x.Day));
        }

        [Fact]
        public void ArticlesCustomActivitiesVerbsAndShares()
        {
            var activities = Backend.Current.Activities;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var garden = TestBackend.CreatePage("Gardening", ann);
            // The verb "approve" is created directly in the database, so ShareAction can fetch it
            // by code through feeds.GetVerb.
            Backend.Current.Database.CreateVerb(new VerbRow(Guid.NewGuid(), "approve", "approved", "approves", "approved", "approve", "approve"));

            TestBackend.SignIn(ann);
            // The article HTML holds a script element that the stored Html must not contain.
            var article = activities.ShareArticle("Spring", "Bulbs go in now", "<p>Bulbs <script>x()</script>go in now</p>", sourceId: "crm:42");
            var custom = activities.ShareCustomActivity("Closed a deal", referencedAccountId: bob.Id);
            var verb = activities.ShareAction(ann, feeds.GetVerb("approve"), garden);
            // Ann shares her own article to the Gardening page. The share's Parent is the article
            // and its To is the page.
            var share = activities.ShareActivity((TopLevelActivity)activities.GetActivityFull(article), "Worth a read", feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId);

            var read = (ShareArticleActivity)activities.GetActivityFull(article);
            Assert.Equal("Spring", read.Title);
            Assert.DoesNotContain("script", read.Html);
            Assert.Equal(bob.Id, ((CustomActivity)activities.GetActivityFull(custom)).ReferencedAccount.Id);
            Assert.Equal("approved", ((VerbActivity)activities.GetActivityFull(verb)).Verb.PastTense);
            var shared = (ShareActivity)activities.GetActivityFull(share);
            Assert.Equal(article, shared.Parent.Id);
            Assert.Equal(garden.FeedId, shared.To.FeedId);

            // GetSingleActivityBySourceId returns null for a source id that no activity carries.
            Assert.Equal(article, activities.GetSingleActivityBySourceId("crm:42").Id);
            Assert.Null(activities.GetSingleActivityBySourceId("crm:43"));
            // Trimming the trailing slash keeps a single slash after the site URL. An activity is
            // found either by its stream URL, with feed id and activity id, or under
            // streams/external by its source id.
            var site = Backend.Current.Settings.GetSettings().SiteUrl.TrimEnd('/');
            Assert.Equal(custom, activities.GetActivityByUrl(new Uri(site + "/streams/" + ann.FeedId + "/activities/" + custom)).Id);
            Assert.Equal(article, activities.GetActivityByUrl(new Uri(site + "/streams/external/activities/crm:42")).Id);
        }

        [Fact]
        public void EditDeleteFollowReadLaterAndTag()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");

            TestBackend.SignIn(ann);
            var article = activities.ShareArticle("Spring", "Bulbs go in now", "<p>Bulbs</p>");
            var task = activities.ShareTask("Order toner", "Two boxes", Importance.Medium, null);
            var edited = (ShareArticleActivity)activities.GetActivityFull(article);
            edited.Title = "Autumn";
            activities.UpdateActivity(edited);
            var editedTask = (TaskActivity)activities.GetActivityFull(task);
            editedTask.Title = "Order paper";
            // Renaming the task adds a history entry, which the test expects to have the text
            // "Name.".
            activities.UpdateActivity(editedTask);
            Assert.Equal("Autumn", ((ShareArticleActivity)activities.GetActivityFull(article)).Title);
            var taskRead = (TaskActivity)activities.GetActivityFull(task);
            Assert.Equal("Order paper", taskRead.Title);
            Assert.Contains("Name.", taskRead.History.Select(x => x.Text));

            TestBackend.SignIn(bob);
            // A user who is not the author may neither edit nor delete. Editing throws
            // AccessDeniedPulseException and deleting throws ForbiddenPulseException.
            Assert.Throws<AccessDeniedPulseException>(() => activities.UpdateActivity(activities.GetActivityFull(article)));
            Assert.Throws<ForbiddenPulseException>(() => activities.DeleteActivity(article));
            activities.SubscribeToActivity(article);
            activities.ReadLater(article, true);
            // A filter that has the article already is passed over, and the next one still gets it.
            var bobFeed = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(bob);
            Backend.Current.Database.DeliverActivity(article, Backend.Current.Feeds.GetPrimaryAccountFeedFilter(ann).FeedFilterId, bobFeed.FeedFilterId);
            Assert.Contains(article, activities.Cache.ListFeedActivities(bobFeed, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            // SetActivityLists replaces the whole set of lists: once "Harvest" is set, "Seasons"
            // is gone.
            activities.SetActivityLists(activities.GetActivityFull(article), new[] { "Seasons" });
            var read = (TopLevelActivity)activities.GetActivityFull(article);
            Assert.Contains(bob.Id, read.Followers.Select(x => x.Id));
            Assert.Equal(new[] { bob.Id }, read.ReadLaterAccounts.Select(x => x.Id));
            Assert.Equal("Seasons", read.Lists.Single().Name);
            activities.SetActivityLists(read, new[] { "Harvest" });
            Assert.Equal("Harvest", ((TopLevelActivity)activities.GetActivityFull(article)).Lists.Single().Name);
            // Unsubscribing a second time throws NoActionPulseException.
            activities.UnsubscribeFromActivity(article);
            Assert.Throws<NoActionPulseException>(() => activities.UnsubscribeFromActivity(article));

            TestBackend.SignIn(ann);
            // After deletion the activity reads as null, and commenting on it throws
            // NotFoundPulseException.
            activities.DeleteActivity(article);
            Assert.Null(activities.GetActivityFull(article));
            Assert.Throws<NotFoundPulseException>(() => activities.AddComment(article, "Late"));
        }

        [Fact]
        public void SearchTimelineArchiveAndExperts()
        {
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");

            TestBackend.SignIn(ann);
            var budget = activities.ShareText("Quarterly budget review");
            activities.ShareText("Lunch at noon");
            var question = activities.CreateQuestion("Who knows the budget tool?", null);
            activities.SetActivityLists(activities.GetActivityFull(question), new[] { "Finance" });
            // Both matching posts come back newest first, the question before the text post;
            // "Lunch at noon" does not match.
            Assert.Equal(new[] { question, budget }, activities.FindActivities(ann, "budget"));
            Assert.Equal(new[] { question, budget }, activities.FindSubscribedActivities(ann, "budget"));
            var days = activities.GetTimeline(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2)).Days;
            // All three of Ann's posts count toward today's total.
            Assert.Equal(3, days.Single(x => x.Day == DateTime.Today).Total);

            TestBackend.SignIn(bob);
            // Bob answers the Finance-tagged question and votes for his answer, which makes him
            // the only expert reported for that tag.
            activities.CreateActivityVote(activities.CreateAnswer(question, "Try the planner"), true);
            Assert.Equal(bob.Id, Backend.Current.Reports.GetExpertsByTag("Finance").Single().User.Id);

            activities.DeliverPendingActivities();
            activities.RunArchive(TimeSpan.Zero);
            TestBackend.SignIn(ann);
            // Once the pending deliveries are done and the archive runs with a zero age, Ann has
            // neither notifications nor activities of her own left.
            Assert.Empty(activities.ListRecentNotifications(NotificationFilter.All).Notifications);
            Assert.Empty(activities.GetMyActivityIds());
        }

        [Fact]
        public void PostingRulesAndPaging()
        {
            var activities = Backend.Current.Activities;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            // The page is created with employeesMayPost false, so Bob's post to it is refused with
            // ForbiddenPulseException.
            var garden = TestBackend.CreatePage("Gardening", ann, employeesMayPost: false);
            var settings = Backend.Current.Settings.GetSettings();
            // The word filter rejects "Darn printer" even though the filter word is in lower case.
            settings.WordFilter = "darn";
            Backend.Current.Settings.Update(settings, feeds);

            TestBackend.SignIn(bob);
            Assert.Throws<ValidationPulseException>(() => activities.ShareText("Darn printer"));
            Assert.Throws<ForbiddenPulseException>(() => activities.ShareText("Hello", feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId));
            // 26 posts fill a first page of 25, and page 1 holds only posts[0], the oldest post.
            // Pages therefore count from zero and run newest first.
            var posts = Enumerable.Range(0, 26).Select(i => activities.ShareText("Post " + i)).ToList();
            var mine = feeds.GetPrimaryAccountFeedFilter(bob);
            Assert.Equal(25, activities.Cache.ListFeedActivities(mine, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Count);
            Assert.Equal(new[] { posts[0] }, activities.Cache.ListFeedActivities(mine, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None, 1).Activities.Select(x => x.Id));
        }

        [Fact]
        public void AskToAnswerInvites()
        {
            var activities = Backend.Current.Activities;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");

            TestBackend.SignIn(ann);
            var question = activities.GetActivityFull(activities.CreateQuestion("Where is the printer?", null));
            // Inviting Bob to answer gives him an AskToAnswerNotification. Accepting marks the
            // invite Accepted, and DeleteInvite removes it from the question's list.
            feeds.Invite(new[] { bob }, null, "Any idea?", question);
            var invite = feeds.ListInvites(question).Single();
            Assert.Equal(bob.Id, invite.Account.Id);

            TestBackend.SignIn(bob);
            Assert.Contains(NotificationType.AskToAnswerNotification, activities.ListRecentNotifications(NotificationFilter.All).Notifications.Select(x => x.NotificationType));
            feeds.AcceptInvite(invite);
            Assert.True(feeds.ListInvites(question).Single().Accepted);
            feeds.DeleteInvite(invite);
            Assert.Empty(feeds.ListInvites(question));
        }
    }
}
