/*
 * Writes changes to the MongoDB collections behind the data layer. It updates, soft-deletes or
 * removes accounts, subscriptions, activities, lists, groups and pages, creates system accounts,
 * and runs search queries for groups, lists and pages. Most write methods pass SafeMode.True so
 * the driver returns an acknowledged result, and they turn an affected count of zero into
 * ItemNotFoundException. Removing a feed subscription first pulls it from the account, then
 * decrements the filter's followers and, through followList, the followers of any list built on
 * that feed. Like and activity deletes try each entry of activityLocations in turn and stop at the
 * first that matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Data;


namespace Pulse.Data {

	public partial class MongoDatabase {

		#region update section

		public void UpdateSystem(SystemRow system) {
			// Sets name and description on the account document with this accountId. No
			// acknowledged result is read, so an unknown id changes nothing and raises no error.
			Accounts.Update(Query.EQ("accountId", system.AccountId), Update.Set("name", system.Name).Set("description", optional(system.Description)));
		}

		public void DisableAccount(Guid accountId) {
			setAccountDisabled(accountId, true);
		}

		public void EnableAccount(Guid accountId) {
			setAccountDisabled(accountId, false);
		}

		/// <summary>
		/// Shared by DisableAccount and EnableAccount. SafeMode.True makes the driver wait for the
		/// write and report DocumentsAffected; zero means no account has this accountId and becomes
		/// ItemNotFoundException.
		/// </summary>
		private void setAccountDisabled(Guid accountId, bool disabled) {
			var query = Query.EQ("accountId", accountId);
			var update = Update.Set("disabled", disabled);
			var result = Accounts.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		#endregion

		#region delete section

		public void DeleteSearchSubscriptionByWords(Guid accountId, string[] words) {
			// The filter row is looked up from the words so that its FeedFilterId can pick the
			// subscription to pull. Only accounts not flagged deleted match.
			var searchRow = GetSearchFeedFilter(words);
			var accountQuery = Query.And(
				Query.EQ("accountId", accountId),
				Query.EQ("deleted", false)
			);
			var accountUpdate = Update.Pull("subscriptions", Query.EQ("feedFilterId", searchRow.FeedFilterId));
			var accountResult = Accounts.Update(accountQuery, accountUpdate, SafeMode.True);

			if (accountResult.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		#endregion


		/// <summary>
		/// Following a list's feed follows the list: the account keeps it in its listSubscriptions
		/// and the list counts its followers.
		/// </summary>
		private void followList(Guid accountId, Guid feedFilterId, bool follow) {
			// The filter id leads to the feed that holds it, and that feed's feedId leads to a
			// list. If either lookup finds nothing, the method returns without change, so feeds
			// that back no list are ignored.
			var feedDoc = Feeds.FindOne(Query.EQ("filters.feedFilterId", feedFilterId));
			var listDoc = feedDoc == null ? null : Lists.FindOne(Query.EQ("feedId", feedDoc["feedId"]));
			if (listDoc == null) return;
			var listId = listDoc["listId"].AsGuid;
			// Following pushes {listId} onto listSubscriptions, and unfollowing pulls every entry
			// with that listId. The list's followers count moves up or down by one in step.
			Accounts.Update(Query.EQ("accountId", accountId), follow ? Update.Push("listSubscriptions", new BsonDocument("listId", listId)) : Update.Pull("listSubscriptions", Query.EQ("listId", listId)));
			Lists.Update(Query.EQ("listId", listId), Update.Inc("followers", follow ? 1 : -1));
		}

		public void DeleteFeedSubscription(Guid accountId, Guid feedFilterId) {
			// Matching on subscriptions.feedFilterId as well as accountId makes the count zero
			// when the account holds no such subscription. The throw then happens before any
			// counter is touched.
			var query = Query.And(Query.EQ("accountId", accountId), Query.EQ("subscriptions.feedFilterId", feedFilterId));
			var update = Update.Pull("subscriptions", Query.EQ("feedFilterId", feedFilterId));
			var result = Accounts.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}

			query = Query.EQ("filters.feedFilterId", feedFilterId);
			// The positional $ stands for the filters element matched by filters.feedFilterId, so
			// only that filter's followers count drops by one.
			update = Update.Inc("filters.$.followers", -1);
			Feeds.Update(query, update);
			followList(accountId, feedFilterId, false);
		}

		public void DeleteFeedSubscription(Guid feedSubscriptionId) {
			// The subscription is read before the pull because its FeedFilterId and AccountId are
			// needed afterwards for the counters and followList.
			var subscription = GetFeedSubscription(feedSubscriptionId);
			var query = Query.EQ("subscriptions.subscriptionId", feedSubscriptionId);
			var update = Update.Pull("subscriptions", Query.EQ("subscriptionId", feedSubscriptionId));
			var result = Accounts.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}

			query = Query.EQ("filters.feedFilterId", subscription.FeedFilterId);
			update = Update.Inc("filters.$.followers", -1);
			Feeds.Update(query, update);
			followList(subscription.AccountId, subscription.FeedFilterId, false);
		}

		public void DeleteMailMessage(Guid id) {
			// Removes the mail message outright. As in the other Remove-based deletes below, zero
			// removed documents means the id was unknown.
			var result = MailMessages.Remove(Query.EQ("mailMessageId", id), SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteGroupSetting(Guid id) {
			var query = Query.EQ("groupSettingId", id);
			// The group document stays; only its groupSettingId and hostSiteUrl fields are unset.
			// A second call with the same id therefore matches nothing and throws.
			var update = Update.Unset("groupSettingId").Unset("hostSiteUrl");
			var result = Groups.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteList(ListRow list) {
			this.DeleteList(list.Id);
		}

		public void DeleteLike(Guid activityId, Guid accountId) {
			// Each location is tried in order with its own field names. The first update that
			// changes a document ends the call, and ItemNotFoundException is thrown only if none
			// does.
			foreach (var location in activityLocations) {
				var query = Query.And(
					Query.EQ(location.Query("activityId"), activityId),
					Query.ElemMatch(location.Query("likes"), Query.And(
						Query.EQ("createdBy", accountId),
						Query.EQ("deleted", false)))
					);
				// A like is soft-deleted: $ refers to the likes element matched by ElemMatch,
				// which is this account's not-yet-deleted like, and that element's deleted flag is
				// set.
				var update = Update.Set(location.Update("likes.$.deleted"), true);
				var result = Activities.Update(query, update, SafeMode.True);
				if (result.DocumentsAffected > 0) {
					return;
				}
			}

			throw new ItemNotFoundException();
		}

		public void DeleteList(Guid listId) {
			var result = Lists.Remove(Query.EQ("listId", listId), SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteListActivityMember(ListActivityMemberRow member) {
			var query = Query.EQ("listId", member.ListId);
			var update = Update.Pull("activities", Query.EQ("activityId", member.ActivityId));
			var result = Lists.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}
		public void DeleteAccountMention(Guid id) {
			// Only mentions on activities not flagged deleted can be pulled.
			var query = Query.And(
				Query.EQ("mentions.mentionId", id),
				Query.EQ("deleted", false)
			);
			var update = Update.Pull("mentions", Query.EQ("mentionId", id));
			var result = Activities.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteAccountBadge(Guid accountBadgeId) {
			var query = Query.EQ("badges.accountBadgeId", accountBadgeId);
			var update = Update.Pull("badges", Query.EQ("accountBadgeId", accountBadgeId));
			var result = Accounts.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteGroupMember(Guid groupId, Guid accountId) {
			var query = Query.EQ("groupId", groupId);
			var update = Update.Pull("members", Query.EQ("accountId", accountId));
			var result = Groups.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteFeedView(Guid id) {
			var query = Query.EQ("feedViewId", id);
			var result = FeedViews.Remove(query, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeletePage(Guid pageId) {
			var query = Query.EQ("pageId", pageId);
			var result = Pages.Remove(query, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeletePageInvite(Guid id) {
			var query = Query.EQ("pageInviteId", id);
			var result = PageInvites.Remove(query, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteFeedFilter(Guid filterId) {
			// Pulls the filter from whichever feed holds it; the feed document itself remains.
			var query = Query.EQ("filters.feedFilterId", filterId);
			var update = Update.Pull("filters", Query.EQ("feedFilterId", filterId));
			var result = Feeds.Update(query, update, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteActivity(Guid activityId) {
			foreach (var location in activityLocations) {
				var query = Query.EQ(location.Query("activityId"), activityId);
				// Activities are soft-deleted by setting deleted, using the same first-match
				// search over activityLocations as DeleteLike.
				var update = Update.Set(location.Update("deleted"), true);
				var result = Activities.Update(query, update, SafeMode.True);
				if (result.DocumentsAffected > 0) {
					return;
				}
			}

			throw new ItemNotFoundException();
		}

		public void DeleteActivityVote(Guid referencedActivityId, Guid createdBy) {
			// Finds the question whose answers include this answer with a vote by createdBy.
			// getVoteDocsForAnswer throws when no question or answer matches.
			var questionDoc = Activities.FindOne(Query.ElemMatch("answers", Query.And(Query.EQ("activityId", referencedActivityId), Query.EQ("votes.createdBy", createdBy))));
			var query = getVoteDocsForAnswer(questionDoc, referencedActivityId).Where(x => x["createdBy"].AsGuid == createdBy);
			var total = (long)0;
			foreach (var vote in query) {
				// Each matching vote document is pulled whole from the matched answer's votes via
				// $, and total sums the affected counts. If the answer holds no vote by createdBy,
				// the loop adds nothing and the method throws; two votes by the same account give
				// two pulls.
				var result = Activities.Update(Query.ElemMatch("answers", Query.And(Query.EQ("activityId", referencedActivityId), Query.EQ("votes.createdBy", createdBy))), Update.Pull("answers.$.votes", vote), SafeMode.True);
				total += result.DocumentsAffected;
			}
			if (total < 1) {
				throw new ItemNotFoundException();
			}
		}

		private IEnumerable<BsonDocument> getVoteDocsForAnswer(BsonDocument questionDoc, Guid answerId) {
			if (questionDoc == null) {
				throw new ItemNotFoundException();
			}
			// SingleOrDefault throws InvalidOperationException if two answers share the id. If no
			// answer has the id, control falls through to ItemNotFoundException.
			var answerSubDoc = questionDoc["answers"].AsBsonArray.OfType<BsonDocument>().SingleOrDefault(x => x["activityId"].AsGuid == answerId);
			if (answerSubDoc != null) {
				return answerSubDoc["votes"].AsBsonArray.OfType<BsonDocument>();
			}
			throw new ItemNotFoundException();
		}

		public void DeleteBadge(Guid badgeId) {
			var query = Query.EQ("badgeId", badgeId);
			var result = Badges.Remove(query, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteClient(Guid clientId) {
			var query = Query.EQ("clientId", clientId);
			var result = Clients.Remove(query, SafeMode.True);
			if (result.DocumentsAffected < 1) {
				throw new ItemNotFoundException();
			}
		}

		public void DeleteFeed(Guid feedId) {
			var query = Query.EQ("feedId", feedId);
			// Removes without SafeMode and checks no count, so an unknown feedId is not reported.
			Feeds.Remove(query);
		}

		/// <summary>
		/// Returns the feed views of the account's groups that have no delivery record for this
		/// account yet. For example, if groups G1 and G2 own views v1, v2 and v3 and a delivery
		/// exists for v2, the result is [v1, v3].
		/// </summary>
		public System.Collections.Generic.List<Guid> GetSuggestedFeedIdsByAccountId(Guid accountId) {

			var groupIds = listGroupsByAccount(accountId).Select(x => x["groupId"].AsGuid);

			var groupFeeds = FeedViews.Find(Query.In("groupId", groupIds.ToBsonArray())).Select(x => x["feedViewId"].AsGuid);

			var deliveredFeeds = SuggestedFeedDeliveries.Find(Query.And(Query.EQ("accountId", accountId), Query.In("feedViewId", groupFeeds.ToBsonArray()))).Select(x => x["feedViewId"].AsGuid);

			return groupFeeds.Where(x => !deliveredFeeds.Contains(x)).ToList();
		}

		public List<SuggestedFeedRow> ListSuggestedFeedsbyGroupId(Guid? groupId) {
			// With a groupId, only that group's feed views are returned. With null, every feed
			// view that has a groupId field at all is returned.
			if (groupId != null) {
				var cursor = FeedViews.Find(Query.EQ("groupId", groupId.Value));
				return cursor.Select(x => this.getSuggestedFeedRow(x)).ToList();

			}
			else {
				var cursor = FeedViews.Find(Query.Exists("groupId", true));
				return cursor.Select(x => this.getSuggestedFeedRow(x)).ToList();
			}
		}
		#region create section
		public void CreateSystem(SystemRow system) {
			// The system is stored as an account document marked with type "system" and deleted
			// set to false.
			var doc = new BsonDocument();
			doc["accountId"] = system.AccountId;
			doc["feedId"] = system.FeedId;
			doc["systemId"] = system.Id;
			doc["name"] = system.Name;
			doc["description"] = optional(system.Description);
			doc["createdUtc"] = system.CreatedUtc;
			doc["disabled"] = system.Disabled;
			doc["deleted"] = false;
			doc["type"] = "system";
			Accounts.Insert(doc);
			// After the insert, the system's feed is marked as an account feed owned by the same
			// accountId.
			Feeds.Update(Query.EQ("feedId", system.FeedId), Update.Set("feedKind", "account").Set("accountId", system.AccountId));
		}
		#endregion

		#region Group search code

		public List<GroupRow> FindGroups(string phrase, bool? includeCustomers = default(bool?), bool? includeAllUsers = default(bool?), bool? includeAnonymous = default(bool?)) {
			// Each include flag excludes its fixed group only when it is explicitly false; null or
			// true leaves the group in. With no conditions the query is null and Find returns
			// every group. For example, a blank phrase with includeCustomers false gives a single
			// NE on the customers groupId.
			var queries = new List<IMongoQuery>();

			if (!string.IsNullOrWhiteSpace(phrase))
				queries.Add(getStartsWithQuery("name", phrase));

			if (includeCustomers.HasValue && !includeCustomers.Value)
				queries.Add(Query.NE("groupId", DatabaseConstants.GroupIds.Customers));

			if (includeAllUsers.HasValue && !includeAllUsers.Value)
				queries.Add(Query.NE("groupId", DatabaseConstants.GroupIds.AllUsers));

			if (includeAnonymous.HasValue && !includeAnonymous.Value)
				queries.Add(Query.NE("groupId", DatabaseConstants.GroupIds.Anonymous));
			
			var query = queries.Count == 0 ? null : Query.And(queries.ToArray());
			var cursor = Groups.Find(query);

			return cursor.Select(x => getGroupRow(x)).ToList();
		}

		#endregion

		#region List search code

		public List<ListRow> FindLists(Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId, int? pagingSize = default(int?), int? currentPage = default(int?)) {
			// The name condition is added whatever the phrase is.
			var queries = new List<IMongoQuery>() { getStartsWithQuery("name", phrase) };

			// With an accountId, a list matches if the account is in allowedAccounts or any of its
			// groups is in allowedGroups. These alternatives are ORed together, then ANDed with
			// the name condition.
			if (accountId.HasValue) {
				var accountIdQueries = new List<IMongoQuery>();
				accountIdQueries.Add(Query.EQ("allowedAccounts.accountId", accountId.Value));
				var groups = ListGroupsByAccount(accountId.Value);
				foreach (var group in groups) {
					accountIdQueries.Add(Query.EQ("allowedGroups.groupId", group.Id));
				}

				queries.Add(Query.Or(accountIdQueries.ToArray()));
			}

			var query = Query.And(queries.ToArray());
			var cursor = Lists.Find(query);
			// currentPage must have a value whenever pagingSize does, or .Value throws. Pages are
			// zero-based: a size of 20 with page 2 skips 40 and returns rows 41 to 60.
			if (pagingSize.HasValue) {
				cursor.Limit = pagingSize.Value;
				cursor.Skip = pagingSize.Value * currentPage.Value;
			}
			// MongoCursor.Count ignores Skip and Limit, so rowsTotal is the full number of
			// matches, not the size of this page.
			rowsTotal = (int)cursor.Count();

			return cursor.Select(x => getListRow(x)).ToList();
		}
		#endregion

		#region Page search code

		public List<PageRow> FindPages(Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId, int? pagingSize, int? currentPage, Guid? entityTypeId = default(Guid?)) {
			var queries = new List<IMongoQuery>();

			if (!string.IsNullOrEmpty(phrase))
				queries.Add(getCaseInsensitiveQuery("name", phrase));

			// Browsable pages, and the others whose feed the account may view.
			var ids = getAllowedDomainSecurityForAccount(currentAccountId, AccessLevel.Viewer);
			// The feeds come from the domain security ids the current account holds at Viewer
			// level or above.
			var feedIds = getAllowedFeeds(ids).Select(x => x["feedId"].AsGuid);
			queries.Add(Query.Or(Query.EQ("isBrowsable", true), Query.In("feedId", feedIds.ToBsonArray())));

			var query = Query.And(queries.ToArray());
			var cursor = Pages.Find(query);
			// Paging works as in FindLists: pages are zero-based, currentPage is required with
			// pagingSize, and rowsTotal counts all matches.
			if (pagingSize.HasValue) {
				cursor.Limit = pagingSize.Value;
				cursor.Skip = pagingSize.Value * currentPage.Value;
			}
			rowsTotal = (int)cursor.Count();

			var list = new List<PageRow>();
			foreach (var row in cursor) {
				list.Add(getPageRow(row));
			}

			return list;
		}

		#endregion
	}
}
