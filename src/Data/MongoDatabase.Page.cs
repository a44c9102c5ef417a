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
        private IMongoQuery listPageFollowingByAccountIdQuery(Guid accountId, Boolean ownFeed, Guid? entityTypeId)
        {
            // This search is built in stages. It starts by getting all feedFilterIds of the account's
            // subscriptions. It then maps the feedIds of the pages to their pageIds.
            // Finally it queries the feeds collection using the $in field search operator against the known
            // feedFilterIds and page feedIds.

            // Get all subscribed feedFilterIds
            var feedFilterIds = getAccountSubscribedFeedFilters(accountId);

            // A null query passed to Find matches every page, so on the account's own feed
            // browsability is not checked.
            IMongoQuery query = null;

            // If this is not my feed, only return browsable pages.
            if (!ownFeed) query = Query.EQ("isBrowsable", true);

            // Get all page feedIds
            var pageFeedIds = Pages.Find(query).ToDictionary(x => x["feedId"].AsGuid, x => x["pageId"].AsGuid);

            // Build a query that searches based upon the earlier results set.
            var queries = new List<IMongoQuery>()
            {
                Query.EQ("deleted", false),
                Query.In("filters.feedFilterId", feedFilterIds.ToBsonArray()),
                Query.In("feedId", pageFeedIds.Keys.ToBsonArray())
            };

            // Add entityTypeId only if one was provided.
            if (entityTypeId.HasValue) queries.Add(Query.EQ("entityTypeId", entityTypeId.Value));

            // Every feedId returned here was constrained to pageFeedIds.Keys, so the dictionary
            // lookup below cannot miss.
            var pageIds = Feeds.Find(Query.And(queries.ToArray())).Select(x => x["feedId"].AsGuid);

            // If there are no subscriptions or no matches, this becomes an $in over an empty array
            // and matches no pages.
            return Query.In("pageId", pageIds.Select(x => pageFeedIds[x]).ToBsonArray());
        }

        public List<PageInviteRow> ListPageInvitesByAccountId(Guid accountId)
        {
            var pageInvites =
                PageInvites.Find(Query.EQ("accountId", accountId))
                .Select(x => getPageInviteRow(x))
                .ToList();

            return pageInvites;
        }

        public List<PageInviteRow> ListPageInvitesByPageId(Guid pageId)
        {
            return PageInvites.Find(Query.EQ("pageId", pageId)).Select(x => getPageInviteRow(x)).ToList();
        }

        /// <summary>
        /// currentPage is zero-based and is only used when pagingSize is set. For example,
        /// pagingSize 20 and currentPage 2 skip 40 rows and return up to 20.
        /// </summary>
        public List<PageQueryRow> ListPages(Guid currentAccountId, out Int32 rowsTotal, Int32? pagingSize, Int32? currentPage, String view = "all")
        {
            if (String.IsNullOrEmpty(view))
                view = "all"; // Default if unspecified.

            IMongoQuery query = null;

            // The view name is compared case-insensitively. Any name outside the five known ones
            // is rejected before a query is run.
            if (String.Compare(view, "all", StringComparison.InvariantCultureIgnoreCase) != 0 &&
               String.Compare(view, "new-pages", StringComparison.InvariantCultureIgnoreCase) != 0 &&
               String.Compare(view, "followed-by-me", StringComparison.InvariantCultureIgnoreCase) != 0 &&
               String.Compare(view, "most-updates", StringComparison.InvariantCultureIgnoreCase) != 0 &&
               String.Compare(view, "most-followed", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                throw new NotSupportedException("Unknown view.");
            }

            // Compose query
            if (String.Compare(view, "followed-by-me", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                query = listPageFollowingByAccountIdQuery(currentAccountId, true, null);
            }

            // The total is counted with the same filter before skip and limit are applied, so it
            // reflects every matching page, not just the current slice.
            rowsTotal = (Int32)Pages.Count(query);

            var docs = Pages.Find(query);

            if (pagingSize.HasValue)
            {
                docs.SetLimit(pagingSize.Value);
                if (currentPage.HasValue)
                {
                    docs.SetSkip(pagingSize.Value * currentPage.Value);
                }
            }

            // Sort order can be set after limit and skip because the cursor has not been
            // enumerated yet. The views "all" and "followed-by-me" keep the server's natural
            // order.
            if (String.Compare(view, "new-pages", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                docs.SetSortOrder(SortBy.Descending("createdUtc"));
            }
            else if (String.Compare(view, "most-updates", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                docs.SetSortOrder(SortBy.Descending("updates"));
            }
            else if (String.Compare(view, "most-followed", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                docs.SetSortOrder(SortBy.Descending("followers"));
            }

            return docs.Select(x => getPageQueryRow(x)).ToList();
        }

        /// <summary>
        /// List pages suggestions for a particular account
        /// </summary>
        /// <remarks>
        /// Returns pages whose feed filters the specified account is not subscribed to.
        /// </remarks>
        public List<PageRow> ListPageSuggestions(Guid accountId)
        {
            // All feedFilterIds of the account's subscriptions
            var feedFilterIds = getAccountSubscribedFeedFilters(accountId);

            // Only page feeds that have a pageId are kept. The pages come out ordered by their
            // filters' update counts, highest first.
            var docs = Feeds.Find(Query.And(
                Query.NotIn("filters.feedFilterId", feedFilterIds.ToBsonArray()),
                Query.EQ("feedKind", "page"),
                Query.EQ("deleted", false),
                Query.NE("pageId", BsonNull.Value)))
                .SetSortOrder(SortBy.Descending("filters.updates"));

            // This calls GetPage once per feed, so it makes one extra lookup per suggestion.
            return docs.Select(x => GetPage(x["pageId"].AsGuid)).ToList();
        }

        public List<PageQueryRow> ListPagesWithPermission(Guid accountId)
        {
            // Get groups by account
            var groupIds = listGroupsByAccount(accountId).Select(x => x["groupId"].AsGuid);

            // First get the page feeds
            var docs = Feeds.Find(Query.And(
                Query.EQ("feedKind", "page"),
                Query.EQ("deleted", false),
                Query.Or(
                    Query.In("allowedGroups", groupIds.ToBsonArray()),
                    Query.EQ("allowedAccounts.accountId", accountId),
                    Query.In("filters.allowedGroups", groupIds.ToBsonArray()),
                    Query.EQ("filters.allowedAccounts.accountId", accountId))));

            // A page is included if the account has access through a group or directly, on either
            // the feed itself or any of its filters.
            var pages = new List<PageQueryRow>();

            foreach (var doc in docs)
            {
                // Get primary filter
                var primaryFeedFilterDoc = getPrimaryFeedFilterDoc(doc);
                // Follower and update counts come from the primary filter only, and both must be
                // stored as 32-bit integers.
                pages.Add(new PageQueryRow(GetPage(doc["pageId"].AsGuid), primaryFeedFilterDoc["followers"].AsInt32, primaryFeedFilterDoc["updates"].AsInt32));
            }

            return pages;
        }
    }
}
