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

		public void CreateDirectMessageDelivery(DirectMessageDeliveryRow row)
		{
			throw new NotImplementedException("MongoDatabase.CreateDirectMessageDelivery");
		}

		public void DeleteDeniedDomainSecurityAssociations(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.DeleteDeniedDomainSecurityAssociations");
		}

		public bool FeedViewHasFeed(Guid feedViewId, Guid feedFilterId)
		{
			throw new NotImplementedException("MongoDatabase.FeedViewHasFeed");
		}

		public List<PageRow> FindChildPages(Guid feedId, Guid currentAccountId, string phrase, out int rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default)
		{
			throw new NotImplementedException("MongoDatabase.FindChildPages");
		}

		public List<PageRow> FindSystemPages(System.Guid currentAccountId, string phrase, out Int32 rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default)
		{
			throw new NotImplementedException("MongoDatabase.FindSystemPages");
		}

		public void ForceSuggestedFeed(System.Guid feedViewId)
		{
			throw new NotImplementedException("MongoDatabase.ForceSuggestedFeed");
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

		public DirectMessageDeliveryRow GetDirectMessageDelivery(System.Guid directMessageId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetDirectMessageDelivery");
		}

		public FeedRow GetFeed(System.Guid id, System.Nullable<bool> ignoreDeleted = default)
		{
			throw new NotImplementedException("MongoDatabase.GetFeed");
		}

		public System.Int32 GetFeedAccountAccessLevel(System.Guid feedId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetFeedAccountAccessLevel");
		}

		public FeedFilterRow GetFeedFilter(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetFeedFilter");
		}

		public FeedViewRow GetFeedView(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetFeedView");
		}

		public FileSummary GetFileSummary(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetFileSummary");
		}

		public FeedRow GetParentFeed(Guid feedId)
		{
			throw new NotImplementedException("MongoDatabase.GetParentFeed");
		}

		public System.Collections.Generic.List<System.Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default)
		{
			throw new NotImplementedException("MongoDatabase.GetSubscribedActivityIdsByWords");
		}

		public System.Collections.Generic.List<System.Guid> ListActivityIdsByAuthor(System.Guid accountId, Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListActivityIdsByAuthor");
		}

		public Dictionary<EntityTypeRow, long> ListChildrenByEntityType(Guid feedId)
		{
			throw new NotImplementedException("MongoDatabase.ListChildrenByEntityType");
		}

		public List<object> ListConversationMembers(Guid conversationId)
		{
			throw new NotImplementedException("MongoDatabase.ListConversationMembers");
		}

		public System.Collections.Generic.List<DirectMessageDeliveryRow> ListDirectMessageDeliveries(System.Guid directMessageId)
		{
			throw new NotImplementedException("MongoDatabase.ListDirectMessageDeliveries");
		}

		public System.Guid[] ListDueTasks(System.DateTime date)
		{
			throw new NotImplementedException("MongoDatabase.ListDueTasks");
		}

		public List<FeedRow> ListFeedSubscribedChildren(Guid feedId, Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.ListFeedSubscribedChildren");
		}

		public System.Collections.Generic.List<System.Guid> ListFeedViewMemberAccountIds(System.Guid feedFilterId, FeedViewType feedViewType)
		{
			throw new NotImplementedException("MongoDatabase.ListFeedViewMemberAccountIds");
		}

		public System.Collections.Generic.List<FeedViewRow> ListFeedViewsByType(Guid accountId, Int32 type)
		{
			throw new NotImplementedException("MongoDatabase.ListFeedViewsByType");
		}

		public System.Collections.Generic.List<ListRow> ListListsAll(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListListsAll");
		}

		public System.Collections.Generic.List<ListRow> ListListsByFollowedByMe(System.Guid currentAccountId, out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListListsByFollowedByMe");
		}

		public System.Collections.Generic.List<ListRow> ListListsByMostActive(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListListsByMostActive");
		}

		public System.Collections.Generic.List<ListRow> ListListsByMostFollowed(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListListsByMostFollowed");
		}

		public System.Collections.Generic.List<ListRow> ListListsByNew(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListListsByNew");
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

		public List<PageRow> ListPageFollowingByAccountId(Guid accountId, bool ownFeed, bool? systemPages)
		{
			throw new NotImplementedException("MongoDatabase.ListPageFollowingByAccountId");
		}

		public List<PageQueryRow> ListPagesAll(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListPagesAll");
		}

		public List<PageQueryRow> ListPagesByFollowedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListPagesByFollowedByMe");
		}

		public List<PageQueryRow> ListPagesByMostActive(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListPagesByMostActive");
		}

		public List<PageQueryRow> ListPagesByMostFollowed(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListPagesByMostFollowed");
		}

		public List<PageQueryRow> ListPagesByNew(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListPagesByNew");
		}

		public List<PageQueryRow> ListPagesByOwnedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListPagesByOwnedByMe");
		}

		public System.Collections.Generic.List<System.Guid> ListSubscribedMessageIdsForAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListSubscribedMessageIdsForAccount");
		}

		public TimelineQueryResults ListTimeline(DateTime startDate, DateTime endDate, System.Guid currentAccountId)
		{
			throw new NotImplementedException("MongoDatabase.ListTimeline");
		}

		public List<FeedRow> ListTopFeedChildren(Guid feedId, Guid entityTypeId, int count)
		{
			throw new NotImplementedException("MongoDatabase.ListTopFeedChildren");
		}

		public IEnumerable<Object> ListUndeliveredConversationMembers(Guid directMessageId)
		{
			throw new NotImplementedException("MongoDatabase.ListUndeliveredConversationMembers");
		}

		public System.Collections.Generic.List<DirectMessageRow> ListUndeliveredDirectMessages()
		{
			throw new NotImplementedException("MongoDatabase.ListUndeliveredDirectMessages");
		}

		public System.Collections.Generic.IDictionary<System.Guid, int> ListUnreadNotificationsByClient()
		{
			throw new NotImplementedException("MongoDatabase.ListUnreadNotificationsByClient");
		}

		public List<object> ListUserFollowersByFeedFilterId(Guid feedFilterId)
		{
			throw new NotImplementedException("MongoDatabase.ListUserFollowersByFeedFilterId");
		}

		public void UpdateDomainSecurity(System.Guid id, System.Nullable<System.Guid> domainSecurityProviderId)
		{
			throw new NotImplementedException("MongoDatabase.UpdateDomainSecurity");
		}

		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText)
		{
			throw new NotImplementedException("MongoDatabase.UpdateFileProcessingStatus");
		}

	}
}
