/*
 * Reads pages, feeds, accounts, notifications and activity deliveries from MongoDB and turns them
 * into row objects, counts or suggestion lists. Follower stats and browsable-page counts go from a
 * page or account to a feed, then to that feed's filter ids, and then to the deliveries,
 * subscriptions, lists and domain-security entries keyed by those ids. The two suggestion methods
 * first gather accounts the caller already follows plus members of the customers group, then score
 * the other candidates and return the top few as accounts. Most lookups skip documents whose
 * deleted flag is true.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{
		public PageRow GetPageByName(string name)
		{
			BsonDocument d = this.Pages.FindOne(Query.And(new IMongoQuery[]
			{
				Query.EQ("name", name),
				Query.EQ("deleted", false)
			}));
			return this.getPageRow(d);
		}

		/// <summary>
		/// Counts live activities delivered to any of the given filters. When nothing was delivered
		/// it returns 0 without a second query, so the In clause is never sent with an empty array.
		/// </summary>
		private int getUpdateCount(IEnumerable<Guid> feedFilterIds)
		{
			IEnumerable<Guid> deliveredActivityIdsByFeedFilterIds = this.getDeliveredActivityIdsByFeedFilterIds(feedFilterIds, null, null, null);
			if (deliveredActivityIdsByFeedFilterIds.Count<Guid>() > 0)
			{
				return (int)this.Activities.Count(Query.And(new IMongoQuery[]
				{
					Query.EQ("deleted", false),
					Query.In("activityId", deliveredActivityIdsByFeedFilterIds.ToBsonArray())
				}));
			}
			return 0;
		}

		/// <summary>
		/// Matches user accounts that hold a subscription to any of the filters. The count is of
		/// accounts, so an account subscribed to two of the filters is counted once.
		/// </summary>
		private QueryComplete getUserFollowerQuery(IEnumerable<Guid> feedFilterIds)
		{
			return Query.And(new IMongoQuery[]
			{
				Query.EQ("type", "user"),
				Query.EQ("deleted", false),
				Query.In("subscriptions.feedFilterId", feedFilterIds.ToBsonArray())
			});
		}

		private QueryComplete getListFollowerQuery(IEnumerable<Guid> feedFilterIds)
		{
			return Query.In("feedFilters.feedFilterId", feedFilterIds.ToBsonArray());
		}

		private int getUserFollowerCount(IEnumerable<Guid> feedFilterIds)
		{
			QueryComplete query = this.getUserFollowerQuery(feedFilterIds);
			return (int)this.Accounts.Count(query);
		}

		private int getListFollowerCount(IEnumerable<Guid> feedFilterIds)
		{
			QueryComplete query = this.getListFollowerQuery(feedFilterIds);
			return (int)this.Lists.Count(query);
		}

		/// <summary>
		/// Resolves the page's feed, takes every filter id on that feed, and returns updates, user
		/// followers and list followers measured against that same set of ids.
		/// </summary>
		public PageFollowerStatsRow GetPageFollowerStats(Guid pageId)
		{
			BsonDocument bsonDocument = this.Pages.FindOne(Query.EQ("pageId", pageId));
			BsonDocument feedDoc = this.getFeedDoc(bsonDocument["feedId"].AsGuid);
			IEnumerable<Guid> feedFilterIds =
				from x in this.getFeedFilters(feedDoc)
				select x["feedFilterId"].AsGuid;
			return new PageFollowerStatsRow(this.getUpdateCount(feedFilterIds), this.getUserFollowerCount(feedFilterIds), this.getListFollowerCount(feedFilterIds));
		}

		public PageInviteRow GetPageInvite(Guid id)
		{
			BsonDocument bsonDocument = this.PageInvites.FindOne(Query.EQ("pageInviteId", id));
			return this.getPageInviteRow(bsonDocument);
		}

		public PageRelatedActivityRow GetPageRelatedActivity(Guid id)
		{
			BsonDocument activityDoc = this.Activities.FindOne(Query.And(new IMongoQuery[]
			{
				Query.EQ("activityId", id),
				Query.EQ("deleted", false)
			}));
			return this.getPageRelatedActivityRow(activityDoc);
		}

		public FeedFilterRow GetPrimaryFeedFilter(Guid feedId)
		{
			BsonDocument feedDoc = this.getFeedDoc(feedId);
			return this.getPrimaryFeedFilter(feedDoc);
		}

		/// <summary>
		/// A filter matches only when its stored search words equal the given words in the same
		/// order and with the same case. Filters with no search or no words are skipped, and null
		/// is returned when nothing matches.
		/// </summary>
		public SearchFeedFilterRow GetSearchFeedFilter(string[] words)
		{
			BsonArray.Create(words);
			BsonDocument feedDoc = this.getFeedDoc(DatabaseConstants.FeedIds.Searches);
			List<BsonDocument> feedFilters = this.getFeedFilters(feedDoc);
			
			foreach (BsonDocument filter in feedFilters)
			{
				if(filter.ContainsNotNull("search"))
				{
					BsonDocument search = filter["search"].AsBsonDocument;

					if(search.ContainsNotNull("words"))
					{
						var filterWords = search["words"].AsBsonArray.Select((BsonValue x) => x.AsString);

						if(filterWords.SequenceEqual(words))
						{
							return this.getSearchFeedFilterRow(filter);
						}
					}
				}
			}

			return null;
		}

		public SystemRow GetSystemByName(string name)
		{
			BsonDocument d = this.Accounts.FindOne(Query.And(new IMongoQuery[]
			{
				Query.EQ("name", name),
				Query.EQ("type", "system"),
				Query.EQ("deleted", false)
			}));
			return this.getSystemRow(d);
		}

		/// <summary>
		/// The feed is looked up with the account id itself, and only deliveries on its primary
		/// filter that also carry this account id are considered. Sorting by sequence descending
		/// makes the first document the newest delivery. Null is returned when there is none or it
		/// has no activity id.
		/// </summary>
		public Guid? GetTopActivityIdForAccount(Guid accountId)
		{
			BsonDocument bsonDocument = this.getAccountDoc(accountId);
			BsonDocument feedDoc = this.getFeedDoc(accountId);
			FeedFilterRow primaryFeedFilter = this.getPrimaryFeedFilter(feedDoc);
			IEnumerable<BsonDocument> deliveries = this.ActivityDeliveries.Find(Query.And(new IMongoQuery[]
			{
				Query.EQ("feedFilterId", primaryFeedFilter.Id),
				Query.EQ("accountId", accountId)
			})).SetSortOrder(SortBy.Descending(new string[]
			{
				"sequence"
			}));
			BsonDocument bsonDocument2 = deliveries.FirstOrDefault<BsonDocument>();
			if (bsonDocument2 != null && bsonDocument2.ContainsNotNull("activityId"))
			{
				return bsonDocument2["activityId"].AsNullableGuid;
			}
			return new Guid?();
		}

		/// <summary>
		/// Same newest-by-sequence rule as the account version, but over every delivery on the
		/// filter regardless of account.
		/// </summary>
		public Guid? GetTopActivityIdForFeedFilter(Guid feedFilterId)
		{
			IEnumerable<BsonDocument> deliveries = this.ActivityDeliveries.Find(Query.And(new IMongoQuery[]
			{
				Query.EQ("feedFilterId", feedFilterId)
			})).SetSortOrder(SortBy.Descending(new string[]
			{
				"sequence"
			}));
			BsonDocument bsonDocument = deliveries.FirstOrDefault<BsonDocument>();
			if (bsonDocument != null && bsonDocument.ContainsNotNull("activityId"))
			{
				return bsonDocument["activityId"].AsNullableGuid;
			}
			return new Guid?();
		}

		/// <summary>
		/// Collects domain securities that grant the account a numeric access level at most
		/// minAccessLevel, either through a group the account belongs to or through a direct
		/// account entry. The result is a deferred projection, so the query runs each time it is
		/// enumerated.
		/// </summary>
		private IEnumerable<Guid> getAllowedDomainSecurityForAccount(Guid accountId, AccessLevel minAccessLevel)
		{
			IEnumerable<Guid> groupIds =
				from x in this.listGroupsByAccount(accountId)
				select x["groupId"].AsGuid;
			MongoCursor<BsonDocument> domainSecurityDocs = this.DomainSecurity.Find(Query.Or(new IMongoQuery[]
			{
				Query.ElemMatch("groups", Query.And(new IMongoQuery[]
				{
					Query.In("groupId", groupIds.ToBsonArray()),
					Query.LTE("accessLevel", (int)minAccessLevel)
				})),
				Query.ElemMatch("accounts", Query.And(new IMongoQuery[]
				{
					Query.EQ("accountId", accountId),
					Query.LTE("accessLevel", (int)minAccessLevel)
				}))
			}));
			return 
				from x in domainSecurityDocs
				select x["domainSecurityId"].AsGuid;
		}

		/// <summary>
		/// The live feeds that hold a filter under one of the domain securities.
		/// </summary>
		private MongoCursor<BsonDocument> getAllowedFeeds(IEnumerable<Guid> domainSecurityIds)
		{
			return this.Feeds.Find(Query.And(new IMongoQuery[]
			{
				Query.In("filters.domainSecurityId", domainSecurityIds.ToBsonArray()),
				Query.EQ("deleted", false)
			}));
		}

		/// <summary>
		/// Flattens every filter of each matched feed, so a feed that qualifies through one filter
		/// contributes all of its filter ids.
		/// </summary>
		private IEnumerable<Guid> getAllowedFeedFilters(IEnumerable<Guid> domainSecurityIds)
		{
			MongoCursor<BsonDocument> source = getAllowedFeeds(domainSecurityIds);
			return source.SelectMany((BsonDocument x) => x["filters"].AsBsonArray).OfType<BsonDocument>().Select((BsonDocument x) => x["feedFilterId"].AsGuid);
		}

		/// <summary>
		/// Adds two counts: browsable pages, and non-browsable pages reached through the ids
		/// allowed to the account. A non-empty phrase narrows both sets by a case-insensitive name
		/// match. Example: 3 browsable pages match the phrase and the account reaches 2 matching
		/// non-browsable pages, giving 5.
		/// </summary>
		public int GetTotalBrowsablePageCount(Guid? accountId, string phrase = "")
		{
			List<QueryComplete> orItems = new List<QueryComplete>
			{
				Query.EQ("isBrowsable", true)
			};
			List<QueryComplete> andItems = new List<QueryComplete>
			{
				Query.EQ("isBrowsable", false)
			};
			if (!string.IsNullOrWhiteSpace(phrase))
			{
				QueryComplete caseInsensitiveQuery = this.getCaseInsensitiveQuery("name", phrase);
				orItems.Add(caseInsensitiveQuery);
				andItems.Add(caseInsensitiveQuery);
			}
			MongoCursor<BsonDocument> mongoCursor = this.Pages.Find(Query.And((IMongoQuery[])orItems.ToArray()));
			MongoCursor<BsonDocument> source = this.Pages.Find(Query.And((IMongoQuery[])andItems.ToArray()));
			IEnumerable<Guid> enumerable = null;
			if (accountId.HasValue)
			{
				IEnumerable<Guid> allowedDomainSecurityIds = this.getAllowedDomainSecurityForAccount(accountId.Value, AccessLevel.Viewer);
				enumerable = this.getAllowedFeedFilters(allowedDomainSecurityIds);
			}
			// Without an account, or with no allowed ids, only browsable pages are counted.
			if (enumerable != null && enumerable.Count<Guid>() > 0)
			{
				// This query has no phrase filter; the intersection with the non-browsable set
				// applies the phrase.
				IEnumerable<Guid> first = from x in this.Pages.Find(Query.In("feedId", enumerable.ToBsonArray()))
				select x["pageId"].AsGuid;
				IEnumerable<Guid> second = from x in source
				select x["pageId"].AsGuid;
				return first.Intersect(second).Count<Guid>() + (int)mongoCursor.Count();
			}
			return (int)mongoCursor.Count();
		}

		private BsonDocument getAccountDoc(Guid accountId)
		{
			return this.Accounts.FindOne(Query.And(new IMongoQuery[]
			{
				Query.EQ("accountId", accountId),
				Query.EQ("deleted", false)
			}));
		}

		private BsonDocument getAccountDocByFeedId(Guid feedId)
		{
			return this.Accounts.FindOne(Query.And(new IMongoQuery[]
			{
				Query.EQ("feedId", feedId),
				Query.EQ("deleted", false)
			}));
		}

		/// <summary>
		/// The count has two parts: unread notifications with no referencedActivityId key, and
		/// distinct referenced activities that still exist and are not deleted. Example: 2 plain
		/// notifications and 3 pointing at the same live activity give 3.
		/// </summary>
		public int GetUnreadNotificationCount(Guid ownerAccountId)
		{
			MongoCursor<BsonDocument> notifications = this.Notifications.Find(Query.And(new IMongoQuery[]
			{
				Query.EQ("ownerAccountId", ownerAccountId),
				Query.EQ("isRead", false)
			}));
			int num = 0;
			
			if (notifications != null) {
				num += notifications.Count((BsonDocument x) => !x.Contains("referencedActivityId"));

				// Distinct makes several notifications on one activity count once, and a key
				// present but null is left out of both parts.
				var activityIds = (
					 from x in notifications
					 where x.ContainsNotNull("referencedActivityId")
					 select x["referencedActivityId"].AsGuid
				   ).Distinct<Guid>();

				var activities = from x in activityIds
							   select this.getSingleActivityDoc(x);

				num += activities.Count((BsonDocument x) => x != null && x["deleted"] == false);
			}

			return num;
		}

		/// <summary>
		/// Reads the account without checking its deleted flag and returns an empty list when it
		/// has no accountLinks field.
		/// </summary>
		public List<AccountLinkRow> ListAccountLinksForAccount(Guid accountId)
		{
			BsonDocument accountDoc = this.Accounts.FindOne(Query.EQ("accountId", accountId));
			if (accountDoc.Contains("accountLinks"))
			{
				BsonArray bsonArray = accountDoc["accountLinks"].AsBsonArray;
				return (from x in bsonArray
						select this.getAccountLinkRow(accountDoc["accountId"].AsGuid, x.AsBsonDocument)).ToList<AccountLinkRow>();
			}
			return new List<AccountLinkRow>();
		}

		/// <summary>
		/// Accounts that the row builder turns into null are removed from the result.
		/// </summary>
		public List<object> ListAccounts()
		{
			var accounts = (
				   from x in this.Accounts.FindAll()
				   select (object)this.getAccountRow(x)
			   ).Except<object>(new List<object>
			{
				null
			});
			return accounts.ToList<object>();
		}

		/// <summary>
		/// Returns the member account ids of the customers group, or an empty list if the group or
		/// its members field is absent.
		/// </summary>
		private List<Guid> getCustomerAccounts()
		{
			BsonDocument bsonDocument = this.Groups.FindOne(Query.EQ("groupId", DatabaseConstants.GroupIds.Customers));
			if (bsonDocument != null && bsonDocument.ContainsNotNull("members"))
			{
				return (
					from x in bsonDocument["members"].AsBsonArray.OfType<BsonDocument>()
					select x["accountId"].AsGuid).ToList<Guid>();
			}
			return new List<Guid>();
		}

		/// <summary>
		/// Finds live accounts whose feed holds one of the filters this account subscribes to,
		/// which are the accounts it already follows.
		/// </summary>
		private List<Guid> getSubscribedAccountIds(Guid accountId)
		{
			IEnumerable<Guid> accountSubscribedFeedFilters = this.getAccountSubscribedFeedFilters(accountId);
			IEnumerable<BsonDocument> feedsByFeedFilterIds = this.getFeedsByFeedFilterIds(accountSubscribedFeedFilters);
			MongoCursor<BsonDocument> subscribedAccounts = this.Accounts.Find(Query.And(new IMongoQuery[]
			{
				Query.In("feedId", feedsByFeedFilterIds.Select(x => x["feedId"])),
				Query.EQ("deleted", false)
			}));
			return (
				from x in subscribedAccounts
				select x["accountId"].AsGuid).ToList<Guid>();
		}

		/// <summary>
		/// Candidates are live, enabled accounts that are neither followed nor customers. Only user
		/// accounts with accountStats are scored, and the rest are dropped.
		/// </summary>
		public List<object> ListAccountSuggestions(Guid accountId)
		{
			this.getAccountDoc(accountId);
			List<Guid> subscribedAccountIds = this.getSubscribedAccountIds(accountId);
			subscribedAccountIds.AddRange(this.getCustomerAccounts());
			MongoCursor<BsonDocument> candidates = this.Accounts.Find(Query.And(new IMongoQuery[]
			{
				Query.NotIn("accountId", subscribedAccountIds.ToBsonArray()),
				Query.EQ("deleted", false),
				Query.EQ("disabled", false)
			}));
			Dictionary<Guid, long> dictionary = new Dictionary<Guid, long>();
			foreach (BsonDocument current in candidates)
			{
				if (current.ContainsNotNull("type") && current["type"].AsString == "user" && current.ContainsNotNull("accountStats"))
				{
					BsonDocument bsonDocument = current["accountStats"].AsBsonDocument;
					// A counter an account has never had counts as zero.
					Func<string, long> stat = name => bsonDocument.GetValue(name, 0L).ToInt64();
					// The activity score is the sum of six counters, multiplied below by the
					// cached affinity between the two accounts, with 0.1 passed as the third
					// argument. The product is truncated to a whole number, so 100 activity at
					// affinity 0.55 scores 55.
					long num = stat("totalPosts") + stat("totalComments") + stat("totalLikes") + stat("totalQuestions") + stat("totalAnswers") + stat("totalVotes");
					dictionary[current["accountId"].AsGuid] = (long)((double)num * this.getCachedAccountAffinity(accountId, current["accountId"].AsGuid, 0.1));
				}
			}
			// The five highest scores are turned back into accounts.
			return (
				from x in (
					from x in dictionary
					orderby x.Value descending
					select x).Take(5)
				select (object)GetAccount(x.Key)).ToList<object>();
		}

		/// <summary>
		/// Scores answer authors on live questions in the list by the net votes their answers
		/// received, skipping accounts already followed and customers.
		/// </summary>
		public List<object> ListAccountSuggestionsForList(Guid accountId, Guid listId)
		{
			this.getAccountDoc(accountId);
			List<Guid> subscribedAccountIds = this.getSubscribedAccountIds(accountId);
			subscribedAccountIds.AddRange(this.getCustomerAccounts());
			BsonDocument listDoc = this.Lists.FindOne(Query.EQ("listId", listId));
			IEnumerable<Guid> listActivityIds = this.getListActivityIds(listDoc);
			Dictionary<Guid, long> dictionary = new Dictionary<Guid, long>();
			foreach (Guid current in listActivityIds)
			{
				// Each list activity is fetched on its own, and only live questions whose answers
				// carry votes count.
				BsonDocument bsonDocument = this.Activities.FindOne(Query.And(new IMongoQuery[]
				{
					Query.EQ("activityId", current),
					Query.EQ("deleted", false),
					Query.EQ("type", ActivityTypes.Question),
					Query.NE("answers.votes", BsonNull.Value)
				}));
				if (bsonDocument != null)
				{
					IEnumerable<BsonDocument> answers = this.getAnswers(bsonDocument);
					foreach (BsonDocument current2 in answers)
					{
						Guid item = current2["createdBy"].AsGuid;
						if (!subscribedAccountIds.Contains(item))
						{
							IEnumerable<BsonDocument> votes = this.getVotes(current2);
							// The first answer by an author starts their score at 0. Votes are
							// summed, so answers voted +1, +1 and -1 by one author give 1.
							if (!dictionary.Keys.Contains(item))
							{
								dictionary[item] = 0L;
							}
							dictionary[item] = dictionary[item] + votes.Sum((BsonDocument x) => x["vote"].AsInt32);
						}
					}
				}
			}
			// The four highest net-vote authors are returned as accounts, or an empty list when no
			// answer qualified.
			if (dictionary.Count > 0)
			{
				return (
					from x in (
						from x in dictionary
						orderby x.Value descending
						select x).Take(4)
					select (object)GetAccount(x.Key)).ToList<object>();
			}
			return new List<object>();
		}
	}
}
