/*
 * Manages user-defined lists: creating them, syncing their membership, deleting them, reading
 * them, and arranging them into parent/child hierarchies. It also resolves a stream id to an
 * account, page or list, and answers permission questions. List writes run inside
 * Retry.SnapshotTransaction callbacks, so a list row and its membership rows are written in the
 * same unit. Each added feed filter or activity needs Viewer access, while changing or deleting a
 * whole list needs Owner access on the list's feed. Hierarchy code walks parent links through
 * GetListParent until it returns null, and rejects links that would make a list its own ancestor.
 * Apart from the self shortcut for accounts, every CanAccess overload ends in canAccessFeedFilter
 * or canAccessFeed, differing only in how the row is fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pulse.Resources;
using Nordetra.Data;
using Pulse.Data;
using Pulse.Text;

namespace Pulse
{
    public partial class FeedStore
    {
        #region Lists
        /// <summary>
        /// feedIds, searches and activities are each enumerated with foreach, so all three must be
        /// non-null; pass empty lists when there are none. Each feed filter and activity added must
        /// be viewable by the current account, and the first failure throws out of the transaction
        /// callback.
        /// </summary>
        public ListSummary CreateList(string name, string description, List<Guid> feedIds, List<string> searches, List<Activity> activities)
        {

            // Runs before the transaction, so a null, empty or whitespace-only name fails without
            // touching the database.
            if (string.IsNullOrWhiteSpace(name))
                throw new ValidationPulseException(Strings.NameIsRequired);

            // Declared outside the lambda so the summary can be built after the transaction
            // returns; if the callback is retried, each run assigns a fresh row with a new Guid,
            // and the last run's row is the one returned.
            ListRow list = null;
        
            Retry.SnapshotTransaction(() =>
            {
                // Initialize the new list
                list = new ListRow(Guid.Empty, Guid.NewGuid(), name, description);

                // Create the feeds for this list
                FeedRow pf = createDefaultListFeeds(list);
                // The row was created with Guid.Empty as its feed id; the id of the feed made by
                // createDefaultListFeeds must be set here, before _database.CreateList stores the
                // row.
                list.FeedId = pf.Id;

                try
                {
                    _database.CreateList(list);
                }
                catch (DuplicateKeyException ex)
                {
                    // A key collision on insert surfaces to callers as
                    // DuplicateActionPulseException, with the database exception kept as the inner
                    // exception.
                    throw new DuplicateActionPulseException(PublicResourceStrings.GetString("TagAlreadyExists"), ex);
                }

                // Add the new list feeds to this list
                foreach (Guid feedId in feedIds)
                {
                    var feed = _database.GetFeedFilter(feedId);
                    // Callers cannot put a feed filter into a list unless they can at least view
                    // it.
                    if (!CanAccess(AccessLevel.Viewer, feed))
                        throw new AccessDeniedPulseException();
 
                    var member = new ListFeedFilterMemberRow(Guid.NewGuid(), list.Id, feedId);
                    _database.AddListFeedFilterMember(member);
                }

                // Add activities to this list
                foreach (Activity activity in activities)
                {
                    // An activity's permission is judged by its destination feed filter, not by
                    // the activity itself.
                    var feed = _database.GetFeedFilter(activity.To.FeedFilterId);
                    if (!CanAccess(AccessLevel.Viewer, feed))
                        throw new AccessDeniedPulseException();

                    var member = new ListActivityMemberRow(Guid.NewGuid(), list.Id, activity.Id);
                    _database.AddListActivityMember(member);
                }

                // Phrases are subscribed one call each, after all feed filter and activity members
                // have been added.
                foreach (string search in searches)
                    ListSubscribeToPhrase(list.Id, search);
            });

            return new ListSummary(list.FeedId, list.Id, list.Name, list.Description);
        }

        /// <summary>
        /// Makes the stored membership match the model. Missing feed filters, activities and search
        /// phrases are added, and stored members absent from the model are deleted. Owner access is
        /// required, and cached activities of the list's primary feed filter are invalidated after
        /// the transaction commits.
        /// </summary>
        public void UpdateList(ListDetail list)
        {
            if (!CanAccess(AccessLevel.Owner, list))
                throw new ForbiddenPulseException();

            if (string.IsNullOrWhiteSpace(list.Name))
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));

            Retry.SnapshotTransaction(() =>
            {
                // The row is keyed by the model's FeedId and Id, so the ListDetail must carry the
                // ids of an existing list.
                ListRow row = new ListRow(list.FeedId, list.Id, list.Name, list.Description);
                _database.UpdateList(row);

                // Keeps the list's default feeds named after the list.
                updateDefaultListFeedNames(row);

                // A single mixed list of ListFeedFilterMemberRow, ListActivityMemberRow and
                // SearchFeedFilterRow objects, told apart by type tests below. It is read before
                // any additions, so members added in this call are never seen by the deletion
                // loop.
                List<object> originalMembers = _database.GetListMembers(row);

                // Compare saved feeds with updated model
                foreach (IFeedFilter feed in list.Feeds)
                {
                    // Adds only when no stored feed-filter member has this FeedFilterId; members
                    // already stored are not rechecked for access.
                    if (originalMembers.Where(x =>
                                     x is ListFeedFilterMemberRow &&
                        ((ListFeedFilterMemberRow)x).FeedFilterId == feed.FeedFilterId).Count() == 0)
                    {
                        var feedfilter = _database.GetFeedFilter(feed.FeedFilterId);
                        if (!CanAccess(AccessLevel.Viewer, feedfilter))
                            throw new AccessDeniedPulseException();

                        ListFeedFilterMemberRow member = new ListFeedFilterMemberRow(Guid.NewGuid(), row.Id, feed.FeedFilterId);
                        _database.AddListFeedFilterMember(member);
                    }
                }

                // Compare saved activities with updated model
                foreach (Guid activityId in list.Activities)
                {
                    // Same rule as for feed filters: only activity ids with no stored
                    // ListActivityMemberRow are added and checked.
                    if (originalMembers.Where(x =>
                                x is ListActivityMemberRow &&
                       ((ListActivityMemberRow)x).ActivityId == activityId).Count() == 0)
                    {
                        // The activity is looked up for the current account, and the IDeliveryRow
                        // key with the matching id supplies its destination feed filter for the
                        // Viewer check.
                        var query = _database.ListSingleMessageActivities(activityId, PulseContext.Current.SecurityContext.Account.Id);
                        IDeliveryRow activity = query.ActivityIndexes.Keys.OfType<IDeliveryRow>().FirstOrDefault(x => x.Id == activityId);

                        var feedfilter = _database.GetFeedFilter(activity.DestinationFeedFilterId);
                        if (!CanAccess(AccessLevel.Viewer, feedfilter))
                            throw new AccessDeniedPulseException();

                        var member = new ListActivityMemberRow(Guid.NewGuid(), row.Id, activityId);
                        _database.AddListActivityMember(member);
                    }
                }

                foreach (string searchPhrase in list.Searches)
                {
                    // Subscribe if not already subscribed
                    WordParser parser = new WordParser();
                    // The phrase is normalized by parsing it into words and rejoining them with
                    // single spaces before comparing. For example, if Parse returns ["budget",
                    // "review"], the text "budget review" matches a stored "Budget Review" because
                    // the compare ignores case.
                    string[] words = parser.Parse(searchPhrase);
                    if (originalMembers.Where(x =>
                             x is SearchFeedFilterRow &&
                             string.Compare(string.Join(" ", words),
                                            ((SearchFeedFilterRow)x).Phrase, true) == 0).Count() == 0)
                        ListSubscribeToWords(row.Id, words);
                }

                // Delete events that have been removed from the list model
                foreach (object existingMember in originalMembers)
                {
                    // Each stored member survives only if the model still contains it; each kind
                    // is matched on the same key used when adding.
                    if (existingMember is ListFeedFilterMemberRow)
                    {
                        var destFeedFilters = list.Feeds.OfType<IFeedFilter>();
                        if (destFeedFilters.Where(x =>
                            x.FeedFilterId == ((ListFeedFilterMemberRow)existingMember).FeedFilterId).Count() == 0)
                            _database.DeleteListFeedFilterMember((ListFeedFilterMemberRow)existingMember);
                    }
                    // Removed when its ActivityId no longer appears in list.Activities.
                    if (existingMember is ListActivityMemberRow)
                        if (list.Activities.Where(x =>
                             x == ((ListActivityMemberRow)existingMember).ActivityId).Count() == 0)
                            _database.DeleteListActivityMember((ListActivityMemberRow)existingMember);

                    WordParser parser = new WordParser();
                    // Uses the same parse, join and case-insensitive compare as the add step, so a
                    // phrase differing only in case or in how Parse splits it is kept rather than
                    // deleted and re-added.
                    if (existingMember is SearchFeedFilterRow)
                        if (list.Searches.Where(x =>
                             string.Compare(string.Join(" ", parser.Parse(x)),
                                            ((SearchFeedFilterRow)existingMember).Phrase, true) == 0).Count() == 0)
                            _database.DeleteListFeedFilterMember(list.Id, (SearchFeedFilterRow)existingMember);
                }
            });

            // The flush caching requests can't be part of the atomic transaction,
            // otherwise the flush task may not see the lists as updated.
            // Now that is done, invalidate the cached activities
            for (int view = 0; view <= 2; view++)
                foreach (Guid activityId in Backend.Current.Activities.GetFeedFilterActivityIds(
                    GetPrimaryFeedFilter(GetFeed(list.FeedId)).FeedFilterId, view, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None, "", ActivityOrder.None))
                    Backend.Current.Activities.Cache.InvalidateActivity(activityId, false);
        }

        /// <summary>
        /// Requires Owner access on the list's feed. The list's primary feed filter is queried once
        /// per view value 0, 1 and 2, which makes three GetFeedFilterActivityIds calls, and every
        /// returned activity id is evicted from the cache before the row is deleted.
        /// </summary>
        public void DeleteList(ListDetail list)
        {
            if (!CanAccess(AccessLevel.Owner, list))
                throw new ForbiddenPulseException();

            // Invalidation comes first, so the list's feed and primary feed filter are looked up
            // while the list row still exists.
            Retry.SnapshotTransaction(() =>
            {
                // Invalidate the cached activities of this list
                for (int view = 0; view <= 2; view++)
                    foreach (Guid activityId in Backend.Current.Activities.GetFeedFilterActivityIds(
                        GetPrimaryFeedFilter(GetFeed(list.FeedId)).FeedFilterId, view, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None, "", ActivityOrder.None))
                        Backend.Current.Activities.Cache.InvalidateActivity(activityId, false);

                // The delete row is rebuilt from the model's FeedId, Id, Name and Description.
                _database.DeleteList(new ListRow(list.FeedId, list.Id, list.Name, list.Description));
            });
        }

        /// <summary>
        /// Same steps as the ListDetail overload, for callers holding only a summary.
        /// </summary>
        public void DeleteList(ListSummary list)
        {
            if (!CanAccess(AccessLevel.Owner, list))
                throw new ForbiddenPulseException();

            Retry.SnapshotTransaction(() =>
            {
                // Invalidate the cached activities of this list
                for (int view = 0; view <= 2; view++)
                    foreach (Guid activityId in Backend.Current.Activities.GetFeedFilterActivityIds(
                        GetPrimaryFeedFilter(GetFeed(list.FeedId)).FeedFilterId, view, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None, "", ActivityOrder.None))
                        Backend.Current.Activities.Cache.InvalidateActivity(activityId, false);

                _database.DeleteList(new ListRow(list.FeedId, list.Id, list.Name, list.Description));
            });
        }

        public IEnumerable<ListSummary> GetListSummaries()
        {
            int total = 0;
            // The total count is required by the out parameter and then discarded. ListLists runs
            // immediately, but Select is deferred, so the summaries are created only as the caller
            // enumerates.
            return _database.ListLists(PulseContext.Current.SecurityContext.Account.Id, out total).Select(x => new ListSummary(x.FeedId, x.Id, x.Name, x.Description));
        }

        public ListSummary GetListSummary(Guid listId)
        {
            return ListSummary.CreateFrom(_database.GetList(listId));
        }

        /// <summary>
        /// Returns null for an unknown id; otherwise builds the detail from the row plus its stored
        /// members.
        /// </summary>
        public ListDetail GetList(Guid listId)
        {
            ListRow list = _database.GetList(listId);
            if (list != null)
            {
                List<object> members = _database.GetListMembers(list);
                return ListDetail.CreateFrom(list, members);
            }

            return null;
        }

        public ListSummary GetListSummaryByName(string name)
        {
            ListRow list = _database.GetListByName(name);
            if (list != null)
                return ListSummary.CreateFrom(list);

            return null;
        }

        public List<ListSummary> GetListListsByActivityId(Guid activityId)
        {
            List<ListSummary> lists = new List<ListSummary>();
            // Each list row linked to the activity becomes one summary, in the order the database
            // returns them.
            foreach (ListRow list in _database.ListListsByActivityId(activityId)) {
                lists.Add(new ListSummary(list.FeedId, list.Id, list.Name, list.Description));
            }
            return lists;
        }

        /// <summary>
        /// Same as GetList, but looks the list up by name.
        /// </summary>
        public ListDetail GetListByName(string name)
        {
            ListRow list = _database.GetListByName(name);
            if (list != null)
            {
                List<object> members = _database.GetListMembers(list);
                return ListDetail.CreateFrom(list, members);
            }

            return null;
        }

        /// <summary>
        /// Returns null when the account has no such list.
        /// </summary>
        public ListSummary GetListSummaryExpertiseByAccount(Guid accountId)
        {
            ListRow list = _database.GetListExpertiseByAccount(accountId);
            if (list != null)
                return ListSummary.CreateFrom(list);

            return null;
        }

        /// <summary>
        /// Builds one tree per distinct root among the lists the account follows. The first
        /// followed list under a given root is added to the result. Each later list under that root
        /// is appended as a child of the first entry's tree root. For example, if A and B both
        /// descend from R, the result holds A's node, and B's node is added to R's children in A's
        /// tree.
        /// </summary>
        public IEnumerable<TreeNode<ListSummary>> GetTreeNodes(Account account)
        {
            var tn = new List<TreeNode<ListSummary>>();
            var forest = new List<Guid>();
            foreach (var item in this.ListListFollowersForAccount(account.Id))
            {
                var tnListSummary = this.GetTreeNode(item, false);
                // forest records the root ids already present in the result; the search is linear.
                if (!forest.Any(x => x.Equals(tnListSummary.Tree.Root.Value.Id)))
                {
                    tn.Add(this.GetTreeNode(item, false));
                    forest.Add(tnListSummary.Tree.Root.Value.Id);
                }
                else
                    tn.Find(x => x.Tree.Root.Value.Id.Equals(tnListSummary.Tree.Root.Value.Id)).Tree.Root.Children.Add(tnListSummary);
            }

            return tn;
        }

        /// <summary>
        /// Same grouping as the Account overload, over the lists that follow the page id.
        /// </summary>
        public IEnumerable<TreeNode<ListSummary>> GetTreeNodes(Page page)
        {
            var tn = new List<TreeNode<ListSummary>>();
            var forest = new List<Guid>();
            foreach (var item in this.ListListFollowersForPage(page.Id))
            {
                var tnListSummary = this.GetTreeNode(item, false);
                if (!forest.Any(x => x.Equals(tnListSummary.Tree.Root.Value.Id)))
                {
                    tn.Add(this.GetTreeNode(item, false));
                    forest.Add(tnListSummary.Tree.Root.Value.Id);
                }
                else
                    tn.Find(x => x.Tree.Root.Value.Id.Equals(tnListSummary.Tree.Root.Value.Id)).Tree.Root.Children.Add(tnListSummary);
            }

            return tn;
        }

        /// <summary>
        /// Same grouping again, keyed by a PageSummary's id.
        /// </summary>
        public IEnumerable<TreeNode<ListSummary>> GetTreeNodes(PageSummary page)
        {
            var tn = new List<TreeNode<ListSummary>>();
            var forest = new List<Guid>();
            foreach (var item in this.ListListFollowersForPage(page.Id))
            {
                var tnListSummary = this.GetTreeNode(item, false);
                if (!forest.Any(x => x.Equals(tnListSummary.Tree.Root.Value.Id)))
                {
                    tn.Add(this.GetTreeNode(item, false));
                    forest.Add(tnListSummary.Tree.Root.Value.Id);
                }
                else
                    tn.Find(x => x.Tree.Root.Value.Id.Equals(tnListSummary.Tree.Root.Value.Id)).Tree.Root.Children.Add(tnListSummary);
            }

            return tn;
        }

        /// <summary>
        /// Re-reads the list by id, so the tree holds the stored name and description rather than
        /// the model's values.
        /// </summary>
        public TreeNode<ListSummary> GetTreeNode(ListDetail list, bool includeChildren = true)
        {
            ListSummary cur = GetListSummary(list.Id);
            return GetTreeNode(cur, includeChildren);
        }

        /// <summary>
        /// Returns the node for the list itself, not the root; the root is reachable through the
        /// node's Tree.Root. Children go only one level deep. Each ancestor node holds just the
        /// single child on the path, not that ancestor's other children.
        /// </summary>
        public TreeNode<ListSummary> GetTreeNode(ListSummary list, bool includeChildren = true)
        {
            ListSummary parent = GetListParent(list);

            // Build a Tree from the list (including children), up to the root (parent hierarchies)
            Tree<ListSummary> tn = new Tree<ListSummary>();

            TreeNode<ListSummary> cn = tn.CreateNode(list);
            var top = cn;
            if (includeChildren)
            {
                // Add list children
                foreach (ListSummary child in ListListChildren(list))
                    cn.Children.Add(tn.CreateNode(child));
            }

            // Go up the list of parents and create a tree
            while (parent != null)
            {
                // For C under B under A, the first pass makes B with child C and the second makes
                // A with child B. A has no parent, so A becomes the root and C's node is returned.
                TreeNode<ListSummary> pn = tn.CreateNode(parent);
                pn.Children.Add(cn);

                list = parent;
                cn = pn;
                parent = GetListParent(list);
            }

            // The root is assigned only after the walk, once the topmost ancestor is known.
            tn.Root = cn;
            return top;
        }

        /// <summary>
        /// A null parent detaches the list. GetListParent(null) returns null, so the ancestor loop
        /// is then skipped. This method is not wrapped in a transaction.
        /// </summary>
        public void SetListParent(ListSummary list, ListSummary parent)
        {
            // Cannot be its own parent
            if (parent != null)
                if (list.Id == parent.Id)
                    throw new ValidationPulseException(PublicResourceStrings.GetString("TagCannotBeItsOwnChildOrParent"));

            // Check list of parent ancestors so that you cannot attach a child's descendant as the parent
            // Otherwise would become a dead loop in the tree
            ListSummary p = parent;
            // The walk starts at the proposed parent's own parent, since the parent itself was
            // checked above. For example, if A is B's parent, SetListParent(A, B) reaches A on the
            // first step and throws.
            while ((p = GetListParent(p)) != null)
                if (p.Id == list.Id)
                    throw new ValidationPulseException(PublicResourceStrings.GetString("ParentTagCannotBeDescendantOfChildren"));

            // An empty Guid? is passed when parent is null.
            _database.SetListParent(list.Id, parent == null ? new Guid?() : parent.Id);
        }

        /// <summary>
        /// Resets a list's child list associations
        /// </summary>
        /// <param name="list"></param>
        /// <param name="children"></param>
        public void SetListChildren(ListSummary list, params ListSummary[] children)
        {

            // Clearing runs first in the same callback, so any former child not passed in loses
            // its link. With no children passed, the list is simply left childless.
            Retry.SnapshotTransaction(() =>
            {
                _database.ClearListChildren(list.Id);
                foreach (ListSummary child in children)
                {
                    // Cannot be its own child
                    if (list.Id == child.Id)
                        throw new ValidationPulseException(PublicResourceStrings.GetString("TagCannotBeItsOwnChildOrParent"));

                    // Check list of parent ancestors so that you cannot attach a child's descendant as the child
                    // Otherwise would become a dead loop in the tree
                    ListSummary p = list;
                    // Walks the list's ancestors, which clearing does not change. For example, if
                    // A is B's parent, SetListChildren(B, A) finds A on the first step and throws.
                    while ((p = GetListParent(p)) != null)
                        if (p.Id == child.Id)
                            throw new ValidationPulseException(PublicResourceStrings.GetString("ParentTagCannotBeDescendantOfChildren"));

                    _database.SetListParent(child.Id, list.Id);
                }
            });
        }

        public ListSummary GetListParent(ListSummary list)
        {
            // Accepting null lets the ancestor loops call this with a null parent and stop
            // cleanly.
            if (list == null) return null;

            ListRow parent = _database.GetListParent(list.Id);
            return ListSummary.CreateFrom(parent);
        }

        /// <summary>
        /// One summary per child row, in the order the database returns them.
        /// </summary>
        public List<ListSummary> ListListChildren(ListSummary list)
        {
            var children = _database.ListListChildren(list.Id);
            var l = new List<ListSummary>();
            foreach (ListRow child in children)
                l.Add(ListSummary.CreateFrom(child));

            return l;
        }

        /// <summary>
        /// Converts each expertise row for the account into a summary, keeping database order.
        /// </summary>
        public List<ListExpertiseSummary> ListListExpertiseByAccount(Guid accountId)
        {
            List<ListExpertiseSummary> list = new List<ListExpertiseSummary>();
            var listExpertise = _database.ListListExpertiseByAccount(accountId);
            foreach (ListExpertiseRow cur in listExpertise)
                list.Add(Pulse.ListExpertiseSummary.CreateFrom(cur));

            return list;
        }
        #endregion // Lists

        #region Feeds and Subscriptions

        /// <summary>
        /// Tries an account first, then a page, then a list, and the first match wins. Only the
        /// matched kind is checked against minimumAccessLevel, whose default is None.
        /// NotFoundPulseException is thrown only when all three lookups come back null.
        /// </summary>
        public IHasFeed GetStream(Guid streamId, AccessLevel minimumAccessLevel = AccessLevel.None)
        {
            Account account = _accountStore.GetAccount(streamId);
            if (account == null)
            {
                Page page = GetPage(streamId);
                if (page == null)
                {
                    ListDetail list = GetList(streamId);
                    if (list == null)
                        throw new NotFoundPulseException();

                    if (!CanAccess(minimumAccessLevel, list))
                        throw new ForbiddenPulseException();
                    
                    return list;
                }

                if (!CanAccess(minimumAccessLevel, page))
                    throw new ForbiddenPulseException();
                
                return page;
            }

            if (!CanAccess(minimumAccessLevel, account))
                throw new ForbiddenPulseException();
            
            return account;
        }

        public IFeedFilter GetFeedFilterByStream(IHasFeed stream, AccessLevel minimumAccessLevel = AccessLevel.None)
        {
            // Uses the primary feed filter of the stream's feed. A null result means not found,
            // and a failed access check means forbidden.
            IFeedFilter feedfilter = this.GetPrimaryFeedFilter(this.GetFeed(stream.FeedId));
            if (feedfilter != null)
            {
                if (!CanAccess(minimumAccessLevel, feedfilter))
                    throw new ForbiddenPulseException();
                
                return feedfilter;
            }

            throw new NotFoundPulseException();
        }

        public IFeed GetFeedByStream(IHasFeed stream, AccessLevel minimumAccessLevel = AccessLevel.None)
        {
            IFeed feed = this.GetFeed(stream.FeedId);
            if (feed != null)
            {
                // Uses the current account as requestor and leaves admin checking off.
                if (!CanAccess(minimumAccessLevel, feed, null, false))
                    throw new ForbiddenPulseException();
                
                return feed;
            }

            throw new NotFoundPulseException();
        }

        #endregion // Feeds and Subscriptions

        #region Authorization

        /// <summary>Returns true if the current <see cref="SecurityContext"/>'s user account can create new <see cref="Page"/> objects.</summary>
        public bool CanCreatePages()
        {
            return PulseContext.Current.SecurityContext.CanViewPublicContent || PulseContext.Current.SecurityContext.Account is SystemAccount;
        }

        public bool CanCreateLists()
        {
            // Lists follow the same rule as pages: the account can view public content or is the
            // system account.
            return PulseContext.Current.SecurityContext.CanViewPublicContent || PulseContext.Current.SecurityContext.Account is SystemAccount;
        }

        /// <summary>Returns true if the current <see cref="SecurityContext"/>'s user account can invite others to contribute to the page.</summary>
        public bool CanInvite(Page resource)
        {
            Pulse.Data.FeedRow feed = _database.GetFeed(resource.FeedId);
            DomainSecurity ds = GetDomainSecurity(feed.DomainSecurityId);

            // This runs before the system-account test, so a feed governed by a domain security
            // provider blocks invitations for every caller.
            if (ds.DomainSecurityProviderId != null)
                return false;

            if (PulseContext.Current.SecurityContext.Account is SystemAccount)
                return true;

            // Must be able to view public content
            if (!PulseContext.Current.SecurityContext.CanViewPublicContent)
                return false;

            // Anyone can invite others to public pages
            if (IsPublic(resource))
                return true;

            // Must be able to post to the page in order to invite others
            return CanAccess(AccessLevel.Owner, resource);
        }

        /// <summary>
        /// Same decision order as the Page overload, for a page summary.
        /// </summary>
        public bool CanInvite(PageSummary resource)
        {
            Pulse.Data.FeedRow feed = _database.GetFeed(resource.FeedId);
            DomainSecurity ds = GetDomainSecurity(feed.DomainSecurityId);

            if (ds.DomainSecurityProviderId != null)
                return false;

            if (PulseContext.Current.SecurityContext.Account is SystemAccount)
                return true;

            // Must be able to view public content
            if (!PulseContext.Current.SecurityContext.CanViewPublicContent)
                return false;

            // Anyone can invite others to public pages
            if (IsPublic(resource))
                return true;

            // Must be able to post to the page in order to invite others
            return CanAccess(AccessLevel.Owner, resource);
        }

        public bool CanGrantAccess(IFeedFilter resource)
        {
            Pulse.Data.FeedFilterRow feedfilter = _database.GetFeedFilter(resource.FeedFilterId);
            DomainSecurity ds = GetDomainSecurity(feedfilter.DomainSecurityId);
            // Both conditions must hold: the feed filter has no domain security provider, and the
            // caller has Owner access.
            return ds.DomainSecurityProviderId == null && this.CanAccess(AccessLevel.Owner, resource);
        }

        /// <summary>Returns true if the user in the current Context can access the specified resource.
        ///  Exceptions raised by the back end will be thrown by this method.</summary>
        public bool CanAccess(AccessLevel accessLevel, Account resource, Account requestor = null)
        {
            // When no requestor is given, the current account is used; an account always has
            // access to itself, whatever the level.
            if (requestor == null) requestor = PulseContext.Current.SecurityContext.Account;

            // Allow access to self
            if (resource.Id == requestor.Id)
                return true;

            // The primary feed filter lookup is passed as a delegate, so it runs only if
            // canAccessFeedFilter invokes it.
            return this.canAccessFeedFilter(accessLevel, () => _database.GetPrimaryFeedFilter(resource.FeedId), requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, SystemRow resource, Account requestor = null)
        {
            // No self shortcut here, and the requestor is passed on unchanged, possibly null.
            return this.canAccessFeedFilter(accessLevel, () => _database.GetPrimaryFeedFilter(resource.FeedId), requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, Page resource, Account requestor = null, bool checkAdmins = false)
        {
            // checkAdmins is forwarded only by the page and IFeed overloads.
            return this.canAccessFeedFilter(accessLevel, () => _database.GetPrimaryFeedFilter(resource.FeedId), requestor, checkAdmins);
        }

        public bool CanAccess(AccessLevel accessLevel, PageSummary resource, Account requestor = null, bool checkAdmins = false)
        {
            return this.canAccessFeedFilter(accessLevel, () => _database.GetPrimaryFeedFilter(resource.FeedId), requestor, checkAdmins);
        }

        public bool CanAccess(AccessLevel accessLevel, ListDetail resource, Account requestor = null)
        {
            // Lists are checked against their feed through canAccessFeed, whereas accounts and
            // pages are checked against a primary feed filter.
            return this.canAccessFeed(accessLevel, () => _database.GetFeed(resource.FeedId), requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, ListSummary resource, Account requestor = null)
        {
            return this.canAccessFeed(accessLevel, () => _database.GetFeed(resource.FeedId), requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, ActivityDestination resource, Account requestor = null)
        {
            // A destination is resolved by its FeedFilterId.
            return this.canAccessFeedFilter(accessLevel, () => _database.GetFeedFilter(resource.FeedFilterId), requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, IFeedFilter resource, Account requestor = null)
        {
            return this.canAccessFeedFilter(accessLevel, () => _database.GetFeedFilter(resource.FeedFilterId), requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, FeedFilterRow resource, Account requestor = null)
        {
            // The row is already loaded, so the delegate just returns it.
            return this.canAccessFeedFilter(accessLevel, () => resource, requestor);
        }

        public bool CanAccess(AccessLevel accessLevel, IFeed resource, Account requestor = null, bool checkAdmins = false)
        {
            return this.canAccessFeed(accessLevel, () => _database.GetFeed(resource.FeedId), requestor, checkAdmins);
        }

        public bool CanAccess(AccessLevel accessLevel, FeedRow resource, Account requestor = null)
        {
            // As with FeedFilterRow, the given feed row is used without a database read.
            return this.canAccessFeed(accessLevel, () => resource, requestor);
        }

        public bool CanViewMessageFileAttachment(Guid fileId, Account account)
        {
            // The decision is made entirely by the database query for the file id and account id;
            // account must be non-null.
            return this._database.CanViewMessageFileAttachment(fileId, account.Id);
        }
        #endregion // Authorization
    }
}
