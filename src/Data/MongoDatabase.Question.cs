/*
 * Lists question activities from the current account's own feed. Variants cover unanswered,
 * uncategorized, authored-by and followed questions, each paged backward from a sequence or
 * forward from one. Every public method forwards to one private builder. That builder takes up to
 * pageSize delivered activity ids from the account's primary feed filter, then narrows them to
 * undeleted questions matching the variant's extra clauses. The uncategorized variant also removes
 * every activity id that appears in any list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {

        /// <summary>
        /// Get list of questions based on filters
        /// </summary>
        private MessageQueryResults listQuestions(Guid currentAccountId, Int32 pageSize, Int64? beforeSequence, Int64? afterRowIndex, QuestionQuery queryType, Guid? accountId = null)
        {
            var accountDoc = getAccountDoc(currentAccountId);
            var feedDoc = getFeedDoc(accountDoc["feedId"].AsGuid);
            var primaryFeedFilterDoc = getPrimaryFeedFilterDoc(feedDoc);
            // The page size is applied to deliveries before any question filtering, so a page can
            // hold fewer than pageSize rows: if 20 deliveries contain 5 questions, only 5 rows
            // return and no further deliveries are fetched.
            var activityIds = getDeliveredActivityIdsByFeedFilterId(primaryFeedFilterDoc["feedFilterId"].AsGuid, pageSize, beforeSequence, afterRowIndex);

            if (queryType == QuestionQuery.Uncategorized)
            {
                // Exclude activities that are in a list.
                var taggedActivityIds = getAllTaggedActivityIds();
                // Where is lazy, so the exclusion is only evaluated when the ids are turned into a
                // BSON array for the activity query below.
                activityIds = activityIds.Where(x => !taggedActivityIds.Contains(x));
            }

            // The In clause confines results to the ids gathered above, so nothing outside the
            // delivered page can appear.
            var queries = new List<QueryComplete> { Query.In("activityId", activityIds.ToBsonArray()), Query.EQ("type", ActivityTypes.Question), Query.EQ("deleted", false) };

            // Apply "no undeleted answers" only for the Unanswered queryType.
            if (queryType == QuestionQuery.Unanswered)
            {
                // An activity counts as unanswered when it has no answers field or an empty
                // answers array. It also counts when no answer element has deleted equal to false;
                // MongoDB matches NE on an array path only when no element equals the value.
                queries.Add(Query.Or(Query.Exists("answers", false), Query.Size("answers", 0), Query.NE("answers.deleted", false)));
            }
            // Apply "createdBy==accountId" only for the ByAccount queryType
            else if (queryType == QuestionQuery.ByAccount && accountId.HasValue)
            {
                // Without an accountId the ByAccount variant adds no author clause and returns the
                // same rows as the plain question list.
                queries.Add(Query.EQ("createdBy", accountId.Value));
            }

            // Apply "subscriptions==accountId" only for the Followed queryType
            if (queryType == QuestionQuery.Followed && accountId.HasValue)
            {
                // Equality against an array field matches when accountId is any element of
                // subscriptions.
                queries.Add(Query.EQ("subscriptions", accountId.Value));
            }

            // Rows sort descending by sequence, so when paging backwards the rows nearest the
            // cursor come first.
            var activities = Activities.Find(Query.And(queries.ToArray())).SetLimit(pageSize);
            // Descending order is applied to forward pages too, although their delivery ids were
            // gathered in ascending order.
            activities.SetSortOrder(SortBy.Descending("sequence"));

            return getMessageQueryResultsFromDocuments(activities);
        }

        // Ids of all activities that are in a list.
        private IEnumerable<Guid> getAllTaggedActivityIds()
        {
            var lists = Lists.Find(Query.NE("activities.activityId", BsonNull.Value));
            // OfType drops any activities element that is not a document, and Distinct collapses
            // an activity found in several lists to one id.
            return lists.SelectMany(x => x["activities"].AsBsonArray.OfType<BsonDocument>().Select(y => y["activityId"].AsGuid)).Distinct();
        }

        /// <summary>
        /// Previous variants pass the cursor as beforeSequence, giving deliveries at or below it,
        /// newest first.
        /// </summary>
        public MessageQueryResults ListPreviousQuestions(Guid currentAccountId, Int32 pageSize, Int64? beforeSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, beforeSequence, null, QuestionQuery.None);
        }

        /// <summary>
        /// Recent variants pass the cursor as afterRowIndex, giving deliveries at or above it,
        /// taken oldest first before the limit.
        /// </summary>
        public MessageQueryResults ListRecentQuestions(Guid currentAccountId, Int32 pageSize, Int64? afterSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, null, afterSequence, QuestionQuery.None);
        }

        public MessageQueryResults ListPreviousUnansweredQuestions(Guid currentAccountId, Int32 pageSize, Int64? beforeSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, beforeSequence, null, QuestionQuery.Unanswered);
        }

        public MessageQueryResults ListRecentUnansweredQuestions(Guid currentAccountId, Int32 pageSize, Int64? afterSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, null, afterSequence, QuestionQuery.Unanswered);
        }

        public MessageQueryResults ListPreviousUncategorizedQuestions(Guid currentAccountId, Int32 pageSize, Int64? beforeSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, beforeSequence, null, QuestionQuery.Uncategorized);
        }

        public MessageQueryResults ListRecentUncategorizedQuestions(Guid currentAccountId, Int32 pageSize, Int64? afterSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, null, afterSequence, QuestionQuery.Uncategorized);
        }

        /// <summary>
        /// accountId selects the author to match, while currentAccountId still chooses whose feed
        /// supplies the candidate activities.
        /// </summary>
        public MessageQueryResults ListRecentQuestionsByAccount(Guid accountId, Guid currentAccountId, Int32 pageSize, Int64? afterSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, null, afterSequence, QuestionQuery.ByAccount, accountId);
        }

        public MessageQueryResults ListPreviousQuestionsByAccount(Guid accountId, Guid currentAccountId, Int32 pageSize, Int64? beforeSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, beforeSequence, null, QuestionQuery.ByAccount, accountId);
        }

        public MessageQueryResults ListPreviousFollowedQuestionsByAccount(Guid accountId, Guid currentAccountId, Int32 pageSize, Int64? beforeSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, beforeSequence, null, QuestionQuery.Followed, accountId);
        }

        public MessageQueryResults ListRecentFollowedQuestionsByAccount(Guid accountId, Guid currentAccountId, Int32 pageSize, Int64? afterSequence = null)
        {
            return listQuestions(currentAccountId, pageSize, null, afterSequence, QuestionQuery.Followed, accountId);
        }
    }
}
