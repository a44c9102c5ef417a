namespace Pulse.Data
{
	#region Using Directives
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Newtonsoft.Json;
	using MongoDB.Bson;
	using MongoDB.Bson.Serialization.Attributes;
	using MongoDB.Driver;
	using MongoDB.Driver.Builders;
	using Pulse;
	using Nordetra.Data;
	using protobuf = global::ProtoBuf;
	using Pulse.Text;
	#endregion

	/// <summary>
	/// A Database implemented using MongoDB
	/// </summary>
	public partial class MongoDatabase : IDatabase
	{
		#region Pages

		/// <summary>
		/// Updates the specified page.
		/// </summary>
		/// <param name="page">The page.</param>
		public void UpdatePage(PageRow page)
		{
			// The page's feed, creation time and other fields stay as they are.
			var pages = _database.GetCollection("pages");
			pages.Update(Query.EQ("pageId", page.Id), MongoDB.Driver.Builders.Update
				.Set("name", page.Name)
				.Set("description", optional(page.Description))
				.Set("isBrowsable", page.IsBrowsable)
				.Set("externalAccessLevel", page.ExternalAccessLevel)
				.Set("emailAddress", optional(page.EmailAddress)));
		}

		#endregion

		#region Users

		/// <summary>
		/// Updates the specified user.
		/// </summary>
		/// <param name="user">The user.</param>
		public void UpdateUser(UserRow user)
		{
			UpdateBuilder update = new UpdateBuilder();

			update.Set("firstName", optional(user.FirstName));
			update.Set("lastName", optional(user.LastName));
			update.Set("title", optional(user.Title));
			update.Set("location", optional(user.Location));
			update.Set("phone", optional(user.Phone));
			update.Set("cell", optional(user.Cell));
			update.Set("emailAddress", optional(user.EmailAddress));
			update.Set("department", optional(user.Department));
			update.Set("defaultLanguage", optional(user.DefaultLanguage));
			if (user.AllowImpersonation != null) update.Set("allowImpersonation", user.AllowImpersonation);

			var res = Accounts.Update(Query.EQ("accountId", user.AccountId), update, SafeMode.True);
			if (res.DocumentsAffected < 1)
			{
				throw new ItemNotFoundException();
			}
		}

		#endregion

		#region Logins

		/// <summary>
		/// Validates the login.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// <returns></returns>
		public Guid? ValidateLogin(string userName, string password)
		{
			string pattern = "^" + Regex.Escape(userName ?? string.Empty) + "$";
			BsonDocument login = Logins.FindOne(Query.And(Query.Matches("userName", new BsonRegularExpression(pattern, "i")), Query.EQ("password", password)));
			if (login == null) return null;
			return login["loginId"].AsGuid;
		}

		#endregion

		#region Activities

		/// <summary>
		/// Creates the activity assignment.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="activityId">The activity id.</param>
		/// <param name="assignedByAccountId">The assigned by account id.</param>
		/// <param name="assignedUtc">The assigned UTC.</param>
		/// <param name="assignedToAccountId">The assigned to account id.</param>
		public void CreateActivityAssignment(Guid id, Guid activityId, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId)
		{
			// activity assignments
			BsonDocument assignDoc = new BsonDocument();
			assignDoc["activityAssignmentId"] = id;
			assignDoc["assignedByAccountId"] = assignedByAccountId;
			assignDoc["assignedUtc"] = assignedUtc;
			assignDoc["assignedToAccountId"] = assignedToAccountId;
			assignDoc["accepted"] = BsonNull.Value;
			assignDoc["acceptedUtc"] = BsonNull.Value;
			Activities.Update(Query.EQ("activityId", activityId), MongoDB.Driver.Builders.Update.Push("assignment", assignDoc));
		}

		/// <summary>
		/// Updates the activity assignment.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="assignedByAccountId">The assigned by account id.</param>
		/// <param name="assignedUtc">The assigned UTC.</param>
		/// <param name="assignedToAccountId">The assigned to account id.</param>
		public void UpdateActivityAssignment(Guid id, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId)
		{
			Activities.Update(
				Query.EQ("assignment.activityAssignmentId", id),
				MongoDB.Driver.Builders.Update
					.Set("assignment.$.assignedByAccountId", assignedByAccountId)
					.Set("assignment.$.assignedUtc", assignedUtc)
					.Set("assignment.$.assignedToAccountId", assignedToAccountId));
		}

		/// <summary>
		/// Updates the activity assignment.
		/// </summary>
		/// <param name="activityId">The activity id.</param>
		/// <param name="accountId">The account id.</param>
		/// <param name="accepted">if set to <c>true</c> [accepted].</param>
		public void UpdateActivityAssignment(Guid activityId, Guid accountId, bool accepted)
		{
			Activities.Update(
				Query.And(
					Query.EQ("activityId", activityId),
					Query.EQ("assignment.assignedToAccountId", accountId)),
				MongoDB.Driver.Builders.Update
					.Set("assignment.$.acceptedUtc", DateTime.UtcNow)
					.Set("assignment.$.accepted", accepted));
		}

		/// <summary>
		/// Deletes the activity assignment.
		/// </summary>
		/// <param name="id">The id.</param>
		public void DeleteActivityAssignment(Guid id)
		{
			Activities.Update(
				Query.EQ("assignment.activityAssignmentId", id),
				MongoDB.Driver.Builders.Update.Pull("assignment", Query.EQ("activityAssignmentId", id)));
		}

		/// <summary>
		/// Lists the activity assignments.
		/// </summary>
		/// <param name="activityId">The activity id.</param>
		/// <returns></returns>
		public List<ActivityAssignmentRow> ListActivityAssignments(Guid activityId)
		{
			var activity = Activities.FindOne(Query.EQ("activityId", activityId));
			if (activity.ContainsNotNull("assignment") == true)
			{
				return activity["assignment"].AsBsonArray.OfType<BsonDocument>().Select(x => getActivityAssignmentRow(x, activityId)).ToList();
			}
			else
			{
				return new List<ActivityAssignmentRow>();
			}
		}

		private ActivityAssignmentRow getActivityAssignmentRow(BsonDocument doc, Guid activityId)
		{
			if (doc == null) return null;
			return new ActivityAssignmentRow(
				doc["activityAssignmentId"].AsGuid,
				activityId,
				doc["assignedToAccountId"].AsGuid,
				doc["assignedByAccountId"].AsGuid,
				doc["assignedUtc"].AsDateTime,
				doc.ContainsNotNull("acceptedUtc") ? (DateTime?)doc["acceptedUtc"].AsDateTime : null,
				doc.ContainsNotNull("accepted") ? (bool?)doc["accepted"].AsBoolean : null);
		}

		/// <summary>
		/// Updates the activity task.
		/// </summary>
		/// <param name="activityId">The activity id.</param>
		/// <param name="accountId">The account id.</param>
		/// <param name="completed">if set to <c>true</c> [completed].</param>
		public void UpdateActivityTask(Guid activityId, Guid accountId, bool completed)
		{
			UpdateBuilder update = null;
			if (completed)
			{
				update = MongoDB.Driver.Builders.Update.Set("completed", true).Set("completedUtc", DateTime.UtcNow).Set("completedBy", accountId);
			}
			else
			{
				update = MongoDB.Driver.Builders.Update.Unset("completed").Unset("completedUtc").Unset("completedBy");
			}
			Activities.Update(Query.EQ("activityId", activityId), update);
		}

		#endregion

		#region Activity Histories

		/// <summary>
		/// Creates the activity history.
		/// </summary>
		/// <param name="history">The history.</param>
		/// <param name="words">The words.</param>
		/// <param name="feedFilters">The feed filters.</param>
		/// <param name="deliverToSearchSubscriptions">if set to <c>true</c> [deliver to search subscriptions].</param>
		public void CreateActivityHistory(ActivityHistoryRow history, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
		{
			BsonDocument doc = new BsonDocument();
			if (history.Text != null) doc["text"] = history.Text;
			doc["activityId"] = history.Id;
			doc["postedUtc"] = DateTime.UtcNow;
			doc["createdBy"] = history.CreatedBy;
			doc["type"] = ActivityTypes.History;
			doc["sequence"] = counter(CounterNames.Activity);
			doc["deleted"] = false;
			doc["subType"] = (int)history.SubType;
			doc["referencedAccountId"] = optional(history.ReferencedAccountId);
			doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

			SafeModeResult res = Activities.Update(
				Query.EQ("activityId", history.ReferencedActivityId),
				MongoDB.Driver.Builders.Update.Push("history", doc),
				SafeMode.True);

			if (res.DocumentsAffected < 1)
			{
				throw new ItemNotFoundException();
			}

			createActivityDelivery(history.Id, doc["postedUtc"].AsDateTime, doc["sequence"].AsInt64, withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));
		}

		/// <summary>
		/// Gets the activity history.
		/// </summary>
		/// <param name="activityHistoryId">The activity history id.</param>
		/// <returns></returns>
		public ActivityHistoryRow GetActivityHistory(Guid activityHistoryId)
		{
			var doc = Activities.FindOne(Query.ElemMatch("history", Query.And(Query.EQ("activityId", activityHistoryId), Query.EQ("deleted", false))));
			if (doc == null) return null;

			foreach (BsonDocument row in doc["history"].AsBsonArray)
			{
				if (row["activityId"].AsGuid == activityHistoryId)
				{
					return getActivityHistoryRow(row, doc["activityId"].AsGuid, row.ContainsNotNull("referencedAccountId") ? row["referencedAccountId"].AsNullableGuid : null);
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the activity histories.
		/// </summary>
		/// <param name="historyId">The history id.</param>
		/// <returns></returns>
		public List<ActivityHistoryRow> GetActivityHistories(Guid historyId)
		{
			var doc = Activities.FindOne(Query.EQ("activityId", historyId));
			if (doc == null) return null;

			var list = new List<ActivityHistoryRow>();
			foreach (BsonDocument row in doc["history"].AsBsonArray)
			{
				if (row["deleted"].AsBoolean == false)
				{
					list.Add(getActivityHistoryRow(row, historyId, row.ContainsNotNull("referencedAccountId") ? row["referencedAccountId"].AsNullableGuid : null));
				}
			}
			return list;
		}

		#endregion

		#region Subscription Deliveries

		/// <summary>
		/// Delivers the feed subscription.
		/// </summary>
		/// <param name="feedSubscriptionId">The feed subscription id.</param>
		public void DeliverFeedSubscription(Guid feedSubscriptionId)
		{
			// The followed filter's activities go into the follower's own primary filter, the
			// stream its subscriptions are read from.
			var accountDoc = Accounts.FindOne(Query.EQ("subscriptions.subscriptionId", feedSubscriptionId));
			if (accountDoc == null) throw new ItemNotFoundException();
			var subscription = getAccountSubscriptions(accountDoc).Single(x => x["subscriptionId"].AsGuid == feedSubscriptionId);
			var stream = getPrimaryFeedFilter(getFeedDoc(accountDoc["feedId"].AsGuid));
			if (stream.Id == subscription["feedFilterId"].AsGuid) return;
			foreach (var delivery in ActivityDeliveries.Find(Query.EQ("feedFilterId", subscription["feedFilterId"].AsGuid)).ToList())
				deliverActivityToFeedFilter(delivery["activityId"].AsGuid, stream.Id, delivery["activityPostedUtc"].ToUniversalTime(), delivery["sequence"].AsInt64, false);
		}

		/// <summary>
		/// Undelivers the feed subscription.
		/// </summary>
		/// <param name="feedSubscriptionId">The feed subscription id.</param>
		public void UndeliverFeedSubscription(Guid feedSubscriptionId)
		{
			// Takes back what DeliverFeedSubscription delivered; the follower's own posts, which
			// are primary deliveries, stay.
			var accountDoc = Accounts.FindOne(Query.EQ("subscriptions.subscriptionId", feedSubscriptionId));
			if (accountDoc == null) throw new ItemNotFoundException();
			var subscription = getAccountSubscriptions(accountDoc).Single(x => x["subscriptionId"].AsGuid == feedSubscriptionId);
			var stream = getPrimaryFeedFilter(getFeedDoc(accountDoc["feedId"].AsGuid));
			if (stream.Id == subscription["feedFilterId"].AsGuid) return;
			var activityIds = ActivityDeliveries.Find(Query.EQ("feedFilterId", subscription["feedFilterId"].AsGuid)).Select(x => x["activityId"].AsGuid).Distinct();
			ActivityDeliveries.Remove(Query.And(Query.EQ("feedFilterId", stream.Id), Query.EQ("isPrimary", false), Query.In("activityId", activityIds.ToBsonArray())));
		}

		#endregion

		#region Delivery Activities

		/// <summary>
		/// Gets the activity delivery.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns></returns>
		public ActivityDeliveryRow GetActivityDelivery(Guid id)
		{
			return getActivityDeliveryRow(ActivityDeliveries.FindOne(Query.EQ("activityDeliveryId", id)));
		}

		/// <summary>
		/// Sets the state of the activity delivery.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="state">The state.</param>
		public void SetActivityDeliveryState(Guid id, ActivityDeliveryState state)
		{
			ActivityDeliveries.Update(Query.EQ("activityDeliveryId", id), MongoDB.Driver.Builders.Update.Set("state", state));
		}

		#endregion

		#region Page

		/// <summary>
		/// Gets the page by email address.
		/// </summary>
		/// <param name="emailAddress">The email address.</param>
		/// <returns></returns>
		public PageRow GetPageByEmailAddress(string emailAddress)
		{
			return getPageRow(Pages.FindOne(Query.EQ("emailAddress", emailAddress)));
		}

		#endregion

		#region Tasks

		/// <summary>
		/// Gets the task completion percentage.
		/// </summary>
		/// <param name="currentAccountId">The current account id.</param>
		/// <param name="accountId">The account id.</param>
		/// <param name="listId">The list identifier.</param>
		/// <param name="feedFilterId">The feed filter identifier.</param>
		/// <param name="taskFilter"></param>
		/// <param name="tagIds"></param>
		/// <returns>
		/// The task completion percentage
		/// </returns>
		public int GetTaskCompletionPercentage(
			Guid currentAccountId,
			Guid? accountId = null,
			Guid? listId = null,
			Guid? feedFilterId = null,
			string taskFilter = "",
			string tagIds = "")
		{
			// get the relevant feed for the account
			BsonArray deliveredActivityIds = null;
			if (feedFilterId != null)
			{
				deliveredActivityIds = getDeliveredActivityIdsByFeedFilterId(feedFilterId.Value).ToBsonArray();
			}
			else
			{
				var account = getAccountDoc(currentAccountId);
				var feed = getFeedDoc(account["feedId"].AsGuid);
				var feedFilter = getPrimaryFeedFilter(feed);
				getDeliveredActivityIdsByFeedFilterId(feedFilter.Id);
			}

			if (accountId == null) accountId = currentAccountId;

			var queriesCompleted = new List<QueryComplete>
			{
				Query.EQ("type", ActivityTypes.Task),
				Query.EQ("completed", true),
				Query.ElemMatch(
					"assignment",
					Query.And(Query.EQ("assignedToAccountId", accountId), Query.EQ("accepted", true)))
			};

			var queriesTotal = new List<QueryComplete>
			{
				Query.EQ("type", ActivityTypes.Task),
				Query.ElemMatch(
					"assignment",
					Query.And(Query.EQ("assignedToAccountId", accountId), Query.EQ("accepted", true)))
			};

			if (listId != null)
			{
				var list = Lists.FindOne(Query.EQ("listId", listId));
				var activityIds = getListActivityIds(list);
				queriesCompleted.Add(Query.In("activityId", activityIds.ToBsonArray()));
				queriesTotal.Add(Query.In("activityId", activityIds.ToBsonArray()));
			}

			// A given feed filter counts only the tasks delivered to it.
			if (deliveredActivityIds != null)
			{
				queriesCompleted.Add(Query.In("activityId", deliveredActivityIds));
				queriesTotal.Add(Query.In("activityId", deliveredActivityIds));
			}

			var activitiesCompleted = Activities.Count(Query.And(queriesCompleted.ToArray()));
			var activitiesTotal = Activities.Count(Query.And(queriesTotal.ToArray()));

			if (activitiesCompleted == 0 || activitiesTotal == 0)
			{
				return 0;
			}
			return (int)Math.Round((double)activitiesCompleted / (double)activitiesTotal * 100);
		}

		#endregion

		#region Questions

		/// <summary>
		/// Finds the questions by phrase.
		/// </summary>
		/// <param name="currentAccountId">The current account id.</param>
		/// <param name="phrase">The phrase.</param>
		/// <returns></returns>
		public List<QuestionActivitySummaryRow> FindQuestionsByPhrase(Guid currentAccountId, string phrase)
		{
			// extract the words from the phrase
			WordParser parser = new WordParser();
			string[] words = parser.Parse(phrase);

			var activities = getViewableActivityIds(currentAccountId);

			var docs = Activities.Find(Query.And(
				Query.EQ("type", ActivityTypes.Question),
				Query.All("keywords", keywords(words)),
				Query.In("activityId", activities.ToBsonArray())));

			return docs.Select(x => getQuestionActivitySummaryRow(x)).ToList();
		}

		/// <summary>
		/// Finds the files that apply to a given phrase.
		/// </summary>
		/// <param name="currentAccountId">The account requesting the files.</param>
		/// <param name="phrase">The phrase.</param>
		/// <returns></returns>
		public List<Guid> FindFilesByPhrase(Guid currentAccountId, string phrase)
		{
			// extract the words from the phrase
			var parser = new WordParser();
			string[] words = parser.Parse(phrase);

			var activities = getViewableActivityIds(currentAccountId);

			var docs = Activities.Find(Query.And(
				Query.EQ("type", ActivityTypes.Message),
				Query.Exists("fileId", true),
				Query.All("keywords", keywords(words)),
				Query.In("activityId", activities.ToBsonArray())));

			return docs.Select(x => getMessageQueryRow(x).Id).ToList();
		}

		#endregion

		#region Files

		/// <summary>
		/// Gets the file version.
		/// </summary>
		/// <param name="fileId">The file id.</param>
		/// <param name="version">The version.</param>
		/// <param name="includeData">if set to <c>true</c> [include data].</param>
		/// <returns></returns>
		public FileVersionRow GetFileVersion(Guid fileId, int version, bool includeData)
		{
			var doc = Files.FindOne(Query.And(Query.EQ("fileId", fileId), Query.EQ("version", version)));
			return getFileVersionRow(doc, includeData);
		}

		#endregion

		#region Conversations

		/// <summary>
		/// Lists the conversations.
		/// </summary>
		/// <param name="accountId">The account id.</param>
		/// <param name="unread">if set to <c>true</c> [unread].</param>
		/// <returns></returns>
		public List<ConversationRow> ListConversations(Guid accountId, bool unread)
		{
			var docs = Conversations.Find(Query.EQ("members.accountId", accountId));

			var convos = new List<ConversationRow>();
			foreach (var doc in docs)
			{
				if (doc != null)
				{
					long lastReadSequence = getLastReadSequence(accountId, doc);

					if (unread == true)
					{
						if (doc.ContainsNotNull("directMessages") == true)
						{
							if (doc["directMessages"].AsBsonArray.OfType<BsonDocument>().Count(
								x => x["from"].AsGuid != accountId && x["sequence"].AsInt64 > lastReadSequence) > 0)
							{
								convos.Add(getConversationRow(accountId, doc));
							}
						}
					}
					else
					{
						convos.Add(getConversationRow(accountId, doc));
					}
				}
			}
			return convos;
		}

		#endregion

		#region Direct Messages

		/// <summary>
		/// Creates the direct message.
		/// </summary>
		/// <param name="row">The row.</param>
		public void CreateDirectMessage(DirectMessageRow row)
		{
			BsonDocument doc = new BsonDocument();
			doc["directMessageId"] = row.Id;
			doc["text"] = row.Text;
			doc["from"] = row.FromAccountId;
			doc["postedUtc"] = DateTime.UtcNow;
			doc["via"] = row.Via;
			if (row.Files != null) doc["fileIds"] = new BsonArray(row.Files.Where(x => x != null).Select(x => x.Id));

			// calculate unique, temporal-ordered, number
			doc["sequence"] = counter(CounterNames.DirectMessage);

			SafeModeResult res = Conversations.Update(
				Query.EQ("conversationId", row.ConversationId),
				MongoDB.Driver.Builders.Update.Push("directMessages", doc),
				SafeMode.True);

			if (res.DocumentsAffected < 1)
			{
				throw new ItemNotFoundException();
			}
		}

		/// <summary>
		/// Gets the direct message.
		/// </summary>
		/// <param name="currentAccountId">The account requesting this information.</param>
		/// <param name="id">The direct message id.</param>
		/// <returns></returns>
		public DirectMessageRow GetDirectMessage(Guid currentAccountId, Guid id)
		{
			var convo = Conversations.FindOne(
				Query.And(Query.EQ("directMessages.directMessageId", id), Query.EQ("members.accountId", currentAccountId)));

			long lastReadSequence = getLastReadSequence(currentAccountId, convo);

			var doc = convo["directMessages"].AsBsonArray.OfType<BsonDocument>().Single(x => x["directMessageId"].AsGuid == id);

			return getDirectMessageRow(doc, currentAccountId, convo["conversationId"].AsGuid, lastReadSequence);
		}

		/// <summary>
		/// Lists the direct messages.
		/// </summary>
		/// <param name="conversationId">The conversation id.</param>
		/// <returns></returns>
		public List<DirectMessageRow> ListDirectMessages(Guid currentAccountId, Guid conversationId, long? before, long? after, int pageSize)
		{
			var convo = Conversations.FindOne(Query.And(
				Query.EQ("conversationId", conversationId),
				Query.EQ("members.accountId", currentAccountId)));

			return getDirectMessages(currentAccountId, before, after, pageSize, convo);
		}

		/// <summary>
		/// Finds the direct messages.
		/// </summary>
		/// <param name="currentAccountId">The current account id.</param>
		/// <param name="phrase">The phrase.</param>
		/// <param name="before">The before.</param>
		/// <param name="after">The after.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <returns></returns>
		public List<DirectMessageRow> FindDirectMessages(Guid currentAccountId, string phrase, long? before, long? after, int pageSize)
		{
			return findDirectMessages(currentAccountId, null, phrase, before, after, pageSize);
		}

		/// <summary>
		/// Finds the direct messages.
		/// </summary>
		/// <param name="currentAccountId">The current account id.</param>
		/// <param name="conversationId">The conversation id.</param>
		/// <param name="phrase">The phrase.</param>
		/// <param name="before">The before.</param>
		/// <param name="after">The after.</param>
		/// <param name="pageSize">Size of the page.</param>
		/// <returns></returns>
		public List<DirectMessageRow> FindDirectMessages(Guid currentAccountId, Guid conversationId, string phrase, long? before, long? after, int pageSize)
		{
			return findDirectMessages(currentAccountId, conversationId, phrase, before, after, pageSize);
		}

		private List<DirectMessageRow> findDirectMessages(Guid currentAccountId, Guid? conversationId, string phrase, long? before, long? after, int pageSize)
		{
			// The messages are searched in every conversation the account belongs to, and only
			// the matching ones are returned.
			var queries = new List<QueryComplete>
			{
				Query.EQ("members.accountId", currentAccountId),
				getCaseInsensitiveQuery("directMessages.text", phrase)
			};

			if (conversationId.HasValue)
			{
				queries.Add(Query.EQ("conversationId", conversationId.Value));
			}

			var pattern = new Regex("^" + Regex.Escape(phrase ?? ""), RegexOptions.IgnoreCase);
			return Conversations.Find(Query.And(queries.ToArray()))
				.SelectMany(convo => getDirectMessages(currentAccountId, before, after, int.MaxValue, convo).Where(x => pattern.IsMatch(x.Text ?? "")))
				.OrderByDescending(x => x.Sequence).Take(pageSize).ToList();
		}

		#endregion
	}
}
