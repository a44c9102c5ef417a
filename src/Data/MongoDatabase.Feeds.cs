/*
 * Reads and updates feeds, feed filters, feed views, pages, lists, domain security and
 * direct-message deliveries in MongoDB. Most listings run a broad query and then filter, count and
 * sort in memory. Page access is checked through GetFeedAccountAccessLevel, which resolves the
 * feed's primary filter to its domain-security document and compares levels, where a lower
 * non-zero number means wider access. Direct messages sit inside conversation documents, while a
 * separate directMessageDeliveries collection holds one record per message and account.
 * undeliveredMemberIds compares the two to find members still waiting for a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Data;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{
		#region Collections

		private MongoCollection<BsonDocument> DirectMessageDeliveries {
			get {
				// The collection is looked up by name on each access, and no handle is cached.
				return _database.GetCollection("directMessageDeliveries");
			}
		}

		#endregion

		#region Feeds, filters and views

		public FeedRow GetFeed(Guid id, bool? ignoreDeleted = null)
		{
			// Only an explicit false includes deleted feeds. Both null and true leave out feeds
			// marked deleted.
			var query = ignoreDeleted == false ? Query.EQ("feedId", id) : Query.And(Query.EQ("feedId", id), Query.EQ("deleted", false));
			var feedDoc = Feeds.FindOne(query);
			return feedDoc == null ? null : getFeedRow(feedDoc);
		}

		public FeedFilterRow GetFeedFilter(Guid id)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("filters.feedFilterId", id));
			// A filter is stored inside its feed document, so the feed is found through the nested
			// filters.feedFilterId field and the matching filter is then picked out of it.
			return feedDoc == null ? null : getFeedFilterRow(getFeedFilter(feedDoc, id), feedDoc["feedId"].AsGuid);
		}

		public FeedViewRow GetFeedView(Guid id)
		{
			return getFeedViewRow(FeedViews.FindOne(Query.EQ("feedViewId", id)));
		}

		public FeedRow GetParentFeed(Guid feedId)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("feedId", feedId));
			if (feedDoc == null || !feedDoc.ContainsNotNull("parentFeedId")) return null;
			// This goes through GetFeed with its default, so a parent marked deleted gives null.
			return GetFeed(feedDoc["parentFeedId"].AsGuid);
		}

		/// <summary>
		/// The widest access (the lowest non-zero level) the account holds on the feed's primary
		/// filter, itself or through its groups; AccessLevel.None when it holds none.
		/// </summary>
		public int GetFeedAccountAccessLevel(Guid feedId, Guid accountId)
		{
			var filter = getPrimaryFeedFilter(Feeds.FindOne(Query.EQ("feedId", feedId)));
			// A missing primary filter or domain-security document means no access.
			var domainSecurityDoc = filter == null ? null : getDomainSecurityDoc(filter.DomainSecurityId);
			if (domainSecurityDoc == null) return (int)AccessLevel.None;
			var groupIds = listGroupsByAccount(accountId).Select(x => x["groupId"].AsGuid).ToList();
			// Direct account entries and entries for any group the account belongs to are pooled,
			// and entries of level 0 are dropped before the minimum. For example, a direct level 3
			// and a group level 2 give 2.
			var levels = domainSecurityAccounts(domainSecurityDoc).Where(x => x.Item1 == accountId).Select(x => x.Item2)
				.Concat(domainSecurityGroups(domainSecurityDoc).Where(x => groupIds.Contains(x.Item1)).Select(x => x.Item2))
				.Where(x => x != 0).ToList();
			return levels.Count == 0 ? (int)AccessLevel.None : levels.Min();
		}

		public bool FeedViewHasFeed(Guid feedViewId, Guid feedFilterId)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("filters.feedFilterId", feedFilterId));
			var members = new List<IMongoQuery> { Query.EQ("feedFilters.feedFilterId", feedFilterId) };
			// A view holds the filter either by listing the filter itself or by listing its whole
			// feed. When no feed holds the filter, only the direct listing is checked.
			if (feedDoc != null) members.Add(Query.EQ("feeds.feedId", feedDoc["feedId"].AsGuid));
			return FeedViews.Count(Query.And(Query.EQ("feedViewId", feedViewId), Query.Or(members.ToArray()))) > 0;
		}

		public List<FeedViewRow> ListFeedViewsByType(Guid accountId, int type)
		{
			return FeedViews.Find(Query.And(Query.EQ("accountId", accountId), Query.EQ("type", type))).Select(getFeedViewRow).ToList();
		}

		/// <summary>
		/// The accounts whose views of this type hold the feed filter.
		/// </summary>
		public List<Guid> ListFeedViewMemberAccountIds(Guid feedFilterId, FeedViewType feedViewType)
		{
			// One account can have several views of the type holding the filter, hence Distinct.
			return FeedViews.Find(Query.And(Query.EQ("type", (int)feedViewType), Query.EQ("feedFilters.feedFilterId", feedFilterId)))
				.Select(x => x["accountId"].AsGuid).Distinct().ToList();
		}

		/// <summary>
		/// Marks a group's suggested view as forced and subscribes the group's members to its feeds.
		/// </summary>
		public void ForceSuggestedFeed(Guid feedViewId)
		{
			var result = FeedViews.Update(Query.EQ("feedViewId", feedViewId), Update.Set("forced", true), SafeMode.True);
			// The update doubles as an existence check, so the view is read back only after it is
			// known to exist.
			if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
			var view = FeedViews.FindOne(Query.EQ("feedViewId", feedViewId));
			// A view with no group is only marked as forced, and no one is subscribed.
			if (!view.ContainsNotNull("groupId")) return;
			// A group with no members, including a null result, leaves nothing more to do. Each
			// member is handed to ForceSuggestedFeedsForAccount.
			foreach (var member in getGroupMembers(view["groupId"].AsGuid) ?? new List<BsonDocument>())
				ForceSuggestedFeedsForAccount(member["accountId"].AsGuid);
		}

		#endregion

		#region Feed hierarchy

		private IEnumerable<BsonDocument> childFeedDocs(Guid feedId)
		{
			// Child feeds marked deleted are always left out of the hierarchy methods below.
			return Feeds.Find(Query.And(Query.EQ("parentFeedId", feedId), Query.EQ("deleted", false)));
		}

		private int feedUpdates(BsonDocument feedDoc)
		{
			// The activity of a feed is the sum of the updates counters on all its filters, and a
			// filter without the field adds 0.
			return getFeedFilters(feedDoc).Sum(x => x.ContainsNotNull("updates") ? x["updates"].ToInt32() : 0);
		}

		/// <summary>
		/// The child feeds of one entity type with the most updates first.
		/// </summary>
		public List<FeedRow> ListTopFeedChildren(Guid feedId, Guid entityTypeId, int count)
		{
			// Every child feed is expected to carry entityTypeId. The count is applied after
			// sorting, so the busiest children are the ones kept.
			return childFeedDocs(feedId).Where(x => x["entityTypeId"].AsGuid == entityTypeId)
				.OrderByDescending(feedUpdates).Take(count).Select(getFeedRow).ToList();
		}

		public Dictionary<EntityTypeRow, long> ListChildrenByEntityType(Guid feedId)
		{
			var result = new Dictionary<EntityTypeRow, long>();
			foreach (var group in childFeedDocs(feedId).GroupBy(x => x["entityTypeId"].AsGuid))
			{
				var entityType = GetEntityType(group.Key);
				// Entity types that GetEntityType cannot find are skipped, so their children are
				// not counted anywhere.
				if (entityType != null) result[entityType] = group.Count();
			}
			return result;
		}

		public List<FeedRow> ListFeedSubscribedChildren(Guid feedId, Guid accountId)
		{
			var subscribed = new HashSet<Guid>(getAccountSubscribedFeedFilters(accountId));
			// A child is included when any one of its filters is among the account's
			// subscriptions.
			return childFeedDocs(feedId).Where(x => getFeedFilters(x).Any(f => subscribed.Contains(f["feedFilterId"].AsGuid))).Select(getFeedRow).ToList();
		}

		#endregion

		#region Pages

		private PageQueryRow getPageQueryRowWithCounts(BsonDocument pageDoc)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("feedId", pageDoc["feedId"].AsGuid));
			// Each page costs a feed lookup and a follower count. A page whose feed is missing
			// gets an empty filter list and zero updates.
			var feedFilterIds = feedDoc == null ? new List<Guid>() : getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid).ToList();
			return new PageQueryRow(getPageRow(pageDoc), getUserFollowerCount(feedFilterIds), feedDoc == null ? 0 : feedUpdates(feedDoc));
		}

		/// <summary>
		/// Browsable pages that are not deleted, in a browse view, paged from zero.
		/// </summary>
		private List<PageQueryRow> listPages(EntityListViewType view, Guid? currentAccountId, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			// In MongoDB, $ne true also matches documents with no deleted field, so pages that
			// were never flagged still count as live.
			var queries = new List<IMongoQuery> { Query.EQ("isBrowsable", true), Query.NE("deleted", true) };
			if (view == EntityListViewType.FollowedByMe)
			{
				// FollowedByMe requires currentAccountId, because .Value throws on null.
				var feedIds = getFeedsByFeedFilterIds(getAccountSubscribedFeedFilters(currentAccountId.Value)).Select(x => x["feedId"].AsGuid);
				queries.Add(Query.In("feedId", feedIds.ToBsonArray()));
			}
			// Counts are worked out for every matching page before the owner filter and the sort,
			// since both read them.
			IEnumerable<PageQueryRow> rows = Pages.Find(Query.And(queries.ToArray())).Select(getPageQueryRowWithCounts).ToList();
			if (view == EntityListViewType.OwnedByMe)
				rows = rows.Where(x => GetFeedAccountAccessLevel(x.PageRow.FeedId, currentAccountId.Value) == (int)AccessLevel.Owner);

			switch (view)
			{
				case EntityListViewType.New: rows = rows.OrderByDescending(x => x.PageRow.CreatedUtc); break;
				case EntityListViewType.MostActive: rows = rows.OrderByDescending(x => x.Updates); break;
				case EntityListViewType.MostFollowed: rows = rows.OrderByDescending(x => x.Followers); break;
				// All, FollowedByMe and OwnedByMe sort by name, ignoring case.
				default: rows = rows.OrderBy(x => x.PageRow.Name, StringComparer.OrdinalIgnoreCase); break;
			}

			// Paging is applied only after the full list has been filtered and sorted, and
			// pageRows reports the total through rowsTotal.
			return pageRows(rows.ToList(), out rowsTotal, pagingSize, currentPage);
		}

		public List<PageQueryRow> ListPagesAll(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listPages(EntityListViewType.All, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<PageQueryRow> ListPagesByNew(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listPages(EntityListViewType.New, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<PageQueryRow> ListPagesByMostActive(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listPages(EntityListViewType.MostActive, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<PageQueryRow> ListPagesByMostFollowed(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listPages(EntityListViewType.MostFollowed, null, out rowsTotal, pagingSize, currentPage);
		}

		public List<PageQueryRow> ListPagesByFollowedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listPages(EntityListViewType.FollowedByMe, currentAccountId, out rowsTotal, pagingSize, currentPage);
		}

		public List<PageQueryRow> ListPagesByOwnedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return listPages(EntityListViewType.OwnedByMe, currentAccountId, out rowsTotal, pagingSize, currentPage);
		}

		/// <summary>
		/// Pages whose name starts with the phrase, among those whose feeds pass the filter; those
		/// the account may not view are left out when an account is given.
		/// </summary>
		private List<PageRow> findPages(Func<BsonDocument, bool> feedFilter, Guid? accountId, string phrase, Guid? entityTypeId, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			var queries = new List<IMongoQuery> { Query.NE("deleted", true) };
			// The phrase is trimmed before the prefix match, and a blank phrase matches every page
			// name.
			if (!string.IsNullOrWhiteSpace(phrase)) queries.Add(getStartsWithQuery("name", phrase.Trim()));
			var rows = Pages.Find(Query.And(queries.ToArray())).Where(page =>
			{
				var feedDoc = Feeds.FindOne(Query.EQ("feedId", page["feedId"].AsGuid));
				// Each page loads its feed. A page whose feed is missing is dropped, and so is one
				// outside the feed predicate or the entity type.
				return feedDoc != null && feedFilter(feedDoc)
					&& (!entityTypeId.HasValue || feedDoc["entityTypeId"].AsGuid == entityTypeId.Value)
					&& (!accountId.HasValue || GetFeedAccountAccessLevel(page["feedId"].AsGuid, accountId.Value) <= (int)AccessLevel.Viewer);
			}).OrderBy(x => x["name"].AsString, StringComparer.OrdinalIgnoreCase).Select(getPageRow).ToList();
			return pageRows(rows, out rowsTotal, pagingSize, currentPage);
		}

		private HashSet<Guid> systemFeedIds()
		{
			// System pages are recognised by their feed's parent being the feed of a non-deleted
			// account of type "system".
			return new HashSet<Guid>(Accounts.Find(Query.And(Query.EQ("type", "system"), Query.EQ("deleted", false))).Select(x => x["feedId"].AsGuid));
		}

		public List<PageRow> FindSystemPages(Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId = null, int? pagingSize = null, int? currentPage = null, Guid? entityTypeId = null)
		{
			var systems = systemFeedIds();
			return findPages(feed => feed.ContainsNotNull("parentFeedId") && systems.Contains(feed["parentFeedId"].AsGuid), accountId, phrase, entityTypeId, out rowsTotal, pagingSize, currentPage);
		}

		public List<PageRow> FindChildPages(Guid feedId, Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId = null, int? pagingSize = null, int? currentPage = null, Guid? entityTypeId = null)
		{
			return findPages(feed => feed.ContainsNotNull("parentFeedId") && feed["parentFeedId"].AsGuid == feedId, accountId, phrase, entityTypeId, out rowsTotal, pagingSize, currentPage);
		}

		/// <summary>
		/// The pages the account follows; with systemPages set, only the pages under system feeds,
		/// or only the others.
		/// </summary>
		public List<PageRow> ListPageFollowingByAccountId(Guid accountId, bool ownFeed, bool? systemPages)
		{
			var systems = systemFeedIds();
			// A null systemPages keeps every followed feed. Otherwise a feed is kept when whether
			// it lies under a system feed equals systemPages.
			var feeds = getFeedsByFeedFilterIds(getAccountSubscribedFeedFilters(accountId))
				.Where(feed => systemPages == null || (feed.ContainsNotNull("parentFeedId") && systems.Contains(feed["parentFeedId"].AsGuid)) == systemPages.Value)
				.Select(feed => feed["feedId"].AsGuid);
			return Pages.Find(Query.And(Query.In("feedId", feeds.ToBsonArray()), Query.NE("deleted", true))).Select(getPageRow).ToList();
		}

		#endregion

		#region Lists and followers

		public List<ListRow> ListListsAll(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			// Guid.Empty stands for no current account. The string passed on selects the ListLists
			// view and sort.
			return ListLists(Guid.Empty, out rowsTotal, "all", pagingSize, currentPage);
		}

		public List<ListRow> ListListsByNew(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return ListLists(Guid.Empty, out rowsTotal, "new-tags", pagingSize, currentPage);
		}

		public List<ListRow> ListListsByMostActive(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return ListLists(Guid.Empty, out rowsTotal, "most-updates", pagingSize, currentPage);
		}

		public List<ListRow> ListListsByMostFollowed(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return ListLists(Guid.Empty, out rowsTotal, "most-followed", pagingSize, currentPage);
		}

		public List<ListRow> ListListsByFollowedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			return ListLists(currentAccountId, out rowsTotal, "followed-by-me", pagingSize, currentPage);
		}

		public List<object> ListUserFollowersByFeedFilterId(Guid feedFilterId)
		{
			return Accounts.Find(getUserFollowerQuery(new[] { feedFilterId })).Select(x => (object)getUserRow(x)).ToList();
		}

		#endregion

		#region Domain security

		public void UpdateDomainSecurity(Guid id, Guid? domainSecurityProviderId)
		{
			// Only the provider id is replaced. ItemNotFoundException is thrown when no
			// domain-security document has this id.
			var result = DomainSecurity.Update(Query.EQ("domainSecurityId", id), Update.Set("domainSecurityProviderId", optional(domainSecurityProviderId)), SafeMode.True);
			if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
		}

		/// <summary>
		/// Drops the account and group entries that deny access (AccessLevel.None).
		/// </summary>
		public void DeleteDeniedDomainSecurityAssociations(Guid id)
		{
			// Both arrays are pulled in one update, so one call clears every denying account and
			// group entry. No error is raised when the id matches nothing.
			DomainSecurity.Update(Query.EQ("domainSecurityId", id),
				Update.Pull("accounts", Query.EQ("accessLevel", (int)AccessLevel.None)).Pull("groups", Query.EQ("accessLevel", (int)AccessLevel.None)));
		}

		#endregion

		#region Direct message deliveries

		private static DirectMessageDeliveryRow getDirectMessageDeliveryRow(BsonDocument doc)
		{
			// A null document gives a null row, which is how GetDirectMessageDelivery reports a
			// missing delivery.
			return doc == null ? null : new DirectMessageDeliveryRow(doc["directMessageDeliveryId"].AsGuid, doc["directMessageId"].AsGuid, optionalString(doc, "via"), doc["accountId"].AsGuid);
		}

		public void CreateDirectMessageDelivery(DirectMessageDeliveryRow row)
		{
			// createdUtc is stamped with this machine's clock at insert time.
			DirectMessageDeliveries.Insert(new BsonDocument
			{
				{ "directMessageDeliveryId", row.Id }, { "directMessageId", row.DirectMessageId }, { "via", optional(row.Via) }, { "accountId", row.AccountId }, { "createdUtc", DateTime.UtcNow },
			});
		}

		public DirectMessageDeliveryRow GetDirectMessageDelivery(Guid directMessageId, Guid accountId)
		{
			return getDirectMessageDeliveryRow(DirectMessageDeliveries.FindOne(Query.And(Query.EQ("directMessageId", directMessageId), Query.EQ("accountId", accountId))));
		}

		public List<DirectMessageDeliveryRow> ListDirectMessageDeliveries(Guid directMessageId)
		{
			return DirectMessageDeliveries.Find(Query.EQ("directMessageId", directMessageId)).Select(getDirectMessageDeliveryRow).ToList();
		}

		/// <summary>
		/// The members of the message's conversation other than its sender that it has not been
		/// delivered to.
		/// </summary>
		private IEnumerable<Guid> undeliveredMemberIds(BsonDocument conversationDoc, BsonDocument messageDoc)
		{
			// Delivered accounts go into a set, so each member check below is a single lookup.
			var delivered = new HashSet<Guid>(ListDirectMessageDeliveries(messageDoc["directMessageId"].AsGuid).Select(x => x.AccountId));
			// The sender is never counted as waiting for their own message.
			return conversationDoc["members"].AsBsonArray.OfType<BsonDocument>().Select(x => x["accountId"].AsGuid)
				.Where(x => x != messageDoc["from"].AsGuid && !delivered.Contains(x));
		}

		public List<DirectMessageRow> ListUndeliveredDirectMessages()
		{
			var result = new List<DirectMessageRow>();
			// Every conversation that has messages is scanned. A message yields one row when at
			// least one member is still waiting, however many are waiting.
			foreach (var conversation in Conversations.Find(Query.Exists("directMessages", true)))
				foreach (var message in conversation["directMessages"].AsBsonArray.OfType<BsonDocument>())
					if (undeliveredMemberIds(conversation, message).Any())
					{
						var sender = message["from"].AsGuid;
						// The row carries the sender's last-read sequence in that conversation.
						result.Add(getDirectMessageRow(message, sender, conversation["conversationId"].AsGuid, getLastReadSequence(sender, conversation)));
					}
			return result;
		}

		public IEnumerable<object> ListUndeliveredConversationMembers(Guid directMessageId)
		{
			var conversation = Conversations.FindOne(Query.EQ("directMessages.directMessageId", directMessageId));
			if (conversation == null) return new List<object>();
			// The query found this conversation through the message id, so the message is there.
			// Single still throws if the id appears twice in the conversation.
			var message = conversation["directMessages"].AsBsonArray.OfType<BsonDocument>().Single(x => x["directMessageId"].AsGuid == directMessageId);
			// Members whose account GetAccount cannot find are dropped.
			return undeliveredMemberIds(conversation, message).Select(x => GetAccount(x)).Where(x => x != null).ToList();
		}

		public List<object> ListConversationMembers(Guid conversationId)
		{
			var conversation = Conversations.FindOne(Query.EQ("conversationId", conversationId));
			if (conversation == null) return new List<object>();
			// As above, members whose account can no longer be loaded are left out.
			return conversation["members"].AsBsonArray.OfType<BsonDocument>().Select(x => GetAccount(x["accountId"].AsGuid)).Where(x => x != null).ToList();
		}

		#endregion
	}
}
