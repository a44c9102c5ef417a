/*
 * Turns an account's feed into a page of activity results. The account document names its feed,
 * and the feed's primary filter selects the delivery records to read. The delivered activity ids
 * are then loaded as activity documents and converted into results. One query builder handles
 * paging for every caller: it moves forward from a row index or backward from a sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        public MessageQueryResults ListSubscribedMessagesForAccount(Guid accountId, Guid currentAccountId, Int32 pageSize, Int64? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All, String taskFilter = "", String tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            var accountDoc = getAccountDoc(accountId);
            var feedDoc = getFeedDoc(accountDoc["feedId"].AsGuid);
            var primaryFeedFilter = getPrimaryFeedFilter(feedDoc);
            // Only pageSize and afterRowIndex shape this page; beforeSequence is passed as null,
            // so without afterRowIndex the newest deliveries are returned.
            var activityIds = getDeliveredActivityIdsByFeedFilterId(primaryFeedFilter.Id, pageSize, null, afterRowIndex);

            return getMessageQueryResultsFromDocuments(getActivityDocsByIds(activityIds, null));
        }

        private IEnumerable<Guid> getDeliveredActivityIdsByFeedFilterId(Guid feedFilterId, Int32? pageSize = null, Int64? beforeSequence = null, Int64? afterRowIndex = null)
        {
            return getDeliveredActivityIdsByFeedFilterIds(new List<Guid> { feedFilterId }, pageSize, beforeSequence, afterRowIndex);
        }

        private IEnumerable<Guid> getDeliveredActivityIdsByFeedFilterIds(IEnumerable<Guid> feedFilterIds, Int32? pageSize = null, Int64? beforeSequence = null, Int64? afterRowIndex = null)
        {
            var queries = new List<QueryComplete> { (QueryComplete)Query.In("feedFilterId", feedFilterIds.ToBsonArray()) };

            if (afterRowIndex.HasValue)
            {
                // When afterRowIndex is set it takes precedence over beforeSequence; both bounds
                // are inclusive, so the delivery at the cursor value itself matches.
                queries.Add((QueryComplete)Query.GTE("sequence", afterRowIndex.Value));
            }
            else if (beforeSequence.HasValue)
            {
                queries.Add((QueryComplete)Query.LTE("sequence", beforeSequence.Value));
            }

            var deliveries = ActivityDeliveries.Find(Query.And(queries.ToArray()));

            if (pageSize.HasValue)
            {
                deliveries.SetLimit(pageSize.Value);
            }

            // Sorting is ascending only when afterRowIndex decided the filter, so the limit keeps
            // the deliveries nearest the cursor.
            if (afterRowIndex.HasValue)
            {
                deliveries.SetSortOrder(SortBy.Ascending("sequence"));
            }
            else
            {
                deliveries.SetSortOrder(SortBy.Descending("sequence"));
            }

            // Distinct runs after the limit, so duplicate deliveries of one activity leave fewer
            // than pageSize ids; a limit of 10 holding two rows for the same activity yields 9
            // ids.
            return deliveries.Select(x => x["activityId"].AsGuid).Distinct();
        }
    }
}
