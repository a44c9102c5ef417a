using System;
using System.Collections.Generic;
using System.Diagnostics;
using Nordetra.Diagnostics;
using Nordetra.Scheduling.Diagnostics;
using Pulse.Diagnostics;

namespace Pulse.Data
{
	/// <summary>
	/// Members of IDatabase that the MongoDB back end does not hold yet.
	/// </summary>
	public partial class MongoDatabase : IDatabase
	{
		public bool CanViewMessageFileAttachment(System.Guid fileId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.CanViewMessageFileAttachment");
		}

		public System.Int64 CountNewMessagesForFeed(Guid currentAccountId, Guid feedId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			throw new NotImplementedException("MongoDatabase.CountNewMessagesForFeed");
		}

		public System.Int64 CountNewMessagesForFeedFilter(Guid currentAccountId, Guid feedFilterId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			throw new NotImplementedException("MongoDatabase.CountNewMessagesForFeedFilter");
		}

		public System.Int64 CountNewMessagesForFeedView(Guid currentAccountId, Guid feedViewId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			throw new NotImplementedException("MongoDatabase.CountNewMessagesForFeedView");
		}

		public System.Int64 CountNewMessagesForList(Guid currentAccountId, Guid listId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			throw new NotImplementedException("MongoDatabase.CountNewMessagesForList");
		}

		public long CountNewMessagesForSubscriptions(Guid currentAccountId, Guid accountId, long lastSequence, ActivityFilter filter = ActivityFilter.All)
		{
			throw new NotImplementedException("MongoDatabase.CountNewMessagesForSubscriptions");
		}

		public void CreateActivity(ActivityRow row, string[] words, Guid[] feedFilters)
		{
			throw new NotImplementedException("MongoDatabase.CreateActivity");
		}

		public ActivityCommentRow GetActivityComment(System.Guid activityCommentId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityComment");
		}

		public System.Collections.Generic.List<ActivityCommentRow> GetActivityComments(System.Guid activityId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityComments");
		}

		public Guid? GetActivityIdBySourceId(string sourceId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityIdBySourceId");
		}

		public List<System.Guid> GetActivityIdsByVideoId(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityIdsByVideoId");
		}

		public System.Collections.Generic.List<System.Guid> GetActivityIdsByWords(System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityIdsByWords");
		}

		public ActivityLikeRow GetActivityLike(System.Guid activityLikeId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityLike");
		}

		public FileSummary GetFileSummary(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetFileSummary");
		}

		public System.Collections.Generic.List<System.Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default)
		{
			throw new NotImplementedException("MongoDatabase.GetSubscribedActivityIdsByWords");
		}

		public System.Collections.Generic.List<System.Guid> ListActivityIdsByAuthor(System.Guid accountId, Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListActivityIdsByAuthor");
		}

		public System.Guid[] ListDueTasks(System.DateTime date)
		{
			throw new NotImplementedException("MongoDatabase.ListDueTasks");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForFeedFilter(System.Guid feedFilterId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForFeedFilter");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForFeedView(System.Guid feedViewId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForFeedView");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForList(System.Guid listId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForList");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForMentions(System.Guid accountId, Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForMentions");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestion(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, ActivityOrder order = ActivityOrder.None, QuestionsActivityView questionsActivityView = QuestionsActivityView.Recent)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForQuestion");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestionFollowed(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForQuestionFollowed");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestionUnanswered(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForQuestionUnanswered");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestionUncategorized(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForQuestionUncategorized");
		}

		public System.Collections.Generic.List<System.Guid> ListMessageIdsForTopNews(System.Guid currentAccountId)
		{
			throw new NotImplementedException("MongoDatabase.ListMessageIdsForTopNews");
		}

		public System.Collections.Generic.List<System.Guid> ListSubscribedMessageIdsForAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListSubscribedMessageIdsForAccount");
		}

		public TimelineQueryResults ListTimeline(DateTime startDate, DateTime endDate, System.Guid currentAccountId)
		{
			throw new NotImplementedException("MongoDatabase.ListTimeline");
		}

		public System.Collections.Generic.IDictionary<System.Guid, int> ListUnreadNotificationsByClient()
		{
			throw new NotImplementedException("MongoDatabase.ListUnreadNotificationsByClient");
		}

		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText)
		{
			throw new NotImplementedException("MongoDatabase.UpdateFileProcessingStatus");
		}

	}
}
