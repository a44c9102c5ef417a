using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using Nordetra.Data;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{
		/// <summary>
		/// The feed document with this feed id; throws ItemNotFoundException when there is none.
		/// </summary>
		private BsonDocument getFeedDoc(Guid feedId)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("feedId", feedId));
			if (feedDoc == null) throw new ItemNotFoundException("Feed not found");
			return feedDoc;
		}

		/// <summary>
		/// The filter documents embedded in a feed document.
		/// </summary>
		private List<BsonDocument> getFeedFilters(BsonDocument feedDoc)
		{
			return feedDoc.Contains("filters") ? feedDoc["filters"].AsBsonArray.Select(x => x.AsBsonDocument).ToList() : new List<BsonDocument>();
		}

		/// <summary>
		/// The filter document of a feed with this feed filter id; throws ItemNotFoundException when there is none.
		/// </summary>
		private BsonDocument getFeedFilter(BsonDocument feedDoc, Guid feedFilterId)
		{
			var filterDoc = getFeedFilters(feedDoc).FirstOrDefault(x => x["feedFilterId"].AsGuid == feedFilterId);
			if (filterDoc == null) throw new ItemNotFoundException("Feed filter not found");
			return filterDoc;
		}

		/// <summary>
		/// The feed document that holds this feed filter; throws ItemNotFoundException when there is none.
		/// </summary>
		private BsonDocument getFeedByFeedFilterId(Guid feedFilterId)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("filters.feedFilterId", feedFilterId));
			if (feedDoc == null) throw new ItemNotFoundException("Feed filter not found");
			return feedDoc;
		}

		/// <summary>
		/// The feed documents that hold any of these feed filters.
		/// </summary>
		private IEnumerable<BsonDocument> getFeedsByFeedFilterIds(IEnumerable<Guid> feedFilterIds)
		{
			return Feeds.Find(Query.In("filters.feedFilterId", feedFilterIds.ToBsonArray()));
		}

		/// <summary>
		/// One page of rows held in memory, from page zero, with the total before paging.
		/// </summary>
		private static List<T> pageRows<T>(List<T> rows, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			rowsTotal = rows.Count;
			return pagingSize.HasValue ? rows.Skip(pagingSize.Value * (currentPage ?? 0)).Take(pagingSize.Value).ToList() : rows;
		}

		/// <summary>
		/// The feed filters the account's subscriptions follow.
		/// </summary>
		private IEnumerable<Guid> getAccountSubscribedFeedFilters(Guid accountId)
		{
			var accountDoc = Accounts.FindOne(Query.EQ("accountId", accountId));
			if (accountDoc == null || !accountDoc.Contains("subscriptions")) return new List<Guid>();
			return accountDoc["subscriptions"].AsBsonArray.Select(x => x["feedFilterId"].AsGuid).ToList();
		}
	}
}
