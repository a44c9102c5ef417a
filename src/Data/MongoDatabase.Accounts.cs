/*
 * Holds the account side of MongoDatabase: account lookups and browse lists, follower statistics,
 * groups and badges, authentication providers, client grants, verbs and file sources. Every list
 * view goes through listAccounts, which adds type and not-deleted conditions to a filter built by
 * getUserFilter or by a search. The FollowedByMe view and the follower statistics get an account's
 * followed feeds by resolving its subscribed feed filters to feed documents. Updates and deletes
 * ask for acknowledged writes and throw ItemNotFoundException when no document matched. Creates
 * count first and throw DuplicateKeyException when a match exists.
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

		/// <summary>
		/// Each access asks the driver for the collection by name; no collection object is stored.
		/// </summary>
		private MongoCollection<BsonDocument> ClientGrants {
			get {
				return _database.GetCollection("clientGrants");
			}
		}
		private MongoCollection<BsonDocument> Verbs {
			get {
				return _database.GetCollection("verbs");
			}
		}
		private MongoCollection<BsonDocument> FileSources {
			get {
				return _database.GetCollection("fileSources");
			}
		}

		#endregion

		#region Account lists

		/// <summary>
		/// Lists the accounts of one type in a browse view: All by name, New by creation, MostActive
		/// by posts, MostFollowed by followers, FollowedByMe the accounts whose feeds the current
		/// account follows, itself left out. Pages are zero-based; rowsTotal counts every match.
		/// </summary>
		private List<BsonDocument> listAccounts(string type, IMongoQuery filter, EntityListViewType view, Guid? currentAccountId, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			// Deleted accounts are excluded here, so no browse view, search or location list ever
			// returns them.
			var queries = new List<IMongoQuery> { Query.EQ("type", type), Query.EQ("deleted", false) };
			if (filter != null) queries.Add(filter);

			// FollowedByMe needs currentAccountId; a null value makes .Value throw
			// InvalidOperationException.
			if (view == EntityListViewType.FollowedByMe)
				queries.Add(followedByQuery(currentAccountId.Value));

			var cursor = Accounts.Find(Query.And(queries.ToArray()));
			// The count is taken before paging is applied, so rowsTotal is every match, not the
			// size of the page.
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
					// All, FollowedByMe and any other view fall through to here: users sort by
					// last then first name, every other type by name.
					cursor.SetSortOrder(type == "user" ? SortBy.Ascending("lastName", "firstName") : SortBy.Ascending("name"));
					break;
			}

			if (pagingSize.HasValue)
			{
				// Pages are zero-based: with pagingSize 20 and currentPage 2, 40 rows are skipped
				// and rows 41 to 60 returned. A null page means the first page, and with no
				// pagingSize every row comes back.
				cursor.Skip = pagingSize.Value * (currentPage ?? 0);
				cursor.Limit = pagingSize.Value;
			}

			return cursor.ToList();
		}

		/// <summary>
		/// The accounts whose feeds the account follows, itself left out.
		/// </summary>
		private IMongoQuery followedByQuery(Guid accountId)
		{
			// The account's subscribed feed filters are resolved to their feeds, and the accounts
			// owning those feeds are the ones followed.
			var feedIds = getFeedsByFeedFilterIds(getAccountSubscribedFeedFilters(accountId)).Select(x => x["feedId"].AsGuid);
			// The account is excluded because it follows its own feed and would otherwise list
			// itself.
			return Query.And(Query.In("feedId", feedIds.ToBsonArray()), Query.NE("accountId", accountId));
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

		#region Accounts

		/// <summary>
		/// The whole value equals the text, whatever its case.
		/// </summary>
		private static IMongoQuery getEqualsIgnoreCaseQuery(string fieldName, string value)
		{
			return Query.Matches(fieldName, new BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(value ?? "") + "$", "i"));
		}

		public object GetAccount(Guid id, bool? ignoreDeleted = null)
		{
			// Only an explicit false drops the deleted condition; null and true both return only
			// accounts that are not deleted.
			var query = ignoreDeleted == false ? Query.EQ("accountId", id) : Query.And(Query.EQ("accountId", id), Query.EQ("deleted", false));
			return getAccountRow(Accounts.FindOne(query));
		}

		public object GetAccountDeleted(Guid id)
		{
			return getAccountRow(Accounts.FindOne(Query.And(Query.EQ("accountId", id), Query.EQ("deleted", true))));
		}

		/// <summary>
		/// The e-mail address matches whatever its case; disabled accounts are left out only when
		/// includeDisabled is false.
		/// </summary>
		public object GetAccountByEmail(string emailAddress, bool? includeDisabled = null)
		{
			var queries = new List<IMongoQuery> { getEqualsIgnoreCaseQuery("emailAddress", emailAddress ?? ""), Query.EQ("deleted", false) };
			// With includeDisabled null or true, disabled accounts can be returned.
			if (includeDisabled == false) queries.Add(Query.EQ("disabled", false));
			return getAccountRow(Accounts.FindOne(Query.And(queries.ToArray())));
		}

		/// <summary>
		/// The account linked to the built-in login with this user name.
		/// </summary>
		public object GetAccountByLogin(string username)
		{
			// The login is found by user name ignoring case; the account is then matched through
			// its "AccountProvider/Id" link, whose key must equal the login id in Guid's default
			// string form.
			var login = Logins.FindOne(getEqualsIgnoreCaseQuery("userName", username ?? ""));
			if (login == null) return null;
			return getAccountRow(Accounts.FindOne(Query.And(
				Query.EQ("deleted", false),
				Query.ElemMatch("accountLinks", Query.And(Query.EQ("externalSystem", "AccountProvider/Id"), Query.EQ("externalSystemKey", login["loginId"].AsGuid.ToString()))))));
		}

		/// <summary>
		/// The user name of the first login linked to the account, or null.
		/// </summary>
		public string GetUserNameByAccountId(Guid accountId)
		{
			// Deleted accounts are not excluded here.
			var accountDoc = Accounts.FindOne(Query.EQ("accountId", accountId));
			if (accountDoc == null || !accountDoc.ContainsNotNull("accountLinks")) return null;
			// This reads the "AccountProvider/Name" link, not the "AccountProvider/Id" link that
			// GetAccountByLogin matches on.
			var link = accountDoc["accountLinks"].AsBsonArray.OfType<BsonDocument>().FirstOrDefault(x => x["externalSystem"].AsString == "AccountProvider/Name");
			return link == null ? null : link["externalSystemKey"].AsString;
		}

		/// <summary>
		/// Enabled user accounts that are not deleted.
		/// </summary>
		public int GetActiveUserCountTotal()
		{
			return Accounts.Count(Query.And(Query.EQ("type", "user"), Query.EQ("deleted", false), Query.EQ("disabled", false)));
		}

		/// <summary>
		/// The filter the user list views share: by default disabled users are left out and
		/// unregistered users and customers kept. A user is registered once an account link lets
		/// it sign in, and a customer while it belongs to the Customers group.
		/// </summary>
		private IMongoQuery getUserFilter(bool? excludeUnregistered, bool? includeCustomers, bool? includeDisabledUser)
		{
			var queries = new List<IMongoQuery>();
			// Disabled users are excluded unless includeDisabledUser is exactly true.
			if (includeDisabledUser != true) queries.Add(Query.EQ("disabled", false));
			// "accountLinks.0" exists only when the array has at least one link.
			if (excludeUnregistered == true) queries.Add(Query.Exists("accountLinks.0", true));
			// Only an explicit false excludes customers; null keeps them.
			if (includeCustomers == false)
			{
				var customers = Groups.FindOne(Query.EQ("groupId", DatabaseConstants.GroupIds.Customers));
				// A missing Customers group or members array gives an empty list, and NotIn over
				// an empty list excludes nothing.
				var customerIds = customers != null && customers.ContainsNotNull("members") ? customers["members"].AsBsonArray.Select(x => x["accountId"]) : new BsonValue[0];
				queries.Add(Query.NotIn("accountId", new BsonArray(customerIds)));
			}
			// Callers must accept null here: listAccounts skips a null filter, and the location
			// and search methods drop or test it before combining.
			return queries.Count == 0 ? null : Query.And(queries.ToArray());
		}

		private List<UserRow> listUsers(EntityListViewType view, Guid? currentAccountId, IMongoQuery filter, out int rowsTotal, int? pagingSize, int? currentPage)
		{
			return listAccounts("user", filter, view, currentAccountId, out rowsTotal, pagingSize, currentPage).Select(getUserRow).ToList();
		}

		/// <summary>
		/// currentPage defaults to 0 here but to null elsewhere; both give a skip of zero.
		/// </summary>
		public List<UserRow> ListUsersAll(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
		{
			return listUsers(EntityListViewType.All, null, getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser), out rowsTotal, pagingSize, currentPage);
		}

		public List<UserRow> ListUsersByNew(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
		{
			return listUsers(EntityListViewType.New, null, getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser), out rowsTotal, pagingSize, currentPage);
		}

		public List<UserRow> ListUsersByMostActive(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
		{
			return listUsers(EntityListViewType.MostActive, null, getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser), out rowsTotal, pagingSize, currentPage);
		}

		public List<UserRow> ListUsersByMostFollowed(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
		{
			return listUsers(EntityListViewType.MostFollowed, null, getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser), out rowsTotal, pagingSize, currentPage);
		}

		public List<UserRow> ListUsersByFollowedByMe(Guid currentAccountId, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
		{
			return listUsers(EntityListViewType.FollowedByMe, currentAccountId, getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser), out rowsTotal, pagingSize, currentPage);
		}

		/// <summary>
		/// Users at the same location as the given account, the account itself left out.
		/// </summary>
		public List<UserRow> ListUserByLocationByAccountId(Guid accountId, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
		{
			var accountDoc = getAccountDoc(accountId);
			var location = accountDoc == null || !accountDoc.ContainsNotNull("location") ? null : accountDoc["location"].AsString;
			// A blank location matches nobody, so the method returns an empty list with rowsTotal
			// 0 without querying.
			if (string.IsNullOrWhiteSpace(location))
			{
				rowsTotal = 0;
				return new List<UserRow>();
			}
			// Null entries, here only a user filter with no conditions, are removed before the
			// conditions are combined.
			var filter = Query.And(new[] { getEqualsIgnoreCaseQuery("location", location), Query.NE("accountId", accountId), getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser) }.Where(x => x != null).ToArray());
			return listUsers(EntityListViewType.All, null, filter, out rowsTotal, pagingSize, currentPage);
		}

		/// <summary>
		/// Users whose first name, last name, e-mail address or full name starts with the phrase;
		/// with no phrase, every user.
		/// </summary>
		public List<UserRow> FindUsers(Guid currentAccountId, string phrase, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
		{
			var queries = new List<IMongoQuery>();
			var userFilter = getUserFilter(excludeUnregistered, includeCustomers, includeDisabledUser);
			if (userFilter != null) queries.Add(userFilter);
			if (!string.IsNullOrWhiteSpace(phrase))
			{
				// Each word must start at least one of first name, last name or e-mail, and all
				// words must match. For "ann le", "ann" can match firstName Ann and "le" can match
				// lastName Lee.
				var words = phrase.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var word in words)
					queries.Add(Query.Or(getStartsWithQuery("firstName", word), getStartsWithQuery("lastName", word), getStartsWithQuery("emailAddress", word)));
			}
			// With no phrase and no user conditions the filter is null, so every user that is not
			// deleted is listed.
			return listUsers(EntityListViewType.All, null, queries.Count == 0 ? null : Query.And(queries.ToArray()), out rowsTotal, pagingSize, currentPage);
		}

		public List<SystemRow> FindSystems(Guid currentAccountId, string phrase, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			// Unlike FindUsers, the trimmed phrase is not split into words; it must start the name
			// as a whole.
			var filter = string.IsNullOrWhiteSpace(phrase) ? null : getStartsWithQuery("name", phrase.Trim());
			return listAccounts("system", filter, EntityListViewType.All, null, out rowsTotal, pagingSize, currentPage).Select(getSystemRow).ToList();
		}

		/// <summary>
		/// The filters of system feeds that the account follows.
		/// </summary>
		public List<FeedFilterRow> ListSystemSubscriptionsByAccount(Guid accountId)
		{
			// The list is materialized because it is searched once for each filter of each
			// followed feed.
			var subscribed = getAccountSubscribedFeedFilters(accountId).ToList();
			var systems = systemFeedIds();
			// For each followed system feed, only the filters the account subscribes to are
			// returned, not every filter of that feed.
			return getFeedsByFeedFilterIds(subscribed)
				.Where(feed => systems.Contains(feed["feedId"].AsGuid))
				.SelectMany(feed => getFeedFilters(feed).Where(f => subscribed.Contains(f["feedFilterId"].AsGuid)).Select(f => getFeedFilterRow(f, feed["feedId"].AsGuid)))
				.ToList();
		}

		/// <summary>
		/// Updates delivered to the account's feed and who follows it (the account itself, which
		/// follows its own feed, left out), then what the account follows: user and system feeds,
		/// pages, saved searches and lists. Null when there is no such account.
		/// </summary>
		public AccountFollowerStatsRow GetAccountFollowerStats(Guid accountId, bool ownFeed)
		{
			var accountDoc = getAccountDoc(accountId);
			if (accountDoc == null) return null;

			// These are the filters of the account's own feed; the updates and follower counts are
			// taken over them.
			var feedFilterIds = getFeedFilters(getFeedDoc(accountDoc["feedId"].AsGuid)).Select(x => x["feedFilterId"].AsGuid).ToList();
			var subscribed = getAccountSubscribedFeedFilters(accountId);
			// Distinct is needed because several subscribed filters of one feed resolve to the
			// same feed id.
			var followedFeeds = getFeedsByFeedFilterIds(subscribed).Select(x => x["feedId"].AsGuid).Distinct().ToList();
			// The account itself is excluded since it follows its own feed.
			var followedAccounts = Accounts.Find(Query.And(Query.In("feedId", followedFeeds.ToBsonArray()), Query.EQ("deleted", false), Query.NE("accountId", accountId))).ToList();
			int followingPages = Pages.Count(Query.And(Query.In("feedId", followedFeeds.ToBsonArray()), Query.EQ("deleted", false)));
			// Phrases are counted only when the Searches feed is followed; each subscribed filter
			// is then resolved to its feed, one lookup per filter.
			int followingPhrases = followedFeeds.Count(x => x == DatabaseConstants.FeedIds.Searches) == 0 ? 0
				: subscribed.Count(x => getFeedByFeedFilterId(x)["feedId"].AsGuid == DatabaseConstants.FeedIds.Searches);
			int followingLists = accountDoc.ContainsNotNull("listSubscriptions") ? accountDoc["listSubscriptions"].AsBsonArray.Count : 0;

			// The counts are passed in this order: updates, user followers, list followers,
			// followed users, followed systems, pages, phrases, lists.
			return new AccountFollowerStatsRow(
				getUpdateCount(feedFilterIds),
				Accounts.Count(Query.And(getUserFollowerQuery(feedFilterIds), Query.NE("accountId", accountId))),
				getListFollowerCount(feedFilterIds),
				followedAccounts.Count(x => x["type"].AsString == "user"),
				followedAccounts.Count(x => x["type"].AsString == "system"),
				followingPages,
				followingPhrases,
				followingLists);
		}

		public AccountStatsRow GetAccountStatsByAccountId(Guid accountId)
		{
			return getAccountStatsRow(getAccountDoc(accountId), accountId);
		}

		public string GetUserCustomApps(Guid accountId)
		{
			var accountDoc = getAccountDoc(accountId);
			return accountDoc != null && accountDoc.ContainsNotNull("customApps") ? accountDoc["customApps"].AsString : null;
		}

		public void UpdateUserCustomApps(Guid accountId, string CustomApps)
		{
			// SafeMode.True waits for the server's reply, so DocumentsAffected tells whether an
			// account with this id existed.
			if (Accounts.Update(Query.EQ("accountId", accountId), Update.Set("customApps", optional(CustomApps)), SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		#endregion

		#region Groups, badges and related activities

		public GroupRow GetGroupByName(string name)
		{
			// The group name matches whatever its case; a null name matches only an empty one.
			return getGroupRow(Groups.FindOne(getEqualsIgnoreCaseQuery("name", name ?? "")));
		}

		public BadgeRow GetBadge(Guid badgeId)
		{
			return getBadgeRow(Badges.FindOne(Query.EQ("badgeId", badgeId)));
		}

		public AccountBadgeRow GetAccountBadge(Guid accountBadgeId)
		{
			// The account is found by the id of one of its badges.
			var accountDoc = Accounts.FindOne(Query.EQ("badges.accountBadgeId", accountBadgeId));
			if (accountDoc == null) return null;
			// First cannot fail here, since the query matched an account whose badges array holds
			// this id.
			var badgeDoc = accountDoc["badges"].AsBsonArray.OfType<BsonDocument>().First(x => x["accountBadgeId"].AsGuid == accountBadgeId);
			return getAccountBadgeRow(badgeDoc, accountDoc["accountId"].AsGuid);
		}

		public AccountRelatedActivityRow GetAccountRelatedActivity(Guid id)
		{
			// The type condition means an id belonging to another kind of activity finds nothing.
			return getAccountRelatedActivityRow(Activities.FindOne(Query.And(Query.EQ("activityId", id), Query.EQ("type", ActivityTypes.AccountRelatedActivity))));
		}

		public BadgeRelatedActivityRow GetBadgeRelatedActivity(Guid id)
		{
			return getBadgeRelatedActivityRow(Activities.FindOne(Query.And(Query.EQ("activityId", id), Query.EQ("type", ActivityTypes.BadgeRelatedActivity))));
		}

		#endregion

		#region Providers, clients and grants

		public AuthenticationProviderRow GetAuthenticationProvider(Guid id)
		{
			return getAuthenticationProviderRow(AuthenticationProviders.FindOne(Query.EQ("authenticationProviderId", id)));
		}

		public DomainSecurityProviderRow GetDomainSecurityProvider(Guid id)
		{
			return getDomainSecurityProviderRow(DomainSecurityProviders.FindOne(Query.EQ("domainSecurityProviderId", id)));
		}

		public List<ClientRow> ListClientApps()
		{
			return Clients.Find(Query.EQ("isApp", true)).Select(getClientRow).ToList();
		}

		private static ClientGrantRow getClientGrantRow(BsonDocument doc)
		{
			// Returns null for a null document, so lookups that match nothing return null.
			return doc == null ? null : new ClientGrantRow(doc["clientGrantId"].AsGuid, doc["clientId"].AsGuid, doc["accountId"].AsGuid, doc["value"].ToInt64());
		}

		public ClientGrantRow GetClientGrant(Guid id)
		{
			return getClientGrantRow(ClientGrants.FindOne(Query.EQ("clientGrantId", id)));
		}

		public ClientGrantRow GetClientGrant(Guid clientId, Guid accountId)
		{
			return getClientGrantRow(ClientGrants.FindOne(Query.And(Query.EQ("clientId", clientId), Query.EQ("accountId", accountId))));
		}

		public void CreateClientGrant(ClientGrantRow clientGrant)
		{
			// A grant is a duplicate when the same client already has one for the same account,
			// whatever its id.
			if (ClientGrants.Count(Query.And(Query.EQ("clientId", clientGrant.ClientId), Query.EQ("accountId", clientGrant.AccountId))) > 0)
				throw new DuplicateKeyException();
			ClientGrants.Insert(new BsonDocument
			{
				{ "clientGrantId", clientGrant.Id }, { "clientId", clientGrant.ClientId }, { "accountId", clientGrant.AccountId }, { "value", clientGrant.Value },
			});
		}

		public void UpdateClientGrant(ClientGrantRow clientGrant)
		{
			// Only the value is written; the grant's client and account stay as created.
			if (ClientGrants.Update(Query.EQ("clientGrantId", clientGrant.Id), Update.Set("value", clientGrant.Value), SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		public void DeleteClientGrant(Guid id)
		{
			if (ClientGrants.Remove(Query.EQ("clientGrantId", id), SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		#endregion

		#region Verbs and file sources

		private static VerbRow getVerbRow(BsonDocument doc)
		{
			// All tense fields are read as strings; getVerbDoc stores "" for null, so a verb
			// written here always has them.
			return doc == null ? null : new VerbRow(doc["verbId"].AsGuid, doc["imperativeTense"].AsString, doc["pastTense"].AsString, doc["presentTense"].AsString,
				doc["pluralPastTense"].AsString, doc["pluralPresentTense"].AsString, doc["code"].AsString);
		}

		private static BsonDocument getVerbDoc(VerbRow row)
		{
			return new BsonDocument
			{
				{ "verbId", row.Id }, { "imperativeTense", row.ImperativeTense ?? "" }, { "pastTense", row.PastTense ?? "" }, { "presentTense", row.PresentTense ?? "" },
				{ "pluralPastTense", row.PluralPastTense ?? "" }, { "pluralPresentTense", row.PluralPresentTense ?? "" }, { "code", row.Code ?? "" },
			};
		}

		public VerbRow GetVerb(Guid id)
		{
			return getVerbRow(Verbs.FindOne(Query.EQ("verbId", id)));
		}

		public VerbRow GetVerbByCode(string code)
		{
			return getVerbRow(Verbs.FindOne(Query.EQ("code", code)));
		}

		public void CreateVerb(VerbRow row)
		{
			// A verb is a duplicate when either its id or its code is taken; a null code is
			// compared as "".
			if (Verbs.Count(Query.Or(Query.EQ("verbId", row.Id), Query.EQ("code", row.Code ?? ""))) > 0)
				throw new DuplicateKeyException();
			Verbs.Insert(getVerbDoc(row));
		}

		public void UpdateVerb(VerbRow row)
		{
			// Replace writes the whole document, so every field comes from the row, with nulls
			// stored as "".
			if (Verbs.Update(Query.EQ("verbId", row.Id), Update.Replace(getVerbDoc(row)), SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		public void DeleteVerb(Guid id)
		{
			if (Verbs.Remove(Query.EQ("verbId", id), SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		private static FileSourceRow getFileSourceRow(BsonDocument doc)
		{
			return doc == null ? null : new FileSourceRow(doc["fileSourceId"].AsGuid, doc["name"].AsString, doc["url"].AsString, doc["entityTypes"].AsString);
		}

		public FileSourceRow GetFileSource(Guid id)
		{
			return getFileSourceRow(FileSources.FindOne(Query.EQ("fileSourceId", id)));
		}

		public List<FileSourceRow> ListFileSources()
		{
			// File sources are listed by name in ascending order.
			return FileSources.FindAll().SetSortOrder(SortBy.Ascending("name")).Select(getFileSourceRow).ToList();
		}

		public void CreateFileSource(Guid id, string name, string url, string entityTypes)
		{
			// Only the name has to be unique; a null name counts as "", so a second unnamed source
			// is rejected.
			if (FileSources.Count(Query.EQ("name", name ?? "")) > 0)
				throw new DuplicateKeyException();
			FileSources.Insert(new BsonDocument { { "fileSourceId", id }, { "name", name ?? "" }, { "url", url ?? "" }, { "entityTypes", entityTypes ?? "" } });
		}

		public void UpdateFileSource(Guid id, string name, string url, string entityTypes)
		{
			// All three fields are overwritten, and a null argument stores "".
			var update = Update.Set("name", name ?? "").Set("url", url ?? "").Set("entityTypes", entityTypes ?? "");
			if (FileSources.Update(Query.EQ("fileSourceId", id), update, SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		public void DeleteFileSource(Guid id)
		{
			if (FileSources.Remove(Query.EQ("fileSourceId", id), SafeMode.True).DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		#endregion
	}
}
