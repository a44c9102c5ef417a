/*
 * Covers the Feeds service and its links to accounts and activities: following accounts, pages,
 * phrases and lists; creating, listing, searching, nesting, linking and deleting pages; access
 * levels, access requests and invites; lists with feeds, phrases, pinned activities and
 * parent-child links; favorites, custom views and suggested feeds. Several tests check that posts
 * reach followers, saved searches and list phrases while staying off private pages for outsiders.
 * Every test starts a new test backend in the constructor and stops it in Dispose, and whichever
 * account TestBackend.SignIn last set decides whose permissions each call is checked against.
 */
using System;
using System.Collections.Generic;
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
            // Following the same account twice is refused with a duplicate error rather than
            // ignored.
            Assert.Throws<DuplicateActionPulseException>(() => feeds.SubscribeToAccount(bob));
            var toPage = feeds.SubscribeToPage(page);
            Assert.True(feeds.IsFollowing(page));

            var followed = feeds.ListMySubscriptions().Select(x => x.FeedId).ToList();
            Assert.Contains(bob.FeedId, followed);
            Assert.Contains(page.FeedId, followed);
            // The account's feed appears exactly once among the subscriptions.
            Assert.Single(followed, bob.FeedId);
            // After this one follow, bob's stats report a single follower user.
            Assert.Equal(1, accounts.GetAccountFollowerStats(bob.Id, false).FollowerUsers);
            int total;
            // The FollowedByMe view lists only bob: neither the page nor the signed-in account
            // itself.
            Assert.Equal(new[] { bob.Id }, accounts.ListUsers(out total, EntityListViewType.FollowedByMe).Select(x => x.Id));

            // The notification flag is stored only through UpdateSubscription; the check reads the
            // subscriptions of bob's primary filter straight from the database and picks ann's
            // row.
            toBob.EnableNotifications = true;
            feeds.UpdateSubscription(toBob);
            Assert.True(Backend.Current.Database.ListFeedSubscriptionsByFeedFilter(feeds.GetPrimaryAccountFeedFilter(bob).FeedFilterId).Single(x => x.AccountId == ann.Id).EnableNotifications);

            // Unsubscribing from both ends following the page and removes bob's feed from the
            // subscription list.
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

            // Phrase subscriptions show up through IsFollowing, and subscribing to the same phrase
            // again is a duplicate.
            feeds.SubscribeToPhrase("rose garden");
            Assert.True(feeds.IsFollowing("rose garden"));
            Assert.Throws<DuplicateActionPulseException>(() => feeds.SubscribeToPhrase("rose garden"));
            Assert.Equal(new[] { "rose garden" }, feeds.ListMySearchSubscriptions().Select(x => x.Phrase));
            feeds.UnsubscribeFromPhrase("rose garden");
            Assert.False(feeds.IsFollowing("rose garden"));

            // CreateSearchFeed and DeleteSearchFeed act on the same following state as
            // SubscribeToPhrase and likewise refuse a duplicate phrase.
            feeds.CreateSearchFeed("tulips");
            Assert.True(feeds.IsFollowing("tulips"));
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreateSearchFeed("tulips"));
            feeds.DeleteSearchFeed("tulips");
            Assert.False(feeds.IsFollowing("tulips"));
        }

        [Fact]
        public void PagesCreateUpdateBrowseFindHierarchyUrlsAndDelete()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var garden = TestBackend.CreatePage("Gardening", ann);
            // A second page with the same name and owner is a duplicate.
            Assert.Throws<DuplicateActionPulseException>(() => TestBackend.CreatePage("Gardening", ann));
            // The pause gives the two pages distinct creation times, so the newest-first New view
            // below has a fixed order.
            System.Threading.Thread.Sleep(20);
            var roses = TestBackend.CreatePage("Roses", bob);

            TestBackend.SignIn(bob);
            // The description is changed on the local object first; saving it is refused for bob,
            // who does not own the page, and succeeds for ann.
            garden.Description = "Plants and soil";
            Assert.Throws<ForbiddenPulseException>(() => feeds.UpdatePage(garden));
            TestBackend.SignIn(ann);
            feeds.UpdatePage(garden);
            Assert.Equal("Plants and soil", feeds.GetPage(garden.Id).Description);

            int total;
            // The default view lists Gardening before Roses, New puts the later page first, and
            // both OwnedByMe and FollowedByMe show only ann's page, so the creator follows her own
            // page.
            Assert.Equal(new[] { "Gardening", "Roses" }, feeds.ListPages(out total).Select(x => x.Name));
            Assert.Equal(new[] { "Roses", "Gardening" }, feeds.ListPages(out total, view: EntityListViewType.New).Select(x => x.Name));
            Assert.Equal(new[] { "Gardening" }, feeds.ListPages(out total, view: EntityListViewType.OwnedByMe).Select(x => x.Name));
            Assert.Equal(new[] { "Gardening" }, feeds.ListPages(out total, view: EntityListViewType.FollowedByMe).Select(x => x.Name));
            // With both paging arguments set to 1 only Roses, the second of the two pages, comes
            // back, while total still counts both.
            Assert.Equal(new[] { "Roses" }, feeds.ListPages(out total, 1, 1).Select(x => x.Name));
            Assert.Equal(2, total);
            // The lowercase term ros finds Roses and not Gardening.
            Assert.Equal(new[] { "Roses" }, feeds.FindPages("ros", null, out total, 10, 0).Select(x => x.Name));

            // The child page is owned by ann alone, yet bob, owner of the parent, finds it among
            // the parent's children below.
            var climbing = feeds.CreatePage("Climbing roses", "", null, parentFeedId: roses.FeedId, access: new Access(new[] { new PrincipalAccess(ann, AccessLevel.Owner) }));
            Assert.Equal(roses.FeedId, feeds.GetParentFeed(climbing.FeedId).FeedId);
            TestBackend.SignIn(bob);
            Assert.Equal(new[] { climbing.Id }, feeds.FindChildPages(roses, "", null, out total, 10, 0).Select(x => x.Id));

            // Linking a page to a URL is done as an administrator; a second call with the same URL
            // updates that page's name and description instead of making another page.
            TestBackend.SignIn(bob, isAdministrator: true);
            feeds.CreateOrUpdatePageForUrl(roses, "http://roses.example.org/", "Rose society", "A club", null, null);
            var linked = feeds.GetPageByUrl("http://roses.example.org/");
            Assert.Equal("Rose society", linked.Name);
            feeds.CreateOrUpdatePageForUrl(roses, "http://roses.example.org/", "Rose Society", "The club", null, null);
            Assert.Equal("The club", feeds.GetPageByUrl("http://roses.example.org/").Description);

            TestBackend.SignIn(bob);
            // Only the owner may delete; afterwards GetPage returns null and the page leaves the
            // listing.
            Assert.Throws<ForbiddenPulseException>(() => feeds.DeletePage(garden));
            TestBackend.SignIn(ann);
            feeds.DeletePage(garden);
            Assert.Null(feeds.GetPage(garden.Id));
            Assert.DoesNotContain("Gardening", feeds.ListPages(out total).Select(x => x.Name));
        }

        [Fact]
        public void AccessControlAndAccessRequests()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            // With employees not allowed to post, the page is closed to bob: he can neither view
            // nor follow it and must ask for access.
            var secret = TestBackend.CreatePage("Board", ann, employeesMayPost: false);
            var feed = feeds.GetFeed(secret.FeedId);

            TestBackend.SignIn(bob);
            Assert.False(feeds.CanAccess(AccessLevel.Viewer, secret));
            Assert.Throws<ForbiddenPulseException>(() => feeds.SubscribeToPage(secret));
            // The request turns into a notification for the owner, checked after signing in as
            // ann.
            feeds.RequestAccess(feed);

            TestBackend.SignIn(ann);
            Assert.Equal(NotificationType.PageAccessRequestNotification,
                Backend.Current.Activities.ListRecentNotifications(NotificationFilter.All).Notifications.Single().NotificationType);
            Assert.Equal(new[] { ann.Id }, feeds.ListAccountsByAccessLevel(feed, AccessLevel.Owner).Select(x => x.Id));
            // The access set is read, extended with bob as Viewer and written back; bob may then
            // view but not contribute.
            var access = feeds.GetStreamAccess(secret);
            access.PrincipalAccess.Add(new PrincipalAccess(bob, AccessLevel.Viewer));
            feeds.UpdateAccess(secret, access);
            Assert.True(feeds.CanAccess(AccessLevel.Viewer, secret, bob));
            Assert.False(feeds.CanAccess(AccessLevel.Contributor, secret, bob));
            // With the extra true argument only bob is returned at Viewer, not the owner ann, who
            // holds a higher level.
            Assert.Equal(new[] { bob.Id }, feeds.ListAccountsByAccessLevel(feed, AccessLevel.Viewer, true).Select(x => x.Id));
        }

        [Fact]
        public void PostsOnAPrivatePageStayWithThoseWhoMaySeeIt()
        {
            var feeds = Backend.Current.Feeds;
            var activities = Backend.Current.Activities;
            var mira = TestBackend.CreateUser("Mira", "Holt");
            var ines = TestBackend.CreateUser("Ines", "Roth");
            var tomas = TestBackend.CreateUser("Tomas", "Kerr");
            TestBackend.SignIn(mira);
            // The page is private to its two owners, and creating it makes mira follow it; tomas
            // follows only mira's account, not the page.
            var board = feeds.CreatePage("Budget Board", "", null, access: new Access(new List<PrincipalAccess> { new PrincipalAccess(mira, AccessLevel.Owner), new PrincipalAccess(ines, AccessLevel.Owner) }));
            Assert.True(feeds.IsFollowing(board));
            TestBackend.SignIn(tomas);
            feeds.SubscribeToAccount(mira);

            TestBackend.SignIn(ines);
            // ines posts to the page's primary filter, and DeliverPendingActivities pushes the
            // post to subscriber caches before anyone reads.
            var post = activities.ShareText("Budget for new hives: 1200 EUR", feeds.GetPrimaryPageFeedFilter(board).FeedFilterId);
            activities.DeliverPendingActivities();

            TestBackend.SignIn(mira);
            // As co-owner, mira sees the post both among her subscriptions and in search.
            Assert.Contains(post, activities.Cache.ListMyActivitiesFromSubscriptions(ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            Assert.Equal(new[] { post }, activities.FindActivities(mira, "hives"));

            TestBackend.SignIn(tomas);
            // Although tomas follows mira, the post reaches neither mira's account filter, his own
            // stream, his search nor his per-account message index, while mira's index holds it.
            Assert.DoesNotContain(post, activities.GetFeedFilterActivityIds(feeds.GetPrimaryAccountFeedFilter(mira).FeedFilterId));
            Assert.DoesNotContain(post, activities.GetMyActivityIds());
            Assert.Empty(activities.FindActivities(tomas, "hives"));
            Assert.Empty(Backend.Current.Database.ListSingleMessageActivities(post, tomas.Id).ActivityIndexes);
            Assert.NotEmpty(Backend.Current.Database.ListSingleMessageActivities(post, mira.Id).ActivityIndexes);
        }

        [Fact]
        public void FindingPagesLeavesOutHiddenPagesWithoutAccess()
        {
            var feeds = Backend.Current.Feeds;
            var mira = TestBackend.CreateUser("Mira", "Holt");
            var oskar = TestBackend.CreateUser("Oskar", "Lind");
            TestBackend.SignIn(mira);
            var open = feeds.CreatePage("Queen rearing basics", "", null);
            // A non-browsable page with owner-only access is found by its owner but left out of
            // search for anyone else.
            var hidden = feeds.CreatePage("Queen rearing: Secret technique", "", null, isBrowsable: false, access: new Access(new[] { new PrincipalAccess(mira, AccessLevel.Owner) }));

            int total;
            Assert.Equal(2, feeds.FindPages("queen", null, out total, 10, 0).Count);
            TestBackend.SignIn(oskar);
            Assert.Equal(new[] { open.Id }, feeds.FindPages("queen", null, out total, 10, 0).Select(x => x.Id));
        }

        [Fact]
        public void PagesAreFoundByTheirExternalKeyWhichStaysUnique()
        {
            var feeds = Backend.Current.Feeds;
            var mira = TestBackend.CreateUser("Mira", "Holt");
            TestBackend.SignIn(mira, isAdministrator: true);
            // Creating a page with an external key is done as an administrator; the key finds the
            // page and stays unique even under a different page name.
            var apples = feeds.CreatePage("Apples", "", null, externalKey: "wiki-apples");
            Assert.Equal(apples.Id, feeds.GetPageByExternalKey("wiki-apples").Id);
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreatePage("More apples", "", null, externalKey: "wiki-apples"));
        }

        [Fact]
        public void InvitesToPagesAcceptedAndDeclined()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var cy = TestBackend.CreateUser("Cy", "Moor");
            var board = TestBackend.CreatePage("Board", ann, employeesMayPost: false);

            TestBackend.SignIn(bob);
            // bob has no rights on the page, so his invite is refused.
            Assert.Throws<ForbiddenPulseException>(() => feeds.Invite(new[] { cy }, "come", board));

            TestBackend.SignIn(ann);
            feeds.Invite(new[] { bob, cy }, "Join the board", board);
            // The invite grants Contributor access at once, before it is accepted.
            Assert.True(feeds.CanAccess(AccessLevel.Contributor, board, bob));
            // Sorting puts bob first so the comparison does not depend on the order invites come
            // back in.
            Assert.Equal(new[] { bob.Id, cy.Id }, feeds.ListInvites(board).Select(x => x.Account.Id).OrderBy(x => x == bob.Id ? 0 : 1));

            TestBackend.SignIn(bob);
            // bob's own invite list holds just this invite; he follows the page only after
            // accepting, and accepting also marks the invite accepted.
            var mine = feeds.ListInvites().Single();
            Assert.False(feeds.IsFollowing(board));
            feeds.AcceptInvite(mine);
            Assert.True(feeds.ListInvites(board).Single(x => x.Account.Id == bob.Id).Accepted);
            Assert.True(feeds.IsFollowing(board));

            TestBackend.SignIn(cy);
            // cy declines by deleting the invite, which removes cy from the page's invite list.
            feeds.DeleteInvite(feeds.ListInvites().Single());
            TestBackend.SignIn(ann);
            Assert.Equal(new[] { bob.Id }, feeds.ListInvites(board).Select(x => x.Account.Id));
        }

        [Fact]
        public void ListsCreateEditTreePhrasesAndDelete()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var garden = TestBackend.CreatePage("Gardening", bob);

            TestBackend.SignIn(ann);
            // The list starts with the garden page's primary filter and one phrase; a second list
            // named Plants is a duplicate.
            var plants = feeds.CreateList("Plants", "Green things", new List<Guid> { feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId }, new List<string> { "rose garden" }, new List<Activity>());
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreateList("Plants", "", new List<Guid>(), new List<string>(), new List<Activity>()));
            var trees = feeds.CreateList("Trees", "", new List<Guid>(), new List<string>(), new List<Activity>());

            var detail = feeds.GetList(plants.Id);
            Assert.Contains(garden.FeedId, detail.Feeds.Select(x => x.FeedId));
            Assert.Equal(new[] { "rose garden" }, detail.Searches);
            // Adding a phrase to a list refuses the same phrase a second time.
            feeds.ListSubscribeToPhrase(plants.Id, "tulips");
            Assert.Throws<DuplicateActionPulseException>(() => feeds.ListSubscribeToPhrase(plants.Id, "tulips"));

            detail = feeds.GetList(plants.Id);
            detail.Description = "Everything green";
            // ann created the list, yet a plain update is forbidden; signed in as an administrator
            // the same update succeeds.
            Assert.Throws<ForbiddenPulseException>(() => feeds.UpdateList(detail));
            TestBackend.SignIn(ann, isAdministrator: true);
            feeds.UpdateList(detail);
            Assert.Equal("Everything green", feeds.GetListSummary(plants.Id).Description);

            // trees becomes a child of plants; making plants a child of trees would close a loop
            // and fails validation.
            feeds.SetListParent(trees, plants);
            Assert.Equal(plants.Id, feeds.GetListParent(trees).Id);
            Assert.Equal(new[] { trees.Id }, feeds.ListListChildren(plants).Select(x => x.Id));
            Assert.Throws<ValidationPulseException>(() => feeds.SetListParent(plants, trees));
            var herbs = feeds.CreateList("Herbs", "", new List<Guid>(), new List<string>(), new List<Activity>());
            // SetListChildren replaces the whole child set: after the second call only herbs
            // remains and trees is no longer a child.
            feeds.SetListChildren(plants, trees, herbs);
            feeds.SetListChildren(plants, herbs);
            Assert.Equal(new[] { herbs.Id }, feeds.ListListChildren(plants).Select(x => x.Id));
            feeds.DeleteList(herbs);

            int total;
            // Names are sorted because listing order is not fixed; herbs was already deleted.
            Assert.Equal(new[] { "Plants", "Trees" }, feeds.ListLists(out total).Select(x => x.Name).OrderBy(x => x));
            feeds.DeleteList(trees);
            Assert.Equal(new[] { "Plants" }, feeds.ListLists(out total).Select(x => x.Name));

            TestBackend.SignIn(ann);
            var oak = Backend.Current.Activities.ShareText("An old oak");
            // An existing activity can be pinned to a list when it is created and comes back in
            // the list's Activities.
            var reading = feeds.CreateList("Reading", "", new List<Guid>(), new List<string>(), new List<Activity> { Backend.Current.Activities.GetActivityFull(oak) });
            Assert.Equal(new[] { oak }, feeds.GetList(reading.Id).Activities);
            var flowers = feeds.CreateList("Flowers", "", new List<Guid> { feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId }, new List<string>(), new List<Activity>());
            // Deleting the list memberships of the garden filter removes it from every list
            // holding it, here both plants and flowers.
            Backend.Current.Database.DeleteAllListFeedFilterMember(feeds.GetPrimaryPageFeedFilter(garden).FeedFilterId);
            Assert.Empty(feeds.GetList(plants.Id).Feeds.Concat(feeds.GetList(flowers.Id).Feeds));
            // An unknown list id gives null stats rather than an error.
            Assert.Null(feeds.GetListFollowerStats(Guid.NewGuid()));
        }

        [Fact]
        public void FollowingCountsTheFollowAndAwardsTheFirstFollowBadge()
        {
            var feeds = Backend.Current.Feeds;
            var accounts = Backend.Current.Accounts;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var lena = TestBackend.CreateUser("Lena", "Voss");
            var tomas = TestBackend.CreateUser("Tomas", "Kerr");

            TestBackend.SignIn(maya);
            feeds.SubscribeToAccount(tomas);
            // The first follow awards the First Follow badge and counts on both sides: one follow
            // for maya and one follower for tomas, who then heads the MostFollowed view.
            Assert.Equal(new[] { "First Follow" }, accounts.GetBadgesAwarded(maya).Select(x => x.Name));
            Assert.Equal(1, Backend.Current.Database.GetAccountStatsByAccountId(maya.Id).TotalFollows);
            Assert.Equal(1, Backend.Current.Database.GetAccountStatsByAccountId(tomas.Id).TotalFollowed);
            int total;
            Assert.Equal(tomas.Id, accounts.ListUsers(out total, EntityListViewType.MostFollowed).First().Id);
            // A second follow does not award the badge again.
            feeds.SubscribeToAccount(lena);
            Assert.Single(accounts.GetBadgesAwarded(maya));
        }

        [Fact]
        public void FollowingListsAndCountsTheAccountsFollowedButNotItself()
        {
            var feeds = Backend.Current.Feeds;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var lena = TestBackend.CreateUser("Lena", "Voss");
            var tomas = TestBackend.CreateUser("Tomas", "Kerr");

            TestBackend.SignIn(maya);
            feeds.SubscribeToAccount(tomas);
            feeds.SubscribeToAccount(lena);
            // The key x == tomas.Id sorts false before true, so lena comes first; following is
            // one-way, so tomas follows nobody and lena's following count stays zero.
            Assert.Equal(new[] { lena.Id, tomas.Id }, feeds.ListUserFollowingForAccount(maya.Id).Select(x => x.Id).OrderBy(x => x == tomas.Id));
            Assert.Empty(feeds.ListUserFollowingForAccount(tomas.Id));
            Assert.Equal(2, Backend.Current.Accounts.GetAccountFollowerStats(maya.Id, false).FollowingUsers);
            Assert.Equal(0, Backend.Current.Accounts.GetAccountFollowerStats(lena.Id, false).FollowingUsers);
        }

        [Fact]
        public void UpdatesCountThePostsOnTheFeed()
        {
            var maya = TestBackend.CreateUser("Maya", "Berg");
            TestBackend.SignIn(maya);
            for (var i = 0; i < 3; i++) Backend.Current.Activities.ShareText("Post " + i);
            // Each of the three shared posts counts toward the Updates figure.
            Assert.Equal(3, Backend.Current.Accounts.GetAccountFollowerStats(maya.Id, false).Updates);
        }

        [Fact]
        public void PostsReachSavedSearchesAndListPhrases()
        {
            var feeds = Backend.Current.Feeds;
            var activities = Backend.Current.Activities;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var lena = TestBackend.CreateUser("Lena", "Voss");

            TestBackend.SignIn(maya);
            // maya sets up a saved phrase and a list phrase before lena posts, so delivery can
            // match lena's posts against them.
            feeds.SubscribeToPhrase("solar panels");
            var pests = feeds.CreateList("Pests", "", new List<Guid>(), new List<string> { "aphids" }, new List<Activity>());

            TestBackend.SignIn(lena);
            var solar = activities.ShareText("New Solar panels on the barn roof");
            var aphids = activities.ShareText("Aphids on the roses again");
            activities.ShareText("Solar eclipse tomorrow");
            activities.DeliverPendingActivities();

            TestBackend.SignIn(maya);
            // Only the solar panels post reaches maya's subscriptions despite the capital S; the
            // eclipse post, which has just one of the two words, does not.
            Assert.Equal(new[] { solar }, activities.Cache.ListMyActivitiesFromSubscriptions(ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
            // Searching within subscribed activities finds the post by a word that is not part of
            // the phrase.
            Assert.Equal(new[] { solar }, activities.FindSubscribedActivities(maya, "barn"));
            // The list phrase pulls only the aphids post into the list's cache, though the list
            // has no page feeds.
            Assert.Equal(new[] { aphids }, activities.Cache.ListListActivities(pests, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Select(x => x.Id));
        }

        [Fact]
        public void AListsFeedsAreItsPagesAndNotItsPhrases()
        {
            var feeds = Backend.Current.Feeds;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var orchard = TestBackend.CreatePage("Orchard", maya);
            var berries = TestBackend.CreatePage("Berries", maya);

            var fruit = feeds.CreateList("Fruit", "", new List<Guid> { feeds.GetPrimaryPageFeedFilter(orchard).FeedFilterId, feeds.GetPrimaryPageFeedFilter(berries).FeedFilterId }, new List<string> { "apples" }, new List<Activity>());
            var detail = feeds.GetList(fruit.Id);
            // Both page filters show up as the list's feeds, sorted since their order is not
            // fixed, while the phrase appears only in Searches.
            Assert.Equal(new[] { orchard.FeedId, berries.FeedId }.OrderBy(x => x), detail.Feeds.Select(x => x.FeedId).OrderBy(x => x));
            Assert.Equal(new[] { "apples" }, detail.Searches);
        }

        [Fact]
        public void AListOverAFeedWithPostsIsMadeAndUpdated()
        {
            var feeds = Backend.Current.Feeds;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var orchard = TestBackend.CreatePage("Orchard", maya);
            var berries = TestBackend.CreatePage("Berries", maya);
            Backend.Current.Activities.ShareText("Pruning day", feeds.GetPrimaryPageFeedFilter(orchard).FeedFilterId);
            Backend.Current.Activities.ShareText("Picking day", feeds.GetPrimaryPageFeedFilter(berries).FeedFilterId);

            var fruit = feeds.CreateList("Fruit", "", new List<Guid> { feeds.GetPrimaryPageFeedFilter(orchard).FeedFilterId }, new List<string>(), new List<Activity>());
            var detail = feeds.GetList(fruit.Id);
            // Adding the berries filter to the loaded detail and saving it as an administrator
            // stores the second feed, though both pages already hold posts.
            detail.Feeds.Add(feeds.GetPrimaryPageFeedFilter(berries));
            TestBackend.SignIn(maya, isAdministrator: true);
            feeds.UpdateList(detail);
            Assert.Equal(2, feeds.GetList(fruit.Id).Feeds.Count);
        }

        [Fact]
        public void FollowedListsAreListedAndNoLongerSuggested()
        {
            var feeds = Backend.Current.Feeds;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var lena = TestBackend.CreateUser("Lena", "Voss");
            TestBackend.SignIn(lena);
            var fruit = feeds.CreateList("Fruit", "", new List<Guid>(), new List<string>(), new List<Activity>());
            var pests = feeds.CreateList("Pests", "", new List<Guid>(), new List<string>(), new List<Activity>());

            TestBackend.SignIn(maya);
            // A list is followed by subscribing to the primary filter of its feed; it then shows
            // as followed, heads MostFollowed and leaves the suggestions, so only pests is
            // suggested.
            var subscription = feeds.SubscribeToFeedFilter(feeds.GetPrimaryFeedFilter(feeds.GetFeedByStream(fruit)).FeedFilterId);
            int total;
            Assert.Equal(new[] { fruit.Id }, feeds.ListLists(out total, EntityListViewType.FollowedByMe).Select(x => x.Id));
            Assert.Equal(fruit.Id, feeds.ListLists(out total, EntityListViewType.MostFollowed).First().Id);
            Assert.Equal(new[] { fruit.Id }, feeds.ListListFollowingForAccount(maya.Id).Select(x => x.Id));
            Assert.Equal(new[] { pests.Id }, Backend.Current.Accounts.ListListSuggestions().Select(x => x.Id));

            // Unsubscribing removes the list from the account's followed lists.
            feeds.Unsubscribe(subscription);
            Assert.Empty(feeds.ListListFollowingForAccount(maya.Id));
        }

        [Fact]
        public void ListFollowersAndPageSuggestionsFindTheirFeeds()
        {
            var feeds = Backend.Current.Feeds;
            var maya = TestBackend.CreateUser("Maya", "Berg");
            var lena = TestBackend.CreateUser("Lena", "Voss");
            var orchard = TestBackend.CreatePage("Orchard", lena);
            var berries = TestBackend.CreatePage("Berries", lena);
            var fruit = feeds.CreateList("Fruit", "", new List<Guid>(), new List<string>(), new List<Activity>());

            TestBackend.SignIn(maya);
            feeds.SubscribeToPage(orchard);
            feeds.SubscribeToFeedFilter(feeds.GetPrimaryFeedFilter(feeds.GetFeedByStream(fruit)).FeedFilterId);
            // maya is the list's single follower, and since she follows orchard, berries is the
            // one page still suggested.
            Assert.Equal(new[] { maya.Id }, feeds.ListUserFollowersForList(fruit.Id).Select(x => x.Id));
            Assert.Equal(new[] { berries.Id }, Backend.Current.Accounts.ListPageSuggestions().Select(x => x.Id));
        }

        [Fact]
        public void FavoritesCustomViewsAndSuggestedFeeds()
        {
            var feeds = Backend.Current.Feeds;
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var garden = TestBackend.CreatePage("Gardening", bob);
            var gardenFilter = feeds.GetPrimaryPageFeedFilter(garden);

            TestBackend.SignIn(ann);
            // Marking a filter as favorite puts it into the single Favorites view, and clearing
            // the flag takes it out.
            feeds.SetIsFavorite(gardenFilter, true);
            var favorites = feeds.ListFeedViewsByType(FeedViewType.Favorites).Single();
            Assert.True(feeds.FeedViewHasFeed(favorites, gardenFilter));
            feeds.SetIsFavorite(gardenFilter, false);
            Assert.False(feeds.FeedViewHasFeed(favorites, gardenFilter));

            var view = new FeedView(Guid.NewGuid(), "Mine", FeedViewType.View);
            view.Feeds.Add(gardenFilter);
            view.Feeds.Add(feeds.GetPrimaryAccountFeedFilter(bob));
            feeds.CreateFeedView(view);
            // A second view with the same name is a duplicate even though it has no feeds.
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreateFeedView(new FeedView(Guid.NewGuid(), "Mine", FeedViewType.View)));
            Assert.Equal(2, feeds.GetFeedView(view.Id).Feeds.Count);
            Assert.Contains(feeds.ListFeedViews(), x => x.Name == "Mine");
            feeds.DeleteFeedView(view);
            Assert.Null(feeds.GetFeedView(view.Id));

            TestBackend.SignIn(ann, isAdministrator: true);
            // Suggested feeds belong to a group and are set up by an administrator.
            var sales = accounts.CreateGroup("Sales", "");
            var suggestion = new SuggestedFeed(Guid.NewGuid(), "Start here", sales.Id, false);
            suggestion.Feeds.Add(gardenFilter);
            feeds.CreateSuggestedFeed(suggestion);
            Assert.Equal(new[] { "Start here" }, feeds.ListSuggestedFeeds(sales.Id).Select(x => x.Name));

            var cy = TestBackend.CreateUser("Cy", "Moor");
            accounts.AddAccountToGroup(cy, sales);
            // Forcing the suggestion subscribes current group members, so cy, added to the group
            // beforehand, now follows the garden page.
            feeds.ForceSuggestedFeed(feeds.GetSuggestedFeed(suggestion.Id));
            TestBackend.SignIn(cy);
            Assert.True(feeds.IsFollowing(garden));
        }

        [Fact]
        public void ListInvitesAndFollowSuggestions()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var cy = TestBackend.CreateUser("Cy", "Moor");

            TestBackend.SignIn(ann);
            var plants = feeds.CreateList("Plants", "", new List<Guid>(), new List<string>(), new List<Activity>());
            feeds.Invite(new[] { bob }, "Have a look", feeds.GetList(plants.Id));
            TestBackend.SignIn(bob);
            // Inviting bob to a list sends him a list invite notification.
            Assert.Equal(NotificationType.ListInviteNotification, Backend.Current.Activities.ListRecentNotifications(NotificationFilter.All).Notifications.Single().NotificationType);

            feeds.SubscribeToAccount(cy);
            TestBackend.SignIn(ann);
            feeds.SubscribeToAccount(bob);
            // Account suggestions leave out the signed-in account and accounts it already follows.
            var suggested = Backend.Current.Accounts.ListAccountSuggestions().Select(x => x.Id).ToList();
            Assert.DoesNotContain(ann.Id, suggested);
            Assert.DoesNotContain(bob.Id, suggested);
        }
    }
}
