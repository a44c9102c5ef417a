/*
 * Serves page, list and subscription reads and writes for FeedStore by turning _database rows into
 * summaries, pages, feeds and feed filters. Most reads take the caller from
 * PulseContext.Current.SecurityContext, and several paths check CanAccess before they return or
 * change data. Following an account or page goes through SubscribeToFeedFilter, which those
 * callers run inside Retry.SnapshotTransaction; SubscribeToFeedFilter then joins that ambient
 * snapshot transaction instead of starting its own. Feed sources are stored as JSON configuration
 * rows tagged with a type string, and polling sources also push their period to matching scheduler
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Transactions;
using Nordetra.Scheduling;
using Nordetra.Data;
using Pulse;
using Pulse.Data;

namespace Pulse
{
    public partial class FeedStore
    {
        /// <summary>
        /// Searches the pages under a parent stream's feed. The viewer check runs against the feed
        /// loaded from parentStream.FeedId, so an AccessDeniedPulseException is thrown before any
        /// search happens. A null phrase skips the search and returns an empty list with rowsTotal
        /// left at 0.
        /// </summary>
        public List<PageSummary> FindChildPages(IHasFeed parentStream, string phrase, Account account, out int rowsTotal, int pagingSize, int currentPage, EntityType entityType = null)
        {
            var channel = GetFeed(parentStream.FeedId);

            if (!CanAccess(AccessLevel.Viewer, channel, account)) throw new AccessDeniedPulseException();

            rowsTotal = 0;

            var results = new List<PageSummary>();
            if (phrase != null)
            {
                // The current caller's id and the optional account id go to the database as
                // separate arguments. A null account or entityType becomes a null Guid filter.
                var result = _database.FindChildPages(channel.FeedId, PulseContext.Current.SecurityContext.Account.Id, phrase, out rowsTotal, account != null ? (System.Guid?)account.Id : null, pagingSize, currentPage, entityType != null ? (System.Guid?)entityType.Id : null);

                foreach (var item in result)
                {
                    results.Add(new PageSummary(item.FeedId, item.Id, item.Name, item.Description, item.CreatedUtc, item.EmailAddress, item.IsBrowsable));
                }
            }

            return results;
        }

        /// <summary>
        /// Does the same as FindChildPages, but takes the feed directly instead of loading it
        /// through GetFeed.
        /// </summary>
        public List<PageSummary> FindChildPagesForFeed(IFeed feed, string phrase, Account account, out int rowsTotal, int pagingSize, int currentPage, EntityType entityType = null)
        {
            if (!CanAccess(AccessLevel.Viewer, feed, account)) throw new AccessDeniedPulseException();

            rowsTotal = 0;

            var results = new List<PageSummary>();
            if (phrase != null)
            {
                var result = _database.FindChildPages(feed.FeedId, PulseContext.Current.SecurityContext.Account.Id, phrase, out rowsTotal, account != null ? (System.Guid?)account.Id : null, pagingSize, currentPage, entityType != null ? (System.Guid?)entityType.Id : null);

                foreach (var item in result)
                {
                    results.Add(new PageSummary(item.FeedId, item.Id, item.Name, item.Description, item.CreatedUtc, item.EmailAddress, item.IsBrowsable));
                }
            }

            return results;
        }

        /// <summary>
        /// Has no access check of its own; visibility rests on the current caller's id being passed
        /// to the database. A null phrase returns an empty list with rowsTotal 0.
        /// </summary>
        public List<ListSummary> FindLists(string phrase, out int rowsTotal, System.Guid? accountId = null, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            var results = new List<ListSummary>();
            if (phrase != null)
            {
                var result = _database.FindLists(PulseContext.Current.SecurityContext.Account.Id, phrase, out rowsTotal, accountId, pagingSize, currentPage);

                foreach (var x in result)
                {
                    results.Add(new ListSummary(x.FeedId, x.Id, x.Name, x.Description));
                }
            }

            return results;
        }

        /// <summary>
        /// Lists pages for the current caller and copies each row's Followers and Updates counts
        /// onto the summary.
        /// </summary>
        public List<PageSummary> ListPagesWithPermission()
        {
            var results = new List<PageSummary>();
            var xs = _database.ListPagesWithPermission(PulseContext.Current.SecurityContext.Account.Id);

            foreach (var x in xs)
            {
                var page = x.PageRow;
                results.Add(new PageSummary(page.FeedId, page.Id, page.Name, page.Description, page.CreatedUtc, page.EmailAddress, page.IsBrowsable) { Followers = x.Followers, Updates = x.Updates });
            }

            return results;
        }

        /// <summary>
        /// Does the same as the parameterless overload, but for the given account instead of the
        /// current caller.
        /// </summary>
        public List<PageSummary> ListPagesWithPermission(Account account)
        {
            var results = new List<PageSummary>();
            var xs = _database.ListPagesWithPermission(account.Id);

            foreach (var x in xs)
            {
                var page = x.PageRow;
                results.Add(new PageSummary(page.FeedId, page.Id, page.Name, page.Description, page.CreatedUtc, page.EmailAddress, page.IsBrowsable) { Followers = x.Followers, Updates = x.Updates });
            }
            return results;
        }

        /// <summary>
        /// Selects one database query per view; the FollowedByMe and OwnedByMe views are keyed by
        /// the current caller. Any other view value throws NotSupportedException before rowsTotal
        /// is overwritten. After the query, each non-browsable page is masked unless the viewer
        /// check passes.
        /// </summary>
        public List<PageSummary> ListPages(out int rowsTotal, int? pagingSize = null, int? currentPage = null, EntityListViewType view = EntityListViewType.All)
        {
            rowsTotal = 0;

            var results = new List<PageSummary>();
            var xs = default(List<PageQueryRow>);
            switch (view)
            {
                case EntityListViewType.All:
                    xs = _database.ListPagesAll(out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.FollowedByMe:
                    xs = _database.ListPagesByFollowedByMe(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.OwnedByMe:
                    xs = _database.ListPagesByOwnedByMe(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.MostActive:
                    xs = _database.ListPagesByMostActive(out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.MostFollowed:
                    xs = _database.ListPagesByMostFollowed(out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.New:
                    xs = _database.ListPagesByNew(out rowsTotal, pagingSize, currentPage);
                    break;

                default:
                    throw new NotSupportedException();
            }

            if (xs != null)
            {
                foreach (var x in xs)
                {
                    var page = x.PageRow;
                    var pageSummary = new PageSummary(page.FeedId, page.Id, page.Name, page.Description, page.CreatedUtc, page.EmailAddress, page.IsBrowsable) { Followers = x.Followers, Updates = x.Updates };

                    // Hide the name and description of private pages the user cannot view
                    if (!pageSummary.IsBrowsable)
                    {
                        // The (Account)null cast is needed to choose the CanAccess overload that
                        // takes an Account. Without it, the null argument would be ambiguous.
                        if (!CanAccess(AccessLevel.Viewer, pageSummary, (Account)null))
                        {
                            pageSummary.Name = "Private";
                            pageSummary.Description = "You do not have access to this page";

                        }
                    }

                    results.Add(pageSummary);
                }
            }

            return results;
        }

        /// <summary>
        /// This switch has no OwnedByMe case and no default. For OwnedByMe or any unlisted view, xs
        /// stays null and the method returns an empty list with rowsTotal 0 instead of throwing.
        /// </summary>
        public List<ListSummary> ListLists(out int rowsTotal, EntityListViewType view = EntityListViewType.All, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;
            var results = new List<ListSummary>();
            var xs = default(List<ListRow>);
            switch (view)
            {
                case EntityListViewType.All:
                    xs = _database.ListListsAll(out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.FollowedByMe:
                    xs = _database.ListListsByFollowedByMe(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.MostActive:
                    xs = _database.ListListsByMostActive(out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.MostFollowed:
                    xs = _database.ListListsByMostFollowed(out rowsTotal, pagingSize, currentPage);
                    break;
                case EntityListViewType.New:
                    xs = _database.ListListsByNew(out rowsTotal, pagingSize, currentPage);
                    break;
            }
            if (xs != null)
            {
                foreach (var x in xs)
                {
                    results.Add(new ListSummary(x.FeedId, x.Id, x.Name, x.Description));
                }
            }

            return results;
        }

        /// <summary>
        /// Passes straight through to the database. The phrase defaults to an empty string, and
        /// accountId may be null.
        /// </summary>
        public int GetTotalBrowsablePageCount(System.Guid? accountId, string phrase = "")
        {
            return _database.GetTotalBrowsablePageCount(accountId, phrase);
        }


        /// <summary>
        /// Returns null when the database has no row. Otherwise it builds a Page from that row.
        /// ignoreDeleted is forwarded unchanged.
        /// </summary>
        public Page GetPage(Guid pageId, bool? ignoreDeleted = null)
        {
            var x = _database.GetPage(pageId, ignoreDeleted: ignoreDeleted);
            if (x == null) return null;

            return Page.CreateFrom(x);
        }

        public Page GetPageByEmailAddress(string emailAddress)
        {
            var x = _database.GetPageByEmailAddress(emailAddress);
            if (x == null) return null;
            return Page.CreateFrom(x);
        }

        /// <summary>
        /// Resolves the feed filter id to store. A FeedSubscription maps to the primary filter of
        /// the feed it points to, a FeedFilterSubscription uses its own filter id, and any other
        /// subtype throws NotSupportedException before anything is written.
        /// </summary>
        public void UpdateSubscription(Subscription subscription)
        {
            var id = default(System.Guid);

            if (subscription is FeedSubscription)
                id = _database.GetPrimaryFeedFilter(((FeedSubscription)subscription).To.FeedId).Id;

            else if (subscription is FeedFilterSubscription)
                id = ((FeedFilterSubscription)subscription).To.FeedFilterId;
            else
                throw new NotSupportedException();

            // The row is written with Guid.Empty in the account position. Only the filter id and
            // the EnableNotifications flag come from the subscription.
            _database.UpdateFeedSubscription(new FeedSubscriptionRow(subscription.Id, id, System.Guid.Empty, subscription.EnableNotifications));
        }

        /// <summary>
        /// Throws ItemNotFoundException when the page does not exist. Otherwise it defers to the
        /// Page overload, which requires Owner access.
        /// </summary>
        public void DeletePage(Guid pageId)
        {
            var page = GetPage(pageId);
            if (page == null)
                throw new ItemNotFoundException();

            DeletePage(page);
        }

        /// <summary>
        /// Needs Owner access. A ForbiddenPulseException leaves the page untouched.
        /// </summary>
        public void DeletePage(Page page)
        {
            if (!CanAccess(AccessLevel.Owner, page))
                throw new ForbiddenPulseException();

            _database.DeletePage(page.Id);
        }
        /// <summary>
        /// Has the same owner rule as the Page overload, but works from a summary, so no full page
        /// load is needed.
        /// </summary>
        public void DeletePage(PageSummary page)
        {
            if (!CanAccess(AccessLevel.Owner, page))
                throw new ForbiddenPulseException();

            _database.DeletePage(page.Id);
        }

        /// <summary>
        /// Does no null check: whatever the database returns for the id, null included, goes
        /// straight to Feed.CreateFrom.
        /// </summary>
        public IFeed GetFeed(Guid feedId, bool? ignoreDeleted = null)
        {
            var x = _database.GetFeed(feedId, ignoreDeleted);

            return Feed.CreateFrom(x);
        }

        /// <summary>
        /// Returns null when no stats row exists for the page.
        /// </summary>
        public PageFollowerStats GetPageFollowerStats(System.Guid pageId)
        {
            var x = _database.GetPageFollowerStats(pageId);

            if (x == null)
                return null;

            return new PageFollowerStats(x.Updates, x.FollowerUsers, x.FollowerLists);
        }

        /// <summary>
        /// Returns null when no stats row exists. Otherwise it copies the update, follower and
        /// following counts into the result.
        /// </summary>
        public ListFollowerStats GetListFollowerStats(System.Guid listId)
        {
            var x = _database.GetListFollowerStats(listId);

            if (x == null)
                return null;

            return new ListFollowerStats(x.Updates, x.FollowerUsers, x.FollowingUsers, x.FollowingSystems, x.FollowingPages, x.FollowingPhrases);
        }

        /// <summary>
        /// Reports true only when the current caller has a subscription to this filter and that
        /// subscription has notifications enabled. A missing subscription gives false.
        /// </summary>
        public bool IsNotificationEnabled(IFeedFilter feedFilter)
        {
            var subscription = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, feedFilter.FeedFilterId);
            return subscription != null && subscription.EnableNotifications;
        }

        /// <summary>
        /// Looks up the subscription using the feed's FeedId as the filter id argument.
        /// </summary>
        public bool IsNotificationEnabled(IFeed feedFilter)
        {
            var subscription = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, feedFilter.FeedId);
            return subscription != null && subscription.EnableNotifications;
        }

        /// <summary>
        /// Checks the current caller's subscription to the page's primary feed filter. The primary
        /// filter lookup runs outside the try, so its failures propagate.
        /// </summary>
        public bool IsNotificationEnabled(Page page)
        {
            var value = false;
            var allFilter = _database.GetPrimaryFeedFilter(page.FeedId);
            var accountId = PulseContext.Current.SecurityContext.Account.Id;
            // A missing subscription makes the property access throw; the empty catch turns that,
            // and any other exception here, into false.
            try
            {
                var subscription = _database.GetFeedFilterSubscription(accountId, allFilter.Id);

                value = subscription.EnableNotifications;
            }
            catch
            {

            }
            return value;
        }

        /// <summary>
        /// Has the same logic as the Page overload, keyed by the summary's FeedId.
        /// </summary>
        public bool IsNotificationEnabled(PageSummary page)
        {
            var value = false;
            var allFilter = _database.GetPrimaryFeedFilter(page.FeedId);
            var accountId = PulseContext.Current.SecurityContext.Account.Id;
            try
            {
                var subscription = _database.GetFeedFilterSubscription(accountId, allFilter.Id);

                value = subscription.EnableNotifications;
            }
            catch
            {

            }
            return value;
        }

        /// <summary>
        /// Without feedId, checks the caller's subscription to the account's primary filter. With
        /// feedId, that value is used directly as the filter id. The primary filter is loaded in
        /// both cases, and outside the try, so its failures still propagate.
        /// </summary>
        public bool IsNotificationEnabled(Account account, System.Guid? feedId = null)
        {
            var value = false;
            var allFilter = _database.GetPrimaryFeedFilter(account.FeedId);
            var accountId = PulseContext.Current.SecurityContext.Account.Id;
            // Any exception inside this block, including a missing subscription, is swallowed and
            // the result stays false.
            try
            {
                if (feedId == null)
                {
                    var subscription = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, allFilter.Id);
                    value = subscription.EnableNotifications;
                }
                else
                {
                    var subscription = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, feedId.Value);
                    value = subscription.EnableNotifications;
                }

            }
            catch
            {

            }
            return value;
        }

        /// <summary>
        /// Both list overloads share isListNotificationEnabled, so detail and summary objects give
        /// the same answer for the same id.
        /// </summary>
        public bool IsNotificationEnabled(ListDetail list)
        {
            return isListNotificationEnabled(list.Id);
        }

        public bool IsNotificationEnabled(ListSummary list)
        {
            return isListNotificationEnabled(list.Id);
        }

        /// <summary>
        /// Resolves the list's stream and then its feed filter with AccessLevel.None, so no access
        /// level is demanded. It then reuses the IFeedFilter overload.
        /// </summary>
        private bool isListNotificationEnabled(System.Guid listId)
        {
            var feedFilter = GetFeedFilterByStream(GetStream(listId), AccessLevel.None);
            return IsNotificationEnabled(feedFilter);
        }


        /// <summary>
        /// Dispatches on the feed's entity type. User and system feeds must map to an account, and
        /// tag feeds must map to a list; either lookup throws ItemNotFoundException when empty.
        /// Other feeds try a page and fall back to returning the feed itself.
        /// </summary>
        public IHasFeed GetStreamByFeed(IFeed feed)
        {
            if (feed.EntityTypeId == DatabaseConstants.EntityTypes.User || feed.EntityTypeId == DatabaseConstants.EntityTypes.System)
            {
                var x = _database.GetAccountByFeedId(feed.FeedId);

                if (x != null)
                    return Account.CreateFrom(x);

                throw new ItemNotFoundException();
            }
            else if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Tag)
            {
                var y = _database.GetListByFeedId(feed.FeedId);

                if (y != null)
                    return ListSummary.CreateFrom(y);

                throw new ItemNotFoundException();
            }

            var z = _database.GetPageByFeedId(feed.FeedId);

            if (z != null)
                return PageSummary.CreateFrom(z);

            return feed;
        }

        /// <summary>
        /// Probes account, then page, then list, and returns the first match, so the order decides
        /// which wrapper comes back. When none match, it builds a plain Feed from the feed row.
        /// </summary>
        public IHasFeed GetStreamByFeed(Guid feedId)
        {
            var x = _database.GetAccountByFeedId(feedId);

            if (x != null)
                return Account.CreateFrom(x);

            var p = _database.GetPageByFeedId(feedId);

            if (p != null)
                return PageSummary.CreateFrom(p);

            var y = _database.GetListByFeedId(feedId);

            if (y != null)
                return ListSummary.CreateFrom(y);

            return Feed.CreateFrom(_database.GetFeed(feedId));
        }

        /// <summary>
        /// Returns the current caller's feed subscriptions as feed filters, in database order.
        /// </summary>
        public List<IFeedFilter> ListMySubscriptions()
        {
            var subscriptions = new List<IFeedFilter>();
            var rows = _database.ListFeedSubscriptionsByAccount(PulseContext.Current.SecurityContext.Account.Id);

            foreach (var row in rows)
                subscriptions.Add(FeedFilter.CreateFrom(row));

            return subscriptions;
        }

        /// <summary>
        /// Combines two queries for the given account: feed subscriptions come first, followed by
        /// system subscriptions. Both are mapped through FeedFilter.CreateFrom.
        /// </summary>
        public List<IFeedFilter> ListAccountSubscriptions(Guid accountId)
        {
            var subscriptions = new List<IFeedFilter>();
            
            var rows = _database.ListFeedSubscriptionsByAccount(accountId);

            foreach (var row in rows)
                subscriptions.Add(FeedFilter.CreateFrom(row));

            var systemRows = _database.ListSystemSubscriptionsByAccount(accountId);

            foreach (var systemRow in systemRows)
                subscriptions.Add(FeedFilter.CreateFrom(systemRow));

            return subscriptions;
        }

        /// <summary>
        /// Loads each subscriber's account and drops rows whose account lookup returns null. The
        /// result can therefore be shorter than the subscription rows.
        /// </summary>
        public List<Account> ListActivitySubcriptions(Guid activityId)
        {
            var accounts = new List<Account>();

            var rows = _database.ListActivitySubscriptions(activityId);

            foreach (var row in rows)
            {
                var account = _accountStore.GetAccount(row.AccountId, true);

                if (account != null)
                    accounts.Add(account);
            }

            return accounts;
        }

        /// <summary>
        /// Passes straight through to the database with no access check.
        /// </summary>
        public void ForceSuggestion(Guid feedViewId)
        {
            _database.ForceSuggestedFeed(feedViewId);
        }

        public void MarkSuggestedFeedAsRead(Guid suggestedFeedId, Guid accountId)
        {
            _database.MarkSuggestedFeedAsRead(suggestedFeedId, accountId);
        }

        /// <summary>
        /// Lists the current caller's subscriptions as they relate to the given account.
        /// </summary>
        public List<IFeedFilter> ListMySubscriptionsForAccount(Guid accountId)
        {
            var subscriptions = new List<IFeedFilter>();
            var rows = _database.ListFeedSubscriptionsByAccountForAccount(PulseContext.Current.SecurityContext.Account.Id, accountId);

            foreach (var row in rows)
                subscriptions.Add(FeedFilter.CreateFrom(row));

            return subscriptions;
        }

        /// <summary>
        /// The primary filter overloads for accounts, pages, summaries and feeds differ only in
        /// where they read FeedId from.
        /// </summary>
        public IFeedFilter GetPrimaryAccountFeedFilter(Account account)
        {
            return FeedFilter.CreateFrom(_database.GetPrimaryFeedFilter(account.FeedId));
        }

        public IFeedFilter GetPrimaryPageFeedFilter(Page page)
        {
            return FeedFilter.CreateFrom(_database.GetPrimaryFeedFilter(page.FeedId));
        }

        public IFeedFilter GetPrimaryPageFeedFilter(PageSummary page)
        {
            return FeedFilter.CreateFrom(_database.GetPrimaryFeedFilter(page.FeedId));
        }

        public IFeedFilter GetPrimaryFeedFilter(IFeed feed)
        {
            return FeedFilter.CreateFrom(_database.GetPrimaryFeedFilter(feed.FeedId));
        }

        /// <summary>
        /// A missing filter returns null before any access check. An existing one below
        /// minimumAccessLevel throws ForbiddenPulseException. The default None level demands no
        /// access.
        /// </summary>
        public IFeedFilter GetFeedFilter(Guid feedId, AccessLevel minimumAccessLevel = AccessLevel.None)
        {
            var feed = _database.GetFeedFilter(feedId);

            if (feed == null)
                return null;

            if (!CanAccess(minimumAccessLevel, feed))
                throw new ForbiddenPulseException();

            return FeedFilter.CreateFrom(feed);
        }

        /// <summary>
        /// Builds the source from its stored row, this store and the current settings. The id is a
        /// feed filter id.
        /// </summary>
        public FeedSource GetFeedSource(Guid feedId)
        {
            var x = _database.GetFeedFilterSourceByFeedFilterId(feedId);

            return FeedSource.CreateFrom(x, this, _settingsStore.GetSettings());
        }

        /// <summary>
        /// Returns the stored state string, or null when no source row has this id.
        /// </summary>
        public string GetFeedSourceState(Guid feedSourceId)
        {
            var x = _database.GetFeedFilterSource(feedSourceId);

            if (x == null)
                return null;

            return x.SourceState;
        }

        public string GetFeedSourceState(FeedSource source)
        {
            return GetFeedSourceState(source.Id);
        }

        /// <summary>
        /// Persists or removes the source configuration for a feed filter. All writes run inside
        /// Retry.SnapshotTransaction.
        /// </summary>
        public void SetFeedSource(Guid feedId, FeedSource source, Settings settings)
        {
            Retry.SnapshotTransaction(delegate()
            {
                if (source != null)
                {
                    // Serializes the source with the supplied settings. The same JSON is used by
                    // both the update and the create path.
                    var config = source.Save(settings).ToJson();

                    try
                    {
                        // Tries to update the existing row first. The type string comes from the
                        // concrete source class, checked in this order, and an unknown class
                        // throws before any write.
                        if (source is SyndicationFeedSource)
                            _database.UpdateFeedFilterSourceConfiguration(feedId, "syndication", config);
                        else if (source is CrmFeedSource)
                            _database.UpdateFeedFilterSourceConfiguration(feedId, "crm", config);
                        else if (source is Pop3FeedSource)
                            _database.UpdateFeedFilterSourceConfiguration(feedId, "pop3", config);
                        else if (source is EwsFeedSource)
                            _database.UpdateFeedFilterSourceConfiguration(feedId, "ews", config);
                        else
                            throw new Exception("Feed type is not valid");
                    }
                    catch (ItemNotFoundException)
                    {
                        // No existing configuration row: creates one with a fresh id, the same
                        // type string and JSON, and a null state.
                        if (source is SyndicationFeedSource)
                            _database.CreateFeedFilterSource(new FeedFilterSourceRow(Guid.NewGuid(), feedId, "syndication", config, null));
                        else if (source is CrmFeedSource)
                            _database.CreateFeedFilterSource(new FeedFilterSourceRow(Guid.NewGuid(), feedId, "crm", config, null));
                        else if (source is Pop3FeedSource)
                            _database.CreateFeedFilterSource(new FeedFilterSourceRow(Guid.NewGuid(), feedId, "pop3", config, null));
                        else if (source is EwsFeedSource)
                            _database.CreateFeedFilterSource(new FeedFilterSourceRow(Guid.NewGuid(), feedId, "ews", config, null));
                        else
                            throw new Exception("Feed type is not valid");
                    }

                    // Runs after the configuration is saved, so scheduler period changes happen
                    // only when the write succeeded. Only tasks whose FeedFilterId extension
                    // matches feedId are updated.
                    if (source is PollingFeedSource)
                    {
                        // Only the system feed polling tasks are searched; a polling task
                        // registered elsewhere would keep its old period.
                        var tasks = _scheduler.GetTasks((int)PulseTaskType.SystemFeedPoll);

                        foreach (var p in tasks.Where(x => x.ExtensionIds.ContainsKey("FeedFilterId") && x.ExtensionIds["FeedFilterId"] == feedId))
                            _scheduler.UpdateTaskPeriod(p.Id, ((PollingFeedSource)source).PollPeriod);
                    }
                }
                else
                {
                    // A null source deletes the configuration. A row that is already gone is
                    // ignored, so clearing twice does not throw.
                    try
                    {
                        _database.DeleteFeedFilterSource(feedId);
                    }
                    catch (ItemNotFoundException) { }
                }
            });
        }

        /// <summary>
        /// Finds the system feed polling task for the filter and unschedules it. SingleOrDefault
        /// throws when more than one task matches, and does nothing when none do.
        /// </summary>
        void unscheduleSystemFeedTasks(Guid feedFilterId)
        {
            var tasks = _scheduler.GetTasks((int)PulseTaskType.SystemFeedPoll);

            var task = tasks.Where(x => x.ExtensionIds.ContainsKey("FeedFilterId") && x.ExtensionIds["FeedFilterId"] == feedFilterId).SingleOrDefault();

            if (task != null)
                _scheduler.Unschedule(task);
        }

        /// <summary>
        /// Both state setters write only the state column and leave the configuration JSON
        /// untouched.
        /// </summary>
        public void SetFeedSourceState(FeedSource feedSource, string state)
        {
            _database.UpdateFeedFilterSourceConfigurationState(feedSource.Id, state);
        }

        public void SetFeedSourceState(Guid feedSourceId, string state)
        {
            _database.UpdateFeedFilterSourceConfigurationState(feedSourceId, state);
        }

        public FeedSource GetFeedSource(IFeedFilter feed)
        {
            return GetFeedSource(feed.FeedFilterId);
        }


        /// <summary>
        /// A user account needs public content to be viewable before it can be followed, and the
        /// InvalidOperationException is thrown before any write. The primary filter is read before
        /// the transaction, and a given feedId replaces it as the subscription target.
        /// </summary>
        public Subscription SubscribeToAccount(Account account, Guid? feedId = null)
        {
            if (account is UserAccount && !_accountStore.CanViewPublicContent(account))
            {
                throw new InvalidOperationException("You can't follow customer feed.");
            }

            var primaryFeed = _database.GetPrimaryFeedFilter(account.FeedId);
            Subscription subscription = null;

            Retry.SnapshotTransaction(
                delegate()
                {

                    if (feedId == null)
                        subscription = SubscribeToFeedFilter(primaryFeed.Id);
                    else
                        subscription = SubscribeToFeedFilter(feedId.Value);

                    // Only user accounts receive a subscribe notification; system accounts do not.
                    if (account is UserAccount)
                        _notificationStore.SendAccountNotification(NotificationType.SubscribeNotification, account, PulseContext.Current.SecurityContext.Account);

                    // The activity row carries a feed filter id only for system accounts, using
                    // feedId when given and otherwise the primary filter. It is delivered to the
                    // caller's own feed.
                    _database.CreateAccountRelatedActivity(new AccountRelatedActivityRow(Guid.NewGuid(), account.Id, account is SystemAccount ? (Guid?)(feedId ?? primaryFeed.Id) : null, (int)ActivityType.Added, PulseContext.Current.SecurityContext.Account.Id, null), new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                }
            );

            // These run after the transaction returns, so suggestions and the affinity cache are
            // refreshed only when the subscription did not throw.
            _accountStore.InvalidateAccountSuggestions(PulseContext.Current.SecurityContext.Account.Id);
            _database.UpdateAccountAffinityCache(account.Id);

            return subscription;
        }


        /// <summary>
        /// Subscribes the current caller to the page's primary filter. In the same transaction it
        /// records a public activity, delivers existing activities and joins the page's group chat.
        /// </summary>
        public Subscription SubscribeToPage(Page page)
        {
            var primaryFeed = _database.GetPrimaryFeedFilter(page.FeedId);
            Subscription subscription = null;

            Retry.SnapshotTransaction(
                delegate()
                {

                    subscription = SubscribeToFeedFilter(primaryFeed.Id);

                    // Only browsable pages produce an Added activity, so following a private page
                    // is not announced on the caller's feed.
                    if (page.IsBrowsable)
                        _database.CreatePageRelatedActivity(new PageRelatedActivityRow(Guid.NewGuid(), page.Id, (int)ActivityType.Added, PulseContext.Current.SecurityContext.Account.Id, null), new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });

                    // Deliver all the activities to this subscription
                    _database.DeliverFeedSubscription(subscription.Id);

                    //add to group chat
                    var chat = _database.GetConversationByPageId(PulseContext.Current.SecurityContext.Account.Id, page.Id);
                    // Adds the caller only when the page has a chat and the caller is not already
                    // a user member. Repeated follows therefore do not duplicate membership.
                    if ((chat != null) && !chat.Members.OfType<UserRow>().Any(x => x.AccountId == PulseContext.Current.SecurityContext.Account.Id))
                        _database.CreateConversationMember(chat.Id, PulseContext.Current.SecurityContext.Account.Id);
                });

            return subscription;
        }

        /// <summary>
        /// Subscribes the current caller to a feed filter. It needs Viewer access, and a missing
        /// filter throws ItemNotFoundException. Everything the commit needs is computed first, and
        /// then the subscription, delivery, stats and activities are written together.
        /// </summary>
        public Subscription SubscribeToFeedFilter(Guid feedFilterId)
        {
            var accountId = PulseContext.Current.SecurityContext.Account.Id;
            var feed = _database.GetFeedFilter(feedFilterId);

            if (feed == null)
                throw new ItemNotFoundException();

            if (!CanAccess(AccessLevel.Viewer, feed))
                throw new ForbiddenPulseException("You do not have permission to view this feed.");

            // The new subscription starts with notifications disabled.
            var subscription = new FeedSubscriptionRow(Guid.NewGuid(), feedFilterId, accountId, false);
            Guid? feedAccountId = null;
            bool firstFollow = false;
            var feedAccount = _database.GetAccountByFeedId(feed.FeedId);
            if (feedAccount != null)
            {
                // A system owner only supplies its account id. A user owner also triggers a
                // follower lookup.
                if (feedAccount is SystemRow)
                {
                    feedAccountId = ((SystemRow)feedAccount).AccountId;
                }
                else if (feedAccount is UserRow)
                {
                    feedAccountId = ((UserRow)feedAccount).AccountId;
                    var followers = ListUserFollowersForAccount(feedAccountId.Value);
                    // firstFollow is set only when the follower list exists and is empty. For
                    // example, if user B has no followers and A follows, A becomes B's first
                    // follower and a FollowedForFirstTime activity is added for B.
                    if (followers != null && !followers.Any()) firstFollow = true;
                }

            }

            // The follower's first follow: it follows no main feed yet besides its own.
            var firstFollowing = !_database.ListFeedSubscriptionsByAccount(accountId).Any(x => x.FeedType == (int)FeedType.Wall && x.FeedId != PulseContext.Current.FeedContext.MyFeed.FeedId);

            // Set when the followed feed belongs to a list, so the commit also records a list
            // Subscribed activity.
            Guid? feedListId = null;
            var feedList = _database.GetListByFeedId(feed.FeedId);
            if (feedList != null)
            {
                feedListId = feedList.Id;
            }
            Action commit = delegate()
            {
                _database.CreateFeedSubscription(subscription);
                _database.DeliverFeedSubscription(subscription.Id);
                // The caller's stats row adds 1 to one counter on every follow, and 1 to another
                // only when firstFollowing is true. So A's first wall follow adds to both.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId, new AccountStatsRow(null, accountId, 0, 0, 0, 0, firstFollowing ? 1 : 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0));
                if (feedAccountId != null)
                {
                    // When the feed belongs to an account, that account's stats are incremented
                    // under the followed filter id.
                    _accountStore.IncrementStats(feedFilterId, new AccountStatsRow(null, feedAccountId.Value, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0));
                }
                _database.CreateAccountRelatedActivity(new AccountRelatedActivityRow(Guid.NewGuid(), accountId, feedAccountId, (int)ActivityType.Subscribed, accountId, null), new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                if (feedAccountId != null && firstFollow == true)
                {
                    _database.CreateAccountRelatedActivity(new AccountRelatedActivityRow(Guid.NewGuid(), feedAccountId.Value, feedFilterId, (int)ActivityType.FollowedForFirstTime, accountId, null), new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                   
                }
                if (feedListId != null)
                {
                    _database.CreateListRelatedActivity(new ListRelatedActivityRow(Guid.NewGuid(), feedListId.Value, (int)ActivityType.Subscribed, accountId, null), new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                }
            };
            //Quick optimization so that we don't call dtc when not in a transaction scope.
            if (System.Transactions.Transaction.Current != null && System.Transactions.Transaction.Current.IsolationLevel == System.Transactions.IsolationLevel.Snapshot)
            {
                commit();
            }
            else
            {
                Retry.SnapshotTransaction(commit);
            }

            // Reloads the filter with the default None access level, so this final read adds no
            // second permission check.
            return new FeedFilterSubscription(subscription.Id, GetFeedFilter(feedFilterId), false);
        }

        /// <summary>
        /// Delegates to the id-based overload.
        /// </summary>
        public void Unsubscribe(Subscription subscription)
        {
            Unsubscribe(subscription.Id);
        }
    }
}
