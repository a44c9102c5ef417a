/*
 * Reads activity, feed, account and settings documents from MongoDB and turns them into the row
 * objects that callers consume. Activity lookups query each entry of activityLocations, which
 * turns a field name into a location-specific path, and then flatten matched message and question
 * documents, with their answers, comments and likes, into one MessageQueryResults. Follower and
 * following lists go from an account to its feed, from the feed to its filters, and from the
 * filters to the accounts subscribed to them. UpdateAccountAffinityCache rebuilds per-account
 * affinity scores in AccountAffinityCache, and getCachedAccountAffinity reads them back, falling
 * back to a default when no entry exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        /// <summary>
        /// Runs one query per location, combining an In match on the ids with a not-deleted
        /// condition, and merges the hits. If a caller passes a callback, it sees the condition
        /// list and the current location and can add conditions before the list is ANDed. For
        /// example, with ids A and B, if location 1 returns A and location 2 returns A and B, the
        /// result holds A from location 1 plus B.
        /// </summary>
        private List<BsonDocument> getActivityDocsByIds(IEnumerable<Guid> activityIds, Action<List<MongoDB.Driver.Builders.QueryComplete>, ActivityLocation> callback = null)
        {
            var activityDocs = new List<BsonDocument>();

            foreach (var location in activityLocations)
            {
                var queryList = new List<MongoDB.Driver.Builders.QueryComplete>();

                queryList.Add(MongoDB.Driver.Builders.Query.In(location.Query("activityId"), activityIds.ToBsonArray()));
                queryList.Add(MongoDB.Driver.Builders.Query.EQ("deleted", false));
                // The callback runs after the two base conditions are added, so anything it
                // appends is ANDed with them by the Find below.
                if (callback != null)
                    callback(queryList, location);

                var impactedActivityDocs = Activities.Find(MongoDB.Driver.Builders.Query.And(queryList.ToArray()));
                if (impactedActivityDocs != null)
                {
                    foreach (var doc in impactedActivityDocs)
                    {
                        if (doc != null)
                        {
                            // Keeps the first document found for each activityId, in location
                            // order. Later locations cannot replace it. The Count scan makes each
                            // check linear in the number already collected.
                            if (activityDocs.Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0)
                            {
                                activityDocs.Add(doc);
                            }
                        }
                    }
                }
            }
            // The final order comes from getMaxSequence, highest first, not from the order of
            // activityIds or of the locations.
            return activityDocs.OrderByDescending(x => getMaxSequence(x)).ToList();
        }
        /// <summary>
        /// Tries the locations one query at a time and returns the first non-deleted match. It
        /// returns null only when no location matches.
        /// </summary>
        private BsonDocument getSingleActivityDoc(Guid activityId)
        {

            foreach (var location in activityLocations)
            {
                    var result = Activities.FindOne(MongoDB.Driver.Builders.Query.And(MongoDB.Driver.Builders.Query.EQ(location.Query("activityId"), activityId),
                    MongoDB.Driver.Builders.Query.EQ("deleted", false)));
                if (result != null)
                    return result;
            }

            return null;
        }
        
        /// <summary>
        /// Only documents whose type is Message or Question produce rows; every other type is
        /// skipped. The badge, account, page, list, custom, task and history lists are passed on
        /// empty. relatedMetrics maps each produced row to a counter shared by messages and
        /// questions, so for a message, a comment-type document and a question in that order, the
        /// message gets 0 and the question gets 1.
        /// </summary>
        private MessageQueryResults getMessageQueryResultsFromDocuments(IEnumerable<BsonDocument> documents)
        {
            var messages = new List<MessageQueryRow>();
            var comments = new List<MessageQueryActivityCommentRow>();
            var subscriptions = new List<MessageQueryActivityLikeRow>();
            var questions = new List<MessageQueryActivityQuestionRow>();
            var answers = new List<MessageQueryActivityAnswerRow>();
            var relatedBadges = new List<MessageQueryBadgeRelatedActivityRow>();
            var relatedAccounts = new List<MessageQueryAccountRelatedActivityRow>();
            var relatedPages = new List<MessageQueryPageRelatedActivityRow>();
            var relatedLists = new List<MessageQueryListRelatedActivityRow>();
            var relatedCustomActivity = new List<MessageQueryCustomActivityRow>();
            var relatedTaskActivity = new List<MessageQueryTaskActivityRow>();
            var relatedActivityHistory = new List<MessageQueryActivityHistoryRow>();
            var relatedMetrics = new Dictionary<object, int>();
            int metricsCounter = 0;

            foreach (var document in documents.Where(x => x != null))
            {
                if (document["type"].AsInt32 == (int)ActivityTypes.Message)
                {
                    var messageRow = getMessageQueryRow(document);
                    // Dictionary.Add throws if the same key is added twice, so each row object
                    // must be a distinct key.
                    relatedMetrics.Add(messageRow, metricsCounter++);
                    getCommentsAndLikes(messageRow.Id, document, comments, subscriptions);
                    messages.Add(messageRow);
                }

                if (document["type"].AsInt32 == (int)ActivityTypes.Question)
                {
                    var questionRow = getMessageQueryQuestionRow(document);
                    relatedMetrics.Add(questionRow, metricsCounter++);
                    // The question's answers, and the comments and likes on those answers, are
                    // collected before the question's own comments and likes. The shared lists
                    // therefore hold answer entries first for each question.
                    getAnswers(document, answers, comments, subscriptions);
                    getCommentsAndLikes(questionRow.Id, document, comments, subscriptions);
                    questions.Add(questionRow);
                }
            }

            return new MessageQueryResults((long)-1, relatedMetrics, messages, comments, subscriptions, questions, answers, relatedBadges, relatedAccounts, relatedPages, relatedLists, relatedCustomActivity, relatedTaskActivity, relatedActivityHistory, false);
        }
        /// <summary>
        /// An answer is kept when it has no deleted field or deleted is false. Its row references
        /// the parent question's activityId, while its comments and likes reference the answer's
        /// own activityId.
        /// </summary>
        private void getAnswers(BsonDocument document, List<MessageQueryActivityAnswerRow> answers, List<MessageQueryActivityCommentRow> comments, List<MessageQueryActivityLikeRow> subscriptions)
        {
            if (document.Contains("answers"))
            {
                // The loop variable is typed BsonDocument, so an array element that is not a
                // document throws InvalidCastException.
                foreach (BsonDocument answerDoc in document["answers"].AsBsonArray)
                {
                    if (answerDoc.Contains("deleted") == false || answerDoc["deleted"].AsBoolean == false)
                    {
                        answers.Add(getAnswerRow(document["activityId"].AsGuid, answerDoc));
                        getCommentsAndLikes(answerDoc["activityId"].AsGuid, answerDoc, comments, subscriptions);
                    }

                }
            }
        }

        /// <summary>
        /// Every kept comment and like is tied to referencedActivityId rather than to an id read
        /// from the document, which lets answers and top-level activities share this routine. Likes
        /// go into the subscriptions list. The same deleted rule applies here: a missing flag
        /// counts as not deleted.
        /// </summary>
        private void getCommentsAndLikes(Guid referencedActivityId, BsonDocument document, List<MessageQueryActivityCommentRow> comments, List<MessageQueryActivityLikeRow> subscriptions)
        {
            if (document.Contains("comments"))
            {
                foreach (BsonDocument commentDoc in document["comments"].AsBsonArray)
                {
                    if (commentDoc.Contains("deleted") == false || commentDoc["deleted"].AsBoolean == false)
                    {
                        comments.Add(getMessageQueryActivityCommentRow(referencedActivityId, commentDoc));
                    }
                }
            }
            if (document.Contains("likes"))
            {
                foreach (BsonDocument likeDoc in document["likes"].AsBsonArray)
                {
                    if (likeDoc.Contains("deleted") == false || likeDoc["deleted"].AsBoolean == false)
                    {
                        subscriptions.Add(getMessageQueryActivityLikeRow(referencedActivityId, likeDoc));
                    }
                }
            }
        }

        /// <summary>
        /// Fetches one page of delivered activity ids for the filter, starting after afterRowIndex,
        /// loads their documents with no extra conditions, and converts them. The rows therefore
        /// follow getActivityDocsByIds' sequence ordering.
        /// </summary>
        public MessageQueryResults ListMessagesForFeedFilter(Guid feedFilterId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All, string taskFilter="", string tagIds="", ActivityOrder order = ActivityOrder.None)
        {
            var activityIds = getDeliveredActivityIdsByFeedFilterId(feedFilterId, pageSize, afterRowIndex: afterRowIndex);
            var activityDocs = getActivityDocsByIds(activityIds, null);
            return getMessageQueryResultsFromDocuments(activityDocs);
        }
        
        /// <summary>
        /// Returns an empty list when feedFilters is missing, null or not an array. Non-document
        /// elements are dropped by OfType. The Select is lazy, so the array is re-read each time
        /// the result is enumerated.
        /// </summary>
        private IEnumerable<Guid> getListFeedFilterIds(BsonDocument listDoc)
        {
            if (listDoc.ContainsNotNull("feedFilters") && listDoc["feedFilters"].IsBsonArray)
            {
                return listDoc["feedFilters"].AsBsonArray.OfType<BsonDocument>().Select(x => x["feedFilterId"].AsGuid);

            }
            return new List<Guid>();
        }
        /// <summary>
        /// Follows the same rules as getListFeedFilterIds, but for the activities array and its
        /// activityId field.
        /// </summary>
        private IEnumerable<Guid> getListActivityIds(BsonDocument listDoc)
        {
            if (listDoc.ContainsNotNull("activities") && listDoc["activities"].IsBsonArray)
            {
                return listDoc["activities"].AsBsonArray.OfType<BsonDocument>().Select(x => x["activityId"].AsGuid);
            }
            return new List<Guid>();
        }
        public List<SearchFeedFilterRow> ListSearchFeedFiltersByAccountId(Guid accountId)
        {
            IEnumerable<Guid> subscribedFeedFilters = getAccountSubscribedFeedFilters(accountId);

            //Get all feeds with a search feed filter that current user has subscriped too.
            var feedDocs = Feeds.Find(MongoDB.Driver.Builders.Query.And(MongoDB.Driver.Builders.Query.EQ("deleted", false),
                MongoDB.Driver.Builders.Query.ElemMatch("filters", MongoDB.Driver.Builders.Query.And(
                MongoDB.Driver.Builders.Query.In("feedFilterId", subscribedFeedFilters.ToBsonArray()),
                MongoDB.Driver.Builders.Query.NE("search", BsonNull.Value)))));

            // The ElemMatch only proves that a feed holds at least one subscribed search filter;
            // the same feed may hold other filters. This step keeps just the filters that are both
            // subscribed and have a search. For example, a feed with subscribed search filter F1
            // and unsubscribed F2 yields only F1.
            return feedDocs.SelectMany(x => getFeedFilters(x))
                .Where(x => subscribedFeedFilters.Contains(x["feedFilterId"].AsGuid) && x.ContainsNotNull("search"))
                .Select(x => getSearchFeedFilterRow(x)).ToList();
        }

        /// <summary>
        /// Reads every document in the settings collection with no filter, in whatever order the
        /// server returns them.
        /// </summary>
        public List<SettingRow> ListSettings()
        {
            MongoDB.Driver.MongoCollection<BsonDocument> collection = _database.GetCollection<BsonDocument>("settings");
            List<SettingRow> rows = new List<SettingRow>();
            foreach (var rec in collection.FindAll())
                rows.Add(getSettingRow(rec));
            return rows;
        }
        
        /// <summary>
        /// Only an explicit false for ignoreDeleted drops the deleted condition, so deleted
        /// activities are included. Null or true requires the location's deleted field to be false.
        /// </summary>
        public MessageQueryResults ListSingleMessageActivities(Guid activityId, Guid currentAccountId, bool? ignoreDeleted = null)
        {
            var queries = new List<MongoDB.Driver.Builders.QueryComplete>();

            if(ignoreDeleted.HasValue && ignoreDeleted.Value == false) 
            {
                foreach (var location in activityLocations)
                {
                    queries.Add(MongoDB.Driver.Builders.Query.EQ(location.Query("activityId"), activityId));
                }
            }
            else
            {
                foreach (var location in activityLocations)
                {
                    queries.Add(MongoDB.Driver.Builders.Query.And(MongoDB.Driver.Builders.Query.EQ(location.Query("activityId"), activityId),
                        MongoDB.Driver.Builders.Query.EQ(location.Query("deleted"), false)));
                }
            }

            // The per-location conditions are ORed, so a document matching at any location is
            // returned. viewableBy(currentAccountId) then filters the results before conversion.
            var activityDocument = Activities.Find(MongoDB.Driver.Builders.Query.Or(queries.ToArray()));
            return getMessageQueryResultsFromDocuments(activityDocument.Where(viewableBy(currentAccountId)));
        }

        /// <summary>
        /// Follows account, then its feed, then the feed's primary filter, and returns every
        /// non-deleted account of any type subscribed to that filter. Each row is paired with the
        /// same FeedFilterRow.
        /// </summary>
        public List<SystemFollowingRow> ListSystemFollowersByAccountId(Guid accountId)
        {
            var account = getAccountDoc(accountId);
            var feedDocument = getFeedDoc(account["feedId"].AsGuid);
            var primaryFeedFilter = getPrimaryFeedFilterDoc(feedDocument);
            var feedFilterRow = getFeedFilterRow(primaryFeedFilter, feedDocument["feedId"].AsGuid);

            var accountsCollection = Accounts.Find(
                                        MongoDB.Driver.Builders.Query.And
                                                    (
                                                        MongoDB.Driver.Builders.Query.EQ("deleted", false),
                                                        MongoDB.Driver.Builders.Query.EQ("subscriptions.feedFilterId", primaryFeedFilter["feedFilterId"].AsGuid)
                                                    )
                                                );
            // getSystemFollowingRow returns null for a null account row, so the list can contain
            // null entries.
            return accountsCollection.Select(x => getSystemFollowingRow(getAccountRow(x), feedFilterRow)).ToList();
        }

        /// <summary>
        /// Only subscribed filters whose feed has feedKind "account" contribute; filters of any
        /// other feed kind add nothing. For each such filter, it finds all non-deleted account
        /// feeds containing that filter id and returns the system-type accounts that own them.
        /// </summary>
        public List<SystemFollowingRow> ListSystemFollowingByAccountId(Guid accountId)
        {
            IEnumerable<Guid> subscribedFeedFilters = getAccountSubscribedFeedFilters(accountId);

            List<SystemFollowingRow> following = new List<SystemFollowingRow>();
            foreach (var item in subscribedFeedFilters)
	        {
                FeedFilterRow feedFilterRow;
                var feed = getFeedByFeedFilterId(item);
                if (feed.ContainsNotNull("feedKind") && feed["feedKind"].AsString == "account")
                {
                    var feedFilter = getFeedFilter(feed, item);
                    feedFilterRow = getFeedFilterRow(feedFilter, feed["feedId"].AsGuid); ;
                    var docs = Feeds.Find(
                                            MongoDB.Driver.Builders.Query.And(
                                                                            MongoDB.Driver.Builders.Query.EQ("deleted", false),
                                                                            MongoDB.Driver.Builders.Query.EQ("filters.feedFilterId", item),
                                                                            MongoDB.Driver.Builders.Query.EQ("feedKind", "account")
                                                                              )                       
                                                                          );

                    var accountIdsWithMatchingFeed = docs.Select(x => x["accountId"].AsGuid);
                    // ToList runs the Accounts query before rows are built, and AddRange appends
                    // that filter's results after those of earlier filters.
                    following.AddRange(Accounts.Find(
                                        MongoDB.Driver.Builders.Query.And
                                                                (
                                                                    MongoDB.Driver.Builders.Query.EQ("deleted", false),
                                                                    MongoDB.Driver.Builders.Query.EQ("type", "system"),
                                                                    MongoDB.Driver.Builders.Query.In("accountId", accountIdsWithMatchingFeed.ToBsonArray())
                                                                )
                                                        ).ToList().Select(x => getSystemFollowingRow(getAccountRow(x), feedFilterRow)));
                }
                
	        }
            return following;
            
        }
        /// <summary>
        /// Returns null instead of a row when the account is null; otherwise it wraps the account
        /// with the filter row.
        /// </summary>
        private SystemFollowingRow getSystemFollowingRow(object account, FeedFilterRow feedFilterRow)
        {
            if (account == null)
                return null;
            return new SystemFollowingRow(account, feedFilterRow);
        }

        /// <summary>
        /// An empty or null view means "all". Only "all" and "new-systems" are accepted, without
        /// regard to case; any other value throws NotSupportedException before any query runs. Both
        /// views use the same filter for non-deleted system accounts.
        /// </summary>
        public List<SystemRow> ListSystems(Guid currentAccountId, out int rowsTotal, string view = "", int? pagingSize = null, int? currentPage = null)
        {
            var queries = new List<MongoDB.Driver.Builders.QueryComplete>() { 
                MongoDB.Driver.Builders.Query.EQ("type", "system"),
                MongoDB.Driver.Builders.Query.EQ("deleted", false) };

            if (string.IsNullOrEmpty(view))
                view = "all";

            if (string.Compare(view, "all", StringComparison.InvariantCultureIgnoreCase) != 0 && 
                string.Compare(view, "new-systems", StringComparison.InvariantCultureIgnoreCase) != 0)
                throw new NotSupportedException("Unknown view.");
                

            var query = MongoDB.Driver.Builders.Query.And(queries.ToArray());

            // rowsTotal counts every match and ignores paging, so callers can compute the page
            // count.
            rowsTotal = (int)Accounts.Count(query);

            var cursor = Accounts.Find(query);
            // Paging is zero-based: with pagingSize 20 and currentPage 2, it skips 40 and returns
            // rows 41 to 60. currentPage is ignored when pagingSize is null.
            if (pagingSize.HasValue)
            {
                cursor.SetLimit(pagingSize.Value);
                if (currentPage.HasValue)
                    cursor.SetSkip(pagingSize.Value * currentPage.Value);
            }
            // Only "new-systems" sorts by createdUtc, newest first. "all" leaves the server order.
            if (string.Compare(view, "new-systems", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                cursor.SetSortOrder(MongoDB.Driver.Builders.SortBy.Descending("createdUtc"));
            }
            return cursor.Select(x => getSystemRow(x)).ToList();
            


        }

        public List<object> ListSystemSuggestions(Guid accountId)
        {
            var subscribedFeedFilters = getAccountSubscribedFeedFilters(accountId);
            // NotIn on the array path matches feeds in which no filter id is one the account
            // already subscribes to. Only non-deleted account feeds that have an accountId are
            // considered.
            var feedsNotSubscribedTo = Feeds.Find(MongoDB.Driver.Builders.Query.And(
                        MongoDB.Driver.Builders.Query.NotIn("filters.feedFilterId", subscribedFeedFilters.ToBsonArray()),
                        MongoDB.Driver.Builders.Query.EQ("feedKind", "account"),
                        MongoDB.Driver.Builders.Query.EQ("deleted", false),
                        MongoDB.Driver.Builders.Query.NE("accountId", BsonNull.Value)));

            // Sorts by filters.updates, highest first. GetAccount is then called once per feed,
            // and only SystemRow results are kept.
            var feedsOrderByRecent = feedsNotSubscribedTo.SetSortOrder(MongoDB.Driver.Builders.SortBy.Descending("filters.updates"));
		    
            var accountsSuggestions = new List<object>();
            foreach (var feed in feedsOrderByRecent)
	        {
                var account = GetAccount(feed["accountId"].AsGuid);
                if(account is SystemRow)
                    accountsSuggestions.Add(account);
	        }
            return accountsSuggestions;
        }
        /// <summary>
        /// Deletes every cached row for the account and then rebuilds them, so between the Remove
        /// and the Inserts, lookups fall back to their default. Source data is the account's
        /// non-deleted activities, both those it created and those it answered, plus the users it
        /// follows. Rows are read only after Calculate.
        /// </summary>
        public void UpdateAccountAffinityCache(Guid accountId)
        {           
            AccountAffinityCache.Remove(MongoDB.Driver.Builders.Query.EQ("parentAccountId", accountId));
            var cache = new MongoAccountAffinityCollection(accountId);
            var activityDocs = Activities.Find(MongoDB.Driver.Builders.Query.And(MongoDB.Driver.Builders.Query.Or(MongoDB.Driver.Builders.Query.EQ("createdBy", accountId),
            MongoDB.Driver.Builders.Query.EQ("answers.createdBy", accountId)),
            MongoDB.Driver.Builders.Query.EQ("deleted", false)));

            foreach (var activityDoc in activityDocs)
                cache.IncludeActivity(activityDoc);

            cache.IncludeFollowingUsers(ListUserFollowingByAccountId(accountId));
            cache.Calculate();

            foreach (var accountAffinityRow in cache.Rows)
            {
                // The affinity is cast to double so it is stored as a BSON double.
                // getCachedAccountAffinity reads it with AsDouble, which throws for other BSON
                // numeric types.
                var cacheDoc = new BsonDocument {
                { "parentAccountId", accountId },
                { "childAccountId", accountAffinityRow.AccountId },
                { "affinity", (double)accountAffinityRow.Affinity }
                };

                AccountAffinityCache.Insert(cacheDoc);
            }
            
        }

        /// <summary>
        /// Returns defaultAffinity when no cache entry exists for the pair or when its affinity is
        /// missing or null. If more than one entry matches, FindOne returns just one of them.
        /// </summary>
        private double getCachedAccountAffinity(Guid parentAccountId, Guid childAccountId, double defaultAffinity)
        {
            var doc = AccountAffinityCache.FindOne(MongoDB.Driver.Builders.Query.And(MongoDB.Driver.Builders.Query.EQ("parentAccountId", parentAccountId),
                                                                            MongoDB.Driver.Builders.Query.EQ("childAccountId", childAccountId)));
            if (doc == null || !doc.ContainsNotNull("affinity"))
            {
                return defaultAffinity;
            }
            else
            {
                return doc["affinity"].AsDouble;
            }
        }

        /// <summary>
        /// Weights the creator's cached affinity by activity type. A Like by an account with no
        /// cache entry scores 1.0 × 1.5 = 1.5, and a Comment with cached affinity 2.0 scores 3.6.
        /// Types without a case get 0, so the cached affinity has no effect for them.
        /// </summary>
        private double getActivityAffinity(Guid currentAccountId, BsonDocument activityDoc)
        {
            double extra;
            switch ((ActivityTypes)activityDoc["type"].AsInt32)
            {
                case ActivityTypes.Comment: extra = 1.8; break;
                case ActivityTypes.Like: extra = 1.5; break;
                case ActivityTypes.Vote: extra = 1.25; break;
                case ActivityTypes.Answer: extra = 1.5; break;
                default: extra = 0; break;
            }
            var affinity = getCachedAccountAffinity(currentAccountId, activityDoc["createdBy"].AsGuid, 1.0);
            return affinity * extra;
        }
        /// <summary>
        /// Any account that is not a SystemRow is cast to UserRow, so any other row type throws
        /// InvalidCastException. Only non-deleted accounts of type "user" that subscribe to the
        /// feed's primary filter are returned.
        /// </summary>
        public List<object> ListUserFollowersByAccountId(Guid accountId)
        {
            var account = GetAccount(accountId);
            Guid feedId;
            if (account is SystemRow)
                feedId = ((SystemRow)account).FeedId;
            else
                feedId = ((UserRow)account).FeedId;

            var primaryFeedFilter = GetPrimaryFeedFilter(feedId);
            var accountsSubscribedToFeed = Accounts.Find(MongoDB.Driver.Builders.Query.And(MongoDB.Driver.Builders.Query.EQ("subscriptions.feedFilterId", primaryFeedFilter.Id),
                                                                            MongoDB.Driver.Builders.Query.EQ("type", "user"),
                                                                            MongoDB.Driver.Builders.Query.EQ("deleted", false)));
            var followers = new List<object>();
            foreach (var accountDoc in accountsSubscribedToFeed)
            {
                followers.Add(getAccountRow(accountDoc));
            }

            return followers;
        }
        public List<UserRow> ListUserFollowersByActivityId(Guid activityId)
        {
            var activitySubs = ListActivitySubscriptions(activityId);
            List<UserRow> followers = new List<UserRow>();

            foreach (var sub in activitySubs)
            {
                // The as cast drops subscribers that do not resolve to a UserRow, such as system
                // accounts, without throwing.
                var account = GetAccount(sub.AccountId) as UserRow;
                if (account != null)
                {
                    followers.Add(account);
                }
            }
            return followers;
            
        }
        /// <summary>
        /// Returns the non-deleted list-kind feed for listId, or null when none matches.
        /// </summary>
        private BsonDocument getListFeedDocument(Guid listId)
        {
            var queryList = new List<MongoDB.Driver.Builders.QueryComplete>();
            queryList.Add(MongoDB.Driver.Builders.Query.EQ("feedKind", "list"));
            queryList.Add(MongoDB.Driver.Builders.Query.EQ("deleted", false));
            queryList.Add(MongoDB.Driver.Builders.Query.EQ("listId", listId));
            return Feeds.FindOne(MongoDB.Driver.Builders.Query.And(queryList.ToArray()));
        }
        private BsonDocument getUserFeedDocument(Guid accountId)
        {
            // The account's own feed is the one its document names.
            var accountDoc = getAccountDoc(accountId);
            // A missing account yields null instead of throwing on the feedId lookup below.
            if (accountDoc == null) return null;
            var queryList = new List<MongoDB.Driver.Builders.QueryComplete>();
            queryList.Add(MongoDB.Driver.Builders.Query.EQ("deleted", false));
            // Only feedId and the deleted flag are matched here; feedKind is not checked.
            queryList.Add(MongoDB.Driver.Builders.Query.EQ("feedId", accountDoc["feedId"].AsGuid));
            return Feeds.FindOne(MongoDB.Driver.Builders.Query.And(queryList.ToArray()));
        }
    }
}
