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
		#region Account lists

		/// <summary>
		/// Lists the accounts of one type in a browse view: All by name, New by creation, MostActive
		/// by posts, MostFollowed by followers, FollowedByMe the accounts whose feeds the current
		/// account follows. Pages are zero-based; rowsTotal counts every match.
		/// </summary>
		private List<BsonDocument> listAccounts(string type, IMongoQuery filter, EntityListViewType view, Guid? currentAccountId, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			var queries = new List<IMongoQuery> { Query.EQ("type", type), Query.EQ("deleted", false) };
			if (filter != null) queries.Add(filter);

			if (view == EntityListViewType.FollowedByMe)
			{
				var feedIds = getFeedsByFeedFilterIds(getAccountSubscribedFeedFilters(currentAccountId.Value)).Select(x => x["feedId"].AsGuid);
				queries.Add(Query.In("feedId", feedIds.ToBsonArray()));
			}

			var cursor = Accounts.Find(Query.And(queries.ToArray()));
			rowsTotal = cursor.Count();

			switch (view)
			{
				case EntityListViewType.New:
					cursor.SetSortOrder(SortBy.Descending("createdUtc"));
					break;
				case EntityListViewType.MostActive:
					cursor.SetSortOrder(SortBy.Descending("accountStats.totalPosts"));
					break;
				case EntityListViewType.MostFollowed:
					cursor.SetSortOrder(SortBy.Descending("accountStats.totalFollowed"));
					break;
				default:
					cursor.SetSortOrder(type == "user" ? SortBy.Ascending("lastName", "firstName") : SortBy.Ascending("name"));
					break;
			}

			if (pagingSize.HasValue)
			{
				cursor.Skip = pagingSize.Value * (currentPage ?? 0);
				cursor.Limit = pagingSize.Value;
			}

			return cursor.ToList();
		}

		private List<SystemRow> listSystems(EntityListViewType view, Guid? currentAccountId, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			return listAccounts("system", null, view, currentAccountId, out rowsTotal, pagingSize, currentPage).Select(getSystemRow).ToList();
		}

		public List<SystemRow> ListSystemsAll(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listSystems(EntityListViewType.All, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<SystemRow> ListSystemsByNew(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listSystems(EntityListViewType.New, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<SystemRow> ListSystemsByMostActive(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listSystems(EntityListViewType.MostActive, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<SystemRow> ListSystemsByMostFollowed(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listSystems(EntityListViewType.MostFollowed, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<SystemRow> ListSystemsByFollowedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listSystems(EntityListViewType.FollowedByMe, currentAccountId, out rowsTotal, pagingSize, currentPage);
		}

		#endregion
	}
}
