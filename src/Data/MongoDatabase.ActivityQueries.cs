/*
 * Builds paged lists of activity ids, and counts of new activities, for feed filters, feeds,
 * lists, feed views, mentions, authors, questions and an account's stream. Each public method
 * first gathers top-level activity documents from one source: delivery records, list tags, mention
 * queries or direct queries on Activities. pageActivityIds then runs them through one in-memory
 * chain of visibility, view, question, task and tag filters, an optional reordering, and a skip
 * and take. The count methods reuse viewableBy and inView on the same sources, so a page and its
 * new-message badge apply the same visibility and view rules.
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
		#region Activity id queries

		/// <summary>
		/// The top-level activities delivered to any of the feed filters, newest first.
		/// </summary>
		private List<BsonDocument> getDeliveredActivityDocs(IEnumerable<Guid> feedFilterIds)
		{
			// An activity delivered to several of the filters has one delivery record per filter,
			// so Distinct keeps it from being loaded twice. An empty id list returns at once and
			// sends no query.
			var ids = ActivityDeliveries.Find(Query.In("feedFilterId", feedFilterIds.ToBsonArray())).Select(x => x["activityId"].AsGuid).Distinct().ToList();
			return ids.Count == 0 ? new List<BsonDocument>() : getActivityDocsByIds(ids);
		}

		private static bool hasValue(BsonDocument doc, string name)
		{
			return doc.ContainsNotNull(name);
		}

		/// <summary>
		/// Whether an activity passes a feed view: questions, images, documents, links, articles,
		/// tasks or videos.
		/// </summary>
		private static bool inView(BsonDocument doc, FeedViewFilter view)
		{
			int type = doc["type"].AsInt32;
			switch (view)
			{
				case FeedViewFilter.Questions: return type == (int)ActivityTypes.Question;
				case FeedViewFilter.Tasks: return type == (int)ActivityTypes.Task;
				case FeedViewFilter.Images: return hasValue(doc, "imageId");
				// An activity carrying both fileId and videoId counts as a video, so it shows
				// under Videos and not under Documents.
				case FeedViewFilter.Documents: return hasValue(doc, "fileId") && !hasValue(doc, "videoId");
				case FeedViewFilter.Videos: return hasValue(doc, "videoId");
				case FeedViewFilter.Links: return hasValue(doc, "hyperlinkId");
				case FeedViewFilter.Articles: return hasValue(doc, "html") && hasValue(doc, "title") && type == (int)ActivityTypes.Message;
				// FeedViewFilter.All, and any value without a case, lets every activity through.
				default: return true;
			}
		}

		private static bool assignedTo(BsonDocument task, Func<BsonDocument, bool> test)
		{
			// A task with no assignment array is assigned to no one, and any array entry that is
			// not a document is skipped.
			return task.ContainsNotNull("assignment") && task["assignment"].AsBsonArray.OfType<BsonDocument>().Any(test);
		}

		/// <summary>
		/// The accounts reporting to the account, from its "manager" relationships.
		/// </summary>
		private List<Guid> directReports(Guid accountId)
		{
			var accountDoc = getAccountDoc(accountId);
			if (accountDoc == null || !accountDoc.ContainsNotNull("relationships")) return new List<Guid>();
			// Every relationship entry that has an accountId is taken, whatever kind of
			// relationship it is.
			return accountDoc["relationships"].AsBsonArray.OfType<BsonDocument>().Where(x => x.ContainsNotNull("accountId")).Select(x => x["accountId"].AsGuid).ToList();
		}

		/// <summary>
		/// Applies the view, question, task and tag filters and the order to activities, newest
		/// first, then takes pageSize of them from row index afterRowIndex.
		/// </summary>
		private List<Guid> pageActivityIds(IEnumerable<BsonDocument> docs, Guid currentAccountId, int pageSize, long? afterRowIndex, FeedViewFilter view,
			QuestionsActivityView questionFilter, TaskFilter taskFilter, string tagIds, ActivityOrder order)
		{
			// viewableBy loads the account's allowed feed filters once for the whole call. Every
			// step up to the ToList at the end is lazy, so all filters and the order run in a
			// single pass over the source.
			docs = docs.Where(viewableBy(currentAccountId)).Where(x => inView(x, view));

			if (view == FeedViewFilter.Questions)
			{
				switch (questionFilter)
				{
					// A question counts as unanswered when it has no answers field or an empty
					// answers array.
					case QuestionsActivityView.Unanswered: docs = docs.Where(x => !x.ContainsNotNull("answers") || x["answers"].AsBsonArray.Count == 0); break;
					case QuestionsActivityView.My: docs = docs.Where(x => x["createdBy"].AsGuid == currentAccountId); break;
					case QuestionsActivityView.Followed: docs = docs.Where(x => x.ContainsNotNull("subscriptions") && x["subscriptions"].AsBsonArray.Contains(currentAccountId)); break;
					case QuestionsActivityView.Uncategorized:
						// Unlike the tag filter below, this loads every list to learn which
						// activities are tagged anywhere. Activities tagged into no list at all
						// pass.
						var listed = new HashSet<Guid>(Lists.FindAll().SelectMany(getListActivityIds));
						docs = docs.Where(x => !listed.Contains(x["activityId"].AsGuid));
						break;
				}
			}

			if (view == FeedViewFilter.Tasks)
			{
				switch (taskFilter)
				{
					// The tasks are matched on the assignment entries' assignedToAccountId and
					// assignedByAccountId, and a task passes when any one entry matches.
					case TaskFilter.MyTasks: docs = docs.Where(x => assignedTo(x, a => a["assignedToAccountId"].AsGuid == currentAccountId)); break;
					case TaskFilter.AssignedByMe: docs = docs.Where(x => assignedTo(x, a => a["assignedByAccountId"].AsGuid == currentAccountId)); break;
					case TaskFilter.AssignedToMyDirectReports:
						// The reports are read once and captured, so they are not loaded again for
						// each task.
						var reports = directReports(currentAccountId);
						docs = docs.Where(x => assignedTo(x, a => reports.Contains(a["assignedToAccountId"].AsGuid)));
						break;
				}
			}

			if (!string.IsNullOrWhiteSpace(tagIds))
			{
				// tagIds is a comma-separated list of list ids. For example "A, B," yields A and B
				// after empty entries are dropped and the rest trimmed. An entry that is not a
				// Guid makes Guid.Parse throw.
				var listIds = tagIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Guid.Parse(x.Trim())).ToBsonArray();
				// An activity passes when it is tagged into any of the named lists.
				var tagged = new HashSet<Guid>(Lists.Find(Query.In("listId", listIds)).SelectMany(getListActivityIds));
				docs = docs.Where(x => tagged.Contains(x["activityId"].AsGuid));
			}

			switch (order)
			{
				case ActivityOrder.DateDue:
					// Soonest due first. Activities with no due date sort last because they take
					// DateTime.MaxValue. OrderBy is stable, so equal dates keep the source's
					// newest-first order.
					docs = docs.OrderBy(x => x.ContainsNotNull("dueUtc") ? x["dueUtc"].ToUniversalTime() : DateTime.MaxValue);
					break;
				case ActivityOrder.DateCompleted:
					// Most recently completed first. Activities that are not completed sort last
					// because they take DateTime.MinValue. ActivityOrder.None keeps the source
					// order.
					docs = docs.OrderByDescending(x => x.ContainsNotNull("completedUtc") ? x["completedUtc"].ToUniversalTime() : DateTime.MinValue);
					break;
			}

			// afterRowIndex is a row offset, not a sequence, and null starts at zero. With
			// afterRowIndex 40 and pageSize 20, rows 40 to 59 are returned.
			return docs.Skip((int)(afterRowIndex ?? 0)).Take(pageSize).Select(x => x["activityId"].AsGuid).ToList();
		}

		public List<Guid> ListMessageIdsForFeedFilter(Guid feedFilterId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			return pageActivityIds(getDeliveredActivityDocs(new[] { feedFilterId }), currentAccountId, pageSize, afterRowIndex, view, questionFilter, taskFilter, tagIds, order);
		}

		/// <summary>
		/// The activities of the list's feed filters together with the activities tagged into it.
		/// </summary>
		private List<BsonDocument> getListActivityDocs(Guid listId)
		{
			var listDoc = Lists.FindOne(Query.EQ("listId", listId));
			if (listDoc == null) return new List<BsonDocument>();
			// The tagged ids are listed once, so an empty tag set skips the database lookup.
			var tagged = getListActivityIds(listDoc).ToList();
			// Concatenating delivered and tagged activities breaks the order, and an activity can
			// arrive from both. So duplicates are merged by activityId, keeping the first, and the
			// result is sorted again by getMaxSequence.
			return getDeliveredActivityDocs(getListFeedFilterIds(listDoc))
				.Concat(tagged.Count == 0 ? new List<BsonDocument>() : getActivityDocsByIds(tagged))
				.GroupBy(x => x["activityId"].AsGuid).Select(x => x.First())
				.OrderByDescending(getMaxSequence).ToList();
		}

		public List<Guid> ListMessageIdsForList(Guid listId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			return pageActivityIds(getListActivityDocs(listId), currentAccountId, pageSize, afterRowIndex, view, questionFilter, taskFilter, tagIds, order);
		}

		/// <summary>
		/// The feed filters a view holds, itself and through its feeds.
		/// </summary>
		private List<Guid> getFeedViewFeedFilterIds(Guid feedViewId)
		{
			return ListFeedViewMembers(feedViewId).SelectMany<FeedViewMemberRow, Guid>(member =>
			{
				// A member names either a feed filter directly or a whole feed. A member with
				// neither makes FeedId.Value throw.
				if (member.FeedFilterId.HasValue) return new[] { member.FeedFilterId.Value };
				var feedDoc = Feeds.FindOne(Query.EQ("feedId", member.FeedId.Value));
				// A feed that no longer exists adds no filters. Distinct removes filters reached
				// both directly and through their feed.
				return feedDoc == null ? new Guid[0] : getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid);
			}).Distinct().ToList();
		}

		public List<Guid> ListMessageIdsForFeedView(Guid feedViewId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All,
			TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			// Feed views have no question sub-filter. Recent matches no case in pageActivityIds,
			// so it applies none.
			return pageActivityIds(getDeliveredActivityDocs(getFeedViewFeedFilterIds(feedViewId)), currentAccountId, pageSize, afterRowIndex, view, QuestionsActivityView.Recent, taskFilter, tagIds, order);
		}

		private List<BsonDocument> getMentionDocs(Guid accountId)
		{
			// An account counts as mentioned when its id appears under mentions at any activity
			// location, in the activity itself or nested in it. Only the top-level deleted flag is
			// checked.
			return Activities.Find(Query.And(Query.EQ("deleted", false), Query.Or(activityLocations.Select(l => (IMongoQuery)Query.EQ(l.Query("mentions.accountId"), accountId)).ToArray())))
				.OrderByDescending(getMaxSequence).ToList();
		}

		public List<Guid> ListMessageIdsForMentions(Guid accountId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All,
			TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			return pageActivityIds(getMentionDocs(accountId), currentAccountId, pageSize, afterRowIndex, view, QuestionsActivityView.Recent, taskFilter, tagIds, order);
		}

		/// <summary>
		/// The account's stream: what was delivered to its primary feed filter.
		/// </summary>
		private Guid getStreamFeedFilterId(Guid accountId)
		{
			var accountDoc = getAccountDoc(accountId);
			// The account must exist and carry a feedId, or this line throws. The stream is that
			// feed's primary filter.
			return getPrimaryFeedFilter(getFeedDoc(accountDoc["feedId"].AsGuid)).Id;
		}

		public List<Guid> ListSubscribedMessageIdsForAccount(Guid accountId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			return pageActivityIds(getDeliveredActivityDocs(new[] { getStreamFeedFilterId(accountId) }), currentAccountId, pageSize, afterRowIndex, view, questionFilter, taskFilter, tagIds, order);
		}

		public List<Guid> ListActivityIdsByAuthor(Guid accountId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			// The server sorts these by the activity's own sequence rather than by getMaxSequence,
			// so later comments do not move an activity up.
			var docs = Activities.Find(Query.And(Query.EQ("createdBy", accountId), Query.EQ("deleted", false))).SetSortOrder(SortBy.Descending("sequence"));
			return pageActivityIds(docs, currentAccountId, pageSize, afterRowIndex, view, questionFilter, taskFilter, tagIds, order);
		}

		private List<BsonDocument> getQuestionDocs()
		{
			return Activities.Find(Query.And(Query.EQ("type", (int)ActivityTypes.Question), Query.EQ("deleted", false))).SetSortOrder(SortBy.Descending("sequence")).ToList();
		}

		public List<Guid> ListMessageIdsForQuestion(Guid currentAccountId, int pageSize, long? afterRowIndex = null, ActivityOrder order = ActivityOrder.None, QuestionsActivityView questionsActivityView = QuestionsActivityView.Recent)
		{
			// The view is fixed to Questions, which is what makes pageActivityIds apply
			// questionsActivityView.
			return pageActivityIds(getQuestionDocs(), currentAccountId, pageSize, afterRowIndex, FeedViewFilter.Questions, questionsActivityView, TaskFilter.None, "", order);
		}

		public List<Guid> ListMessageIdsForQuestionFollowed(Guid currentAccountId, int pageSize, long? afterRowIndex = null)
		{
			return ListMessageIdsForQuestion(currentAccountId, pageSize, afterRowIndex, ActivityOrder.None, QuestionsActivityView.Followed);
		}

		public List<Guid> ListMessageIdsForQuestionUnanswered(Guid currentAccountId, int pageSize, long? afterRowIndex = null)
		{
			return ListMessageIdsForQuestion(currentAccountId, pageSize, afterRowIndex, ActivityOrder.None, QuestionsActivityView.Unanswered);
		}

		public List<Guid> ListMessageIdsForQuestionUncategorized(Guid currentAccountId, int pageSize, long? afterRowIndex = null)
		{
			return ListMessageIdsForQuestion(currentAccountId, pageSize, afterRowIndex, ActivityOrder.None, QuestionsActivityView.Uncategorized);
		}

		/// <summary>
		/// The account's stream ordered by how much was said about each activity (comments, likes
		/// and answers), then by recency.
		/// </summary>
		public List<Guid> ListMessageIdsForTopNews(Guid currentAccountId)
		{
			// A missing array counts as zero. For example, 3 comments, 2 likes and 1 answer score
			// 6, and equal scores fall back to the newest getMaxSequence. The whole stream is
			// returned, unpaged.
			Func<BsonDocument, string, int> count = (doc, name) => doc.ContainsNotNull(name) ? doc[name].AsBsonArray.Count : 0;
			return getDeliveredActivityDocs(new[] { getStreamFeedFilterId(currentAccountId) }).Where(viewableBy(currentAccountId))
				.OrderByDescending(x => count(x, "comments") + count(x, "likes") + count(x, "answers"))
				.ThenByDescending(getMaxSequence)
				.Select(x => x["activityId"].AsGuid).ToList();
		}

		#endregion

		#region New message counts

		private static FeedViewFilter toView(ActivityFilter filter)
		{
			// The cast keeps the number and nothing else, so each ActivityFilter member must share
			// its numeric value with the FeedViewFilter member of the same meaning.
			return (FeedViewFilter)(int)filter;
		}

		/// <summary>
		/// Activities past lastSequence, by other accounts, that pass the filter.
		/// </summary>
		private long countNew(IEnumerable<BsonDocument> docs, Guid currentAccountId, long lastSequence, ActivityFilter filter)
		{
			// The count includes an activity whose getMaxSequence is past lastSequence, and
			// excludes the caller's own posts. With lastSequence 100, another account's activity
			// at 105 counts, and one at 100 does not.
			return docs.Where(viewableBy(currentAccountId)).Count(x => getMaxSequence(x) > lastSequence && x["createdBy"].AsGuid != currentAccountId && inView(x, toView(filter)));
		}

		public long CountNewMessagesForFeedFilter(Guid currentAccountId, Guid feedFilterId, long lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			return countNew(getDeliveredActivityDocs(new[] { feedFilterId }), currentAccountId, lastSequence, filter);
		}

		public long CountNewMessagesForFeed(Guid currentAccountId, Guid feedId, long lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			var feedDoc = Feeds.FindOne(Query.EQ("feedId", feedId));
			// An unknown feed counts zero new messages instead of throwing.
			if (feedDoc == null) return 0;
			// The counts cover every filter of the feed, not only its primary one.
			return countNew(getDeliveredActivityDocs(getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid)), currentAccountId, lastSequence, filter);
		}

		public long CountNewMessagesForFeedView(Guid currentAccountId, Guid feedViewId, long lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			return countNew(getDeliveredActivityDocs(getFeedViewFeedFilterIds(feedViewId)), currentAccountId, lastSequence, filter);
		}

		public long CountNewMessagesForList(Guid currentAccountId, Guid listId, long lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			return countNew(getListActivityDocs(listId), currentAccountId, lastSequence, filter);
		}

		public long CountNewMessagesForSubscriptions(Guid currentAccountId, Guid accountId, long lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			return countNew(getDeliveredActivityDocs(new[] { getStreamFeedFilterId(accountId) }), currentAccountId, lastSequence, filter);
		}

		#endregion
	}
}
