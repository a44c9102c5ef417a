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
		#region Activities, comments and likes

		/// <summary>
		/// Shares and verb actions: a top-level activity of the row's type, delivered to the feed
		/// filters.
		/// </summary>
		public void CreateActivity(ActivityRow row, string[] words, Guid[] feedFilters)
		{
			var doc = new BsonDocument();
			doc["type"] = row.Type;
			doc["activityId"] = row.Id;
			doc["createdBy"] = row.CreatedBy;
			doc["postedUtc"] = DateTime.UtcNow;
			doc["sequence"] = counter(CounterNames.Activity);
			doc["deleted"] = false;
			if (row.Text != null) doc["text"] = row.Text;
			doc["keywords"] = keywords(words);
			if (row.ReferencedActivityId != null) doc["referencedActivityId"] = row.ReferencedActivityId;
			if (row.VerbId != null) doc["verbId"] = row.VerbId;
			if (row.SubjectEntityId != null) doc["subjectEntityId"] = row.SubjectEntityId;
			if (row.DirectObjectEntityId != null) doc["directObjectEntityId"] = row.DirectObjectEntityId;
			doc["sourceId"] = optional(row.Source);
			doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;
			Activities.Insert(doc);
			createActivityDelivery(row.Id, doc["postedUtc"].AsDateTime, doc["sequence"].AsInt64, feedFilters);
		}

		public ActivityCommentRow GetActivityComment(Guid activityCommentId)
		{
			var doc = getSingleActivityDoc(activityCommentId);
			if (doc == null) return null;
			Guid? parentId;
			var comment = findChildActivityDoc(activityCommentId, doc, out parentId);
			return parentId == null ? null : getActivityCommentRow(comment, parentId.Value);
		}

		public List<ActivityCommentRow> GetActivityComments(Guid activityId)
		{
			var doc = getSingleActivityDoc(activityId);
			if (doc == null) return new List<ActivityCommentRow>();
			Guid? parentId;
			return getComments(findChildActivityDoc(activityId, doc, out parentId))
				.Where(x => !x.ContainsNotNull("deleted") || !x["deleted"].AsBoolean)
				.Select(x => getActivityCommentRow(x, activityId)).ToList();
		}

		public ActivityLikeRow GetActivityLike(Guid activityLikeId)
		{
			var doc = getSingleActivityDoc(activityLikeId);
			if (doc == null) return null;
			Guid? parentId;
			var like = findChildActivityDoc(activityLikeId, doc, out parentId);
			return parentId == null ? null : getActivityLikeRow(like, parentId.Value);
		}

		/// <summary>
		/// An activity and the comments, likes, history and answers held inside it.
		/// </summary>
		private IEnumerable<BsonDocument> selfAndChildren(BsonDocument doc)
		{
			return new[] { doc }.Concat(getComments(doc)).Concat(getLikes(doc)).Concat(getHistory(doc)).Concat(getAnswers(doc).SelectMany(selfAndChildren));
		}

		public Guid? GetActivityIdBySourceId(string sourceId)
		{
			foreach (var location in activityLocations)
			{
				var doc = Activities.FindOne(Query.And(Query.EQ(location.Query("sourceId"), sourceId), Query.EQ("deleted", false)));
				if (doc != null)
					return selfAndChildren(doc).First(x => x.ContainsNotNull("sourceId") && x["sourceId"].AsString == sourceId)["activityId"].AsGuid;
			}
			return null;
		}

		public List<Guid> GetActivityIdsByVideoId(Guid fileId)
		{
			return Activities.Find(Query.And(Query.EQ("videoId", fileId), Query.EQ("deleted", false))).Select(x => x["activityId"].AsGuid).ToList();
		}

		#endregion

		#region Search, tasks and timeline

		/// <summary>
		/// Words as they are indexed and asked for: in lower case, so that the two compare alike.
		/// </summary>
		private static BsonArray keywords(IEnumerable<string> words)
		{
			return BsonArray.Create((words ?? new string[0]).Select(x => x.ToLowerInvariant()).ToArray());
		}

		/// <summary>
		/// Live top-level activities holding every word, itself or in a comment or answer, newest
		/// first.
		/// </summary>
		private IEnumerable<BsonDocument> findByWords(string[] words, IEnumerable<Guid> activityIds)
		{
			var byWords = Query.Or(activityLocations.Select(l => (IMongoQuery)Query.All(l.Query("keywords"), keywords(words))).ToArray());
			var queries = new List<IMongoQuery> { Query.EQ("deleted", false), byWords };
			if (activityIds != null) queries.Add(Query.In("activityId", activityIds.ToBsonArray()));
			return Activities.Find(Query.And(queries.ToArray())).OrderByDescending(getMaxSequence);
		}

		/// <summary>
		/// The activities posted to feed filters the account may view.
		/// </summary>
		private IEnumerable<Guid> getViewableActivityIds(Guid accountId)
		{
			return Activities.Find(Query.In("destinationFeedFilterId", getAllowedFeedFilters(getAllowedDomainSecurityForAccount(accountId, AccessLevel.Viewer)).ToBsonArray()))
				.Select(x => x["activityId"].AsGuid);
		}

		/// <summary>
		/// Whether the account may view a top-level activity: one posted to a feed filter it may
		/// view, or to none.
		/// </summary>
		private Func<BsonDocument, bool> viewableBy(Guid accountId)
		{
			var allowed = new HashSet<Guid>(getAllowedFeedFilters(getAllowedDomainSecurityForAccount(accountId, AccessLevel.Viewer)));
			return doc => !doc.ContainsNotNull("destinationFeedFilterId") || allowed.Contains(doc["destinationFeedFilterId"].AsGuid);
		}

		public List<Guid> GetActivityIdsByWords(Guid? accountId, int pageSize, string[] words, Guid? feedFilterId = null)
		{
			IEnumerable<Guid> visible = null;
			if (accountId.HasValue)
				visible = getViewableActivityIds(accountId.Value).ToList();
			if (feedFilterId.HasValue)
			{
				var inFilter = getDeliveredActivityIdsByFeedFilterIds(new[] { feedFilterId.Value });
				visible = visible == null ? inFilter.ToList() : visible.Intersect(inFilter).ToList();
			}
			return findByWords(words, visible).Take(pageSize).Select(x => x["activityId"].AsGuid).ToList();
		}

		public List<Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, Guid? accountId, int pageSize, string[] words, Guid? feedFilterId = null)
		{
			var subscribed = getDeliveredActivityIdsByFeedFilterIds(new[] { feedFilterId ?? getStreamFeedFilterId(accountId ?? currentAccountId) });
			subscribed = subscribed.Intersect(getViewableActivityIds(currentAccountId));
			return findByWords(words, subscribed.ToList()).Take(pageSize).Select(x => x["activityId"].AsGuid).ToList();
		}

		/// <summary>
		/// Open tasks whose due time has come by the date.
		/// </summary>
		public Guid[] ListDueTasks(DateTime date)
		{
			return Activities.Find(Query.And(Query.EQ("type", ActivityTypes.Task), Query.EQ("deleted", false),
				Query.NE("completed", true), Query.LTE("dueUtc", date.ToUniversalTime())))
				.Select(x => x["activityId"].AsGuid).ToArray();
		}

		/// <summary>
		/// The account's own posts counted by local day of the year, with the most commented and
		/// liked post of each day highlighted.
		/// </summary>
		public TimelineQueryResults ListTimeline(DateTime startDate, DateTime endDate, Guid currentAccountId)
		{
			var days = Activities.Find(Query.And(Query.EQ("createdBy", currentAccountId), Query.EQ("deleted", false),
				Query.GTE("postedUtc", startDate.ToUniversalTime()), Query.LT("postedUtc", endDate.ToUniversalTime())))
				.GroupBy(x => x["postedUtc"].ToUniversalTime().ToLocalTime().Date).OrderBy(x => x.Key).ToList();
			return new TimelineQueryResults(
				days.Select(x => new TimelineDayRow(x.Key.DayOfYear, x.Key.Year, x.Count())),
				days.Select(x => x.OrderByDescending(a => getComments(a).Count() + getLikes(a).Count()).ThenByDescending(getMaxSequence).First()["activityId"].AsGuid).ToList());
		}

		#endregion

		#region Files

		public FileSummary GetFileSummary(Guid fileId)
		{
			return getFileSummary(fileId);
		}

		/// <summary>
		/// Members of a conversation may see the files its messages carry.
		/// </summary>
		public bool CanViewMessageFileAttachment(Guid fileId, Guid accountId)
		{
			return Conversations.Count(Query.And(Query.EQ("directMessages.fileIds", fileId), Query.EQ("members.accountId", accountId))) > 0;
		}

		/// <summary>
		/// Sets the status of one version, or of every version of the file when no version is named.
		/// </summary>
		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText)
		{
			var query = fileVersionId != null ? Query.EQ("fileDataId", fileVersionId.Value) : Query.EQ("fileId", fileId.Value);
			var result = Files.Update(query, Update.Set("processingStatus", processingStatus).Set("processingStatusText", optional(processingStatusText)), UpdateFlags.Multi, SafeMode.True);
			if (result.DocumentsAffected < 1)
				throw new ItemNotFoundException();
		}

		#endregion

		public IDictionary<Guid, int> ListUnreadNotificationsByClient()
		{
			return Notifications.Find(Query.And(Query.EQ("isRead", false), Query.NE("clientId", BsonNull.Value), Query.Exists("clientId", true)))
				.GroupBy(x => x["clientId"].AsGuid).ToDictionary(x => x.Key, x => x.Count());
		}
	}
}
