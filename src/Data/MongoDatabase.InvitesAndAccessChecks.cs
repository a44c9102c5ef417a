/*
 * Provides the MongoDB side of several IDatabase operations: task activities in Activities,
 * activity and page invites, access checks, list membership, notification read flags, account
 * statistics and bare account records. Methods build filters with the legacy Query, Update and
 * SortBy builders and act on one collection per call. Writes that must detect a miss pass
 * SafeMode.True and throw ItemNotFoundException when DocumentsAffected is below one. Access checks
 * go from a feed or feed filter to its domainSecurityId and compare that document's account and
 * group entries with the requested level. AcceptPageInvite also calls the feed-subscription
 * methods, so an accepted page invite ends with the invitee subscribed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Nordetra.Data;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Pulse.Data {
    public partial class MongoDatabase : IDatabase {
        /// <summary>
        /// Inserts the task as an activity document, then creates its delivery records from the
        /// same stored values. Null optional fields are left out of the document rather than stored
        /// as null.
        /// </summary>
        public void CreateTask(TaskRow task, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions) {
            var doc = new BsonDocument();
            doc["type"] = ActivityTypes.Task;
            doc["activityId"] = task.Id;
            doc["title"] = task.Title;
            doc["text"] = task.Text;
            if (task.DueUtc != null) doc["dueUtc"] = task.DueUtc;
            doc["importance"] = task.Importance;
            if (task.CompletedUtc.HasValue) doc["completedUtc"] = task.CompletedUtc;
            if (task.CompletedBy.HasValue) doc["completedBy"] = task.CompletedBy;
            doc["createdBy"] = task.CreatedBy;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["sourceId"] = optional(task.SourceId);
            doc["keywords"] = keywords(words);
            // Only the first feed filter becomes the destination. For filters [A, B] it is A, and
            // for an empty array it is BsonNull.
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;
            doc["deleted"] = false;
            Activities.Insert(doc);
            // The posted time and sequence are read back from the inserted document, so the
            // delivery records carry exactly the values stored on the activity.
            createActivityDelivery(task.Id, doc["postedUtc"].AsDateTime, doc["sequence"].AsInt64, withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));
        }

        /// <summary>
        /// Loads the stored task, overwrites its fields and replaces the whole document.
        /// RequestStart keeps the find and the replace in one driver request. A null DueUtc,
        /// CompletedUtc or CompletedBy keeps the value already stored.
        /// </summary>
        public void UpdateTask(TaskRow task, string[] words) {
            using (_database.RequestStart()) {
                var query = Query.And(Query.EQ("activityId", task.Id), Query.EQ("type", ActivityTypes.Task));
                var doc = Activities.FindOne(query);
                // Fails before any write when no task has this activity id.
                if (doc == null) throw new ItemNotFoundException("UpdateTask: query failed");
                doc["title"] = task.Title;
                doc["text"] = task.Text;
                if (task.DueUtc != null) doc["dueUtc"] = task.DueUtc;
                doc["importance"] = task.Importance;
                if (task.CompletedUtc.HasValue) doc["completedUtc"] = task.CompletedUtc;
                if (task.CompletedBy.HasValue) doc["completedBy"] = task.CompletedBy;
                doc["createdBy"] = task.CreatedBy;
                // PostedUtc comes from the row, but the sequence below is taken fresh from the
                // activity counter, so the updated task gets a new ordering value.
                doc["postedUtc"] = task.PostedUtc;
                doc["keywords"] = keywords(words);
                doc["sequence"] = counter(CounterNames.Activity);
                // The replace reuses the same filter. If the task disappeared after FindOne,
                // nothing matches and the next line throws.
                var result = Activities.Update(query, Update.Replace(doc), SafeMode.True);
                if (result.DocumentsAffected < 1) throw new ItemNotFoundException("UpdateTask: update failed");
            }
        }

        public TaskRow GetTask(Guid activityId) {
            var query = Query.And(Query.EQ("activityId", activityId), Query.EQ("type", ActivityTypes.Task));
            var doc = Activities.FindOne(query);
            return getTaskRow(doc);
        }

        /// <summary>
        /// The accepted == false condition allows acceptance only once. A second call matches
        /// nothing and throws ItemNotFoundException, as an unknown id does, so acceptedUtc keeps
        /// the first acceptance time.
        /// </summary>
        public void AcceptActivityInvite(Guid id)
        {
            var result = ActivityInvites.Update(
                Query.And(
                    Query.EQ("activityInviteId", id),
                    Query.EQ("accepted", false)
                ),
                Update
                    .Set("accepted", true)
                    .Set("acceptedUtc", DateTime.UtcNow),
                SafeMode.True
            );
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// At most one invite is kept per account and activity pair. If one exists, the call
        /// returns without error and the new id is never stored.
        /// </summary>
        public void CreateActivityInvite(Guid id, Guid activityId, Guid createdByAccountId, Guid accountId)
        {
            if (ActivityInvites.Count(Query.And(Query.EQ("accountId", accountId), Query.EQ("activityId", activityId))) > 0)
            {
                return;
            }

            var doc = new BsonDocument();
            doc["activityInviteId"] = id;
            doc["activityId"] = activityId;
            doc["createdByAccountId"] = createdByAccountId;
            doc["createdUtc"] = DateTime.UtcNow;
            doc["accountId"] = accountId;
            doc["accepted"] = false;
            ActivityInvites.Insert(doc);
        }

        /// <summary>
        /// getActivityInviteRow has no null check, unlike getAccountStatsRow, so an unknown id ends
        /// in an exception rather than a null result.
        /// </summary>
        public ActivityInviteRow GetActivityInvite(Guid id)
        {
            var doc = ActivityInvites.FindOne(Query.EQ("activityInviteId", id));
            return getActivityInviteRow(doc);
        }

        /// <summary>
        /// Maps a stored invite to a row. Every field except acceptedUtc must be present with its
        /// BSON type, or the As accessors throw.
        /// </summary>
        private ActivityInviteRow getActivityInviteRow(BsonDocument doc)
        {
            var activityInviteId = doc["activityInviteId"].AsGuid;
            var accountId = doc["accountId"].AsGuid;
            var activityId = doc["activityId"].AsGuid;
            // The local named createdByActivityId holds the createdByAccountId field.
            var createdByActivityId = doc["createdByAccountId"].AsGuid;
            var createdUtc = doc["createdUtc"].AsDateTime;
            var accepted = doc["accepted"].AsBoolean;
            // acceptedUtc exists only once the invite is accepted. ContainsNotNull maps both an
            // absent key and a stored null to null.
            DateTime? acceptedUtc = doc.ContainsNotNull("acceptedUtc") ? doc["acceptedUtc"].AsNullableDateTime : null;
            return new ActivityInviteRow(
                activityInviteId,
                accountId,
                activityId,
                createdByActivityId,
                createdUtc,
                accepted,
                acceptedUtc
            );
        }

        /// <summary>
        /// Removes the invite and throws when no document had this id.
        /// </summary>
        public void DeleteActivityInvite(Guid id)
        {
            var result = ActivityInvites.Remove(Query.EQ("activityInviteId", id), SafeMode.True);
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Returns every invite for the account, or an empty list when there are none. The cursor
        /// is read in full by ToList.
        /// </summary>
        public List<ActivityInviteRow> ListActivityInvitesByAccountId(Guid accountId)
        {
            var cursor = ActivityInvites.Find(Query.EQ("accountId", accountId));
            return cursor.Select(x => getActivityInviteRow(x)).ToList();
        }

        public List<ActivityInviteRow> ListActivityInvitesByActivityId(Guid activityId)
        {
            var cursor = ActivityInvites.Find(Query.EQ("activityId", activityId));
            return cursor.Select(x => getActivityInviteRow(x)).ToList();
        }

        /// <summary>
        /// This filter has no accepted == false condition, unlike the activity and page variants.
        /// Accepting an already accepted invite succeeds and overwrites acceptedUtc.
        /// </summary>
        public void AcceptInvite(Guid id) {
            var result = Invites.Update(
                Query.EQ("inviteId", id),
                Update
                    .Set("accepted", true)
                    .Set("acceptedUtc", DateTime.UtcNow),
                SafeMode.True
            );
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        /// <summary>
        /// Marks the invite accepted only once, then subscribes the invitee to the page's primary
        /// feed filter. The chain goes invite, then pageId, then page, then feedId, then primary
        /// filter.
        /// </summary>
        public void AcceptPageInvite(Guid id) {
            var result = PageInvites.Update(
                Query.And(
                    Query.EQ("pageInviteId", id),
                    Query.EQ("accepted", false)
                ),
                Update
                    .Set("accepted", true)
                    .Set("acceptedUtc", DateTime.UtcNow),
                SafeMode.True
            );
            // A repeated or unknown acceptance throws here, before any subscription work.
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
            // The invitee follows the page from then on.
            var invite = PageInvites.FindOne(Query.EQ("pageInviteId", id));
            var feedFilterId = GetPrimaryFeedFilter(Pages.FindOne(Query.EQ("pageId", invite["pageId"]))["feedId"].AsGuid).Id;
            // An existing subscription is left as is, so no duplicate is created or delivered.
            if (GetFeedFilterSubscription(invite["accountId"].AsGuid, feedFilterId) == null) {
                var subscription = new FeedSubscriptionRow(Guid.NewGuid(), feedFilterId, invite["accountId"].AsGuid, false);
                CreateFeedSubscription(subscription);
                // Delivery runs only after the subscription row exists, since it is looked up by
                // the new subscription id.
                DeliverFeedSubscription(subscription.Id);
            }
        }

        public bool AccountHasFeedView(Guid accountId, Guid feedViewId) {
            return FeedViews.Count(Query.And(Query.EQ("feedViewId", feedViewId), Query.EQ("accountId", accountId))) > 0;
        }

        /// <summary>
        /// members.accountId matches when any element of the members array has that account id.
        /// </summary>
        public bool AccountIsInGroup(Guid accountId, Guid groupId) {
            return Groups.Count(Query.And(
                Query.EQ("groupId", groupId),
                Query.EQ("members.accountId", accountId)
            )) > 0;
        }

        /// <summary>
        /// Each entry of activityLocations supplies the field paths for one place an activity can
        /// be stored. The first location with a match returns true.
        /// </summary>
        public bool AccountLikesActivity(Guid accountId, Guid activityId) {
            foreach (var location in activityLocations) {
                // ElemMatch requires createdBy and deleted == false on the same like. A deleted
                // like by this account next to another account's live like does not count.
                if (Activities.Count(Query.And(
                    Query.EQ(location.Query("activityId"), activityId),
                    Query.ElemMatch(location.Query("likes"), Query.And(Query.EQ("createdBy", accountId), Query.EQ("deleted", false)))
                    )) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds each counter in the row to the account's stored totals in one atomic FindAndModify
        /// and returns the totals after the change. Missing counters start from zero and negative
        /// values subtract. For example, stored totalLikes 5 plus row.TotalLikes 2 returns 7.
        /// </summary>
        public AccountStatsRow AccountStatsAdd(AccountStatsRow row) {
            var result = Accounts.FindAndModify(
                Query.EQ("accountId", row.AccountId),
                SortBy.Ascending("accountId"),
                Update
                    .Inc("accountStats.totalAnswers", row.TotalAnswers)
                    .Inc("accountStats.totalCommented", row.TotalCommented)
                    .Inc("accountStats.totalComments", row.TotalComments)
                    .Inc("accountStats.totalFirstFollows", row.TotalFirstFollows)
                    .Inc("accountStats.totalFollowed", row.TotalFollowed)
                    .Inc("accountStats.totalFollows", row.TotalFollows)
                    .Inc("accountStats.totalLiked", row.TotalLiked)
                    .Inc("accountStats.totalLikes", row.TotalLikes)
                    .Inc("accountStats.totalPosts", row.TotalPosts)
                    .Inc("accountStats.totalQuestions", row.TotalQuestions)
                    .Inc("accountStats.totalUnfollowed", row.TotalUnfollowed)
                    .Inc("accountStats.totalUnfollows", row.TotalUnfollows)
                    .Inc("accountStats.totalVoted", row.TotalVoted)
                    .Inc("accountStats.totalVotes", row.TotalVotes)
                    .Inc("accountStats.totalWords", row.TotalWords),
                true
            );

            return getAccountStatsRow(result.ModifiedDocument, row.AccountId);
        }

        /// <summary>
        /// Converts an account document to a stats row. A null document gives null, a missing
        /// accountStats subdocument gives all zeros, and any missing counter reads as 0.
        /// </summary>
        private AccountStatsRow getAccountStatsRow(BsonDocument document, Guid accountId) {
            if (document == null) return null;
            var stats = document.GetValue("accountStats", new BsonDocument()).AsBsonDocument;

            return new AccountStatsRow(
                null,
                accountId,
                stats.Contains("totalComments") ? stats["totalComments"].AsInt64 : 0L,
                stats.Contains("totalCommented") ? stats["totalCommented"].AsInt64 : 0L,
                stats.Contains("totalLikes") ? stats["totalLikes"].AsInt64 : 0L,
                stats.Contains("totalLiked") ? stats["totalLiked"].AsInt64 : 0L,
                stats.Contains("totalFirstFollows") ? stats["totalFirstFollows"].AsInt64 : 0L,
                stats.Contains("totalFollows") ? stats["totalFollows"].AsInt64 : 0L,
                stats.Contains("totalUnfollows") ? stats["totalUnfollows"].AsInt64 : 0L,
                stats.Contains("totalFollowed") ? stats["totalFollowed"].AsInt64 : 0L,
                stats.Contains("totalUnfollowed") ? stats["totalUnfollowed"].AsInt64 : 0L,
                stats.Contains("totalWords") ? stats["totalWords"].AsInt64 : 0L,
                stats.Contains("totalPosts") ? stats["totalPosts"].AsInt64 : 0L,
                stats.Contains("totalQuestions") ? stats["totalQuestions"].AsInt64 : 0L,
                stats.Contains("totalAnswers") ? stats["totalAnswers"].AsInt64 : 0L,
                stats.Contains("totalVotes") ? stats["totalVotes"].AsInt64 : 0L,
                stats.Contains("totalVoted") ? stats["totalVoted"].AsInt64 : 0L
            );
        }

        /// <summary>
        /// Looks only at the answer subdocument's votes. isUp selects a stored vote of 1, and
        /// otherwise -1.
        /// </summary>
        public bool AccountVotedOnActivity(Guid accountId, Guid activityId, bool isUp) {
            return Activities.Count(Query.And(
                Query.EQ("answer.activityId", activityId),
                Query.EQ("answer.vote.accountId", accountId),
                Query.EQ("answer.vote.vote", isUp ? 1 : -1)
            )) > 0;
        }

        /// <summary>
        /// Pushes the activity into the list without checking for duplicates and raises the list's
        /// updates counter by one. Throws when the list id is unknown.
        /// </summary>
        public void AddListActivityMember(ListActivityMemberRow member) {
            var memberDoc = new BsonDocument();
            memberDoc["activityMemberId"] = member.Id;
            memberDoc["activityId"] = member.ActivityId;
            var result = Lists.Update(
                Query.EQ("listId", member.ListId),
                Update
                    .Push("activities", memberDoc)
                    .Inc("updates", 1),
                MongoDB.Driver.SafeMode.True
            );
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void AddListFeedFilterMember(ListFeedFilterMemberRow member) {
            // A feed filter is a member of a list once, as the list store expects.
            if (Lists.Count(Query.And(Query.EQ("listId", member.ListId), Query.EQ("feedFilters.feedFilterId", member.FeedFilterId))) > 0)
                throw new DuplicateKeyException();
            #region get feed-filter
            // A feed filter is stored inside its feed, so the feed is loaded first and the filter
            // is then taken from it.
            BsonDocument feedFilter = getFeedFilter(getFeedByFeedFilterId(member.FeedFilterId), member.FeedFilterId);
            #endregion
            var memberDoc = new BsonDocument();
            memberDoc["listMemberId"] = member.Id;
            memberDoc["feedFilterId"] = member.FeedFilterId;
            var updates = 0;
            // The list's updates counter grows by the filter's own updates count, or 0 when the
            // filter has none. A filter with 12 updates adds 12.
            if (feedFilter.ContainsNotNull("updates")) updates = feedFilter["updates"].AsInt32;
            var result = Lists.Update(
                Query.EQ("listId", member.ListId),
                Update
                    .Push("feedFilters", memberDoc)
                    .Inc("updates", updates),
                MongoDB.Driver.SafeMode.True
            );
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void DeleteAllListFeedFilterMember(Guid feedFilterId) {
            // No SafeMode is passed, so a missing filter gives no error. The Multi flag removes the
            // filter from every list that holds it.
            Lists.Update(
                Query.EQ("feedFilters.feedFilterId", feedFilterId),
                Update.Pull("feedFilters", Query.EQ("feedFilterId", feedFilterId)),
                UpdateFlags.Multi
            );
        }

        /// <summary>
        /// Grants access when the account, or any group it belongs to, has an entry whose level is
        /// nonzero and at most the requested one. An entry of 2 passes a request for 3 but fails a
        /// request for 1, and 0 never grants.
        /// </summary>
        private bool canAccessDomainSecurity(BsonDocument domainSecurityDoc, Guid accountId, int accessLevel) {
            var accountGroups = listGroupsByAccount(accountId);
            var groupIds = accountGroups.Select(x => x["groupId"].AsGuid);
            return (domainSecurityAccounts(domainSecurityDoc).Any(x => x.Item1 == accountId && x.Item2 <= accessLevel && x.Item2 != 0))
                || (domainSecurityGroups(domainSecurityDoc).Any(x => groupIds.Any(y => y == x.Item1) && x.Item2 <= accessLevel && x.Item2 != 0));
        }

        /// <summary>
        /// Returns the group entries as (groupId, accessLevel) pairs. An absent, null or non-array
        /// groups value gives an empty sequence, and array elements that are not documents are
        /// skipped.
        /// </summary>
        private IEnumerable<Tuple<Guid, int>> domainSecurityGroups(BsonDocument domainSecurityDoc)
        {
            if (domainSecurityDoc.ContainsNotNull("groups") && domainSecurityDoc["groups"].IsBsonArray)
            {
                return domainSecurityDoc["groups"].AsBsonArray
                    .OfType<BsonDocument>()
                    .Select(x => new Tuple<Guid, int>(x["groupId"].AsGuid, x["accessLevel"].AsInt32));
            }
            else
            {
                return new List<Tuple<Guid, int>>();
            }
        }

        /// <summary>
        /// Same as domainSecurityGroups, for the accounts array and its accountId keys.
        /// </summary>
        private IEnumerable<Tuple<Guid, int>> domainSecurityAccounts(BsonDocument domainSecurityDoc)
        {
            if (domainSecurityDoc.ContainsNotNull("accounts") && domainSecurityDoc["accounts"].IsBsonArray)
            {
                return domainSecurityDoc["accounts"].AsBsonArray
                    .OfType<BsonDocument>()
                    .Select(x => new Tuple<Guid, int>(x["accountId"].AsGuid, x["accessLevel"].AsInt32));
            }
            else
            {
                return new List<Tuple<Guid, int>>();
            }
        }

        public bool CanAccessFeed(Guid feedId, Guid accountId, int accessLevel) {
            var doc = getFeedDoc(feedId);
            // A feed is checked against the domain security document named by its own
            // domainSecurityId.
            var domainSecurityDoc = getDomainSecurityDoc(doc["domainSecurityId"].AsGuid);
            return canAccessDomainSecurity(domainSecurityDoc, accountId, accessLevel);
        }

        public bool CanAccessFeedFilter(Guid feedFilterId, Guid accountId, int accessLevel) {
            var doc = getFeedByFeedFilterId(feedFilterId);
            var feedFilter = getFeedFilter(doc, feedFilterId);
            // A feed filter carries its own domainSecurityId, separate from its feed's, and only
            // that one is checked.
            var domainSecurityDoc = getDomainSecurityDoc(feedFilter["domainSecurityId"].AsGuid);
            return canAccessDomainSecurity(domainSecurityDoc, accountId, accessLevel);
        }

        /// <summary>
        /// True when any of the account's groups has canViewPublicContent set to true. An absent or
        /// null flag counts as false.
        /// </summary>
        public bool CanViewPublicContent(Guid accountId) {
            var accountGroups = listGroupsByAccount(accountId);
            foreach (var accountGroup in accountGroups) {
                if (
                    accountGroup.ContainsNotNull("canViewPublicContent") &&
                    accountGroup["canViewPublicContent"].AsBoolean
                ) return true;
            }
            return false;
        }

        /// <summary>
        /// False when no search feed filter exists for these words, or when the account has no
        /// subscription to it.
        /// </summary>
        public bool CheckSearchSubscription(Guid accountId, string[] words) {
            var accountDoc = getAccountDoc(accountId);
            var searchFeedFilter = GetSearchFeedFilter(words);
            return searchFeedFilter != null && getAccountSubscriptions(accountDoc).Any(s => s["feedFilterId"].AsGuid == searchFeedFilter.FeedFilterId);
        }

        public void ClearListChildren(Guid listId) {
            // The Multi flag clears the parent link of every child list.
            Lists.Update(
                Query.EQ("listParentId", listId),
                Update.Unset("listParentId"),
                UpdateFlags.Multi
            );
        }

        /// <summary>
        /// Filtering on the owner as well as the id means a notification can only be updated by its
        /// owner. isRead defaults to true, and false marks the notification unread.
        /// </summary>
        public void ClearNotification(Guid ownerAccountId, Guid id, bool isRead = true) {
            Notifications.Update(
                Query.And(
                    Query.EQ("notificationId", id),
                    Query.EQ("ownerAccountId", ownerAccountId)
                ),
                Update.Set("isRead", isRead),
                UpdateFlags.Multi
            );
        }

        /// <summary>
        /// Sets the read flag on every notification of the owner.
        /// </summary>
        public void ClearNotificationsByUser(Guid ownerAccountId, bool isRead = true) {
            Notifications.Update(
                Query.EQ("ownerAccountId", ownerAccountId),
                Update.Set("isRead", isRead),
                UpdateFlags.Multi
            );
        }

        /// <summary>
        /// Counts notifications regardless of isRead. Without since, any notification of the owner
        /// counts. With since 40, sequence 41 counts but 40 does not.
        /// </summary>
        public bool HasNewNotificationsByOwnerId(Guid ownerId, long? since) {
            var queries = new List<IMongoQuery>() { Query.EQ("ownerAccountId", ownerId) };
            if (since.HasValue) {
                queries.Add(Query.GT("sequence", since.Value));
            }
            return Notifications.Count(Query.And(queries.ToArray())) > 0;
        }

        /// <summary>
        /// There is no owner filter and no Multi flag, so at most one document changes. Without
        /// SafeMode an unknown id passes silently.
        /// </summary>
        public void MarkNotificationAsRead(Guid notificationId, bool isRead) {
            Notifications.Update(
                Query.EQ("notificationId", notificationId),
                Update.Set("isRead", isRead)
            );
        }

        public bool ContainsListActivityMember(Guid listId, Guid activityId) {
            var list = Lists.FindOne(Query.EQ("listId", listId));
            return getListActivityIds(list).Contains(activityId);
        }

        /// <summary>
        /// Finds the list by name. If several lists share the name, FindOne uses whichever it
        /// returns first.
        /// </summary>
        public bool ContainsListActivityMember(string listName, Guid activityId) {
            var list = Lists.FindOne(Query.EQ("name", listName));
            return getListActivityIds(list).Contains(activityId);
        }

        /// <summary>
        /// Stores only the feed id, the account id, deleted false and type "unknown". Other
        /// AccountRow values are not written.
        /// </summary>
        public void CreateAccount(AccountRow account) {
            var doc = new BsonDocument();
            doc["feedId"] = account.FeedId;
            doc["accountId"] = account.Id;
            doc["deleted"] = false;
            doc["type"] = "unknown";
            Accounts.Insert(doc);
        }
    }
}
