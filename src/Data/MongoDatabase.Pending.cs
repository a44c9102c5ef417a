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

		public void CleanLog(DateTime deleteBefore)
		{
			throw new NotImplementedException("MongoDatabase.CleanLog");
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

		public void CreateClientGrant(ClientGrantRow clientGrant)
		{
			throw new NotImplementedException("MongoDatabase.CreateClientGrant");
		}

		public void CreateDirectMessageDelivery(DirectMessageDeliveryRow row)
		{
			throw new NotImplementedException("MongoDatabase.CreateDirectMessageDelivery");
		}

		public void CreateFileSource(Guid id, string name, string url, string entityTypes)
		{
			throw new NotImplementedException("MongoDatabase.CreateFileSource");
		}

		public void CreateVerb(VerbRow row)
		{
			throw new NotImplementedException("MongoDatabase.CreateVerb");
		}

		public void DeleteClientGrant(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.DeleteClientGrant");
		}

		public void DeleteDeniedDomainSecurityAssociations(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.DeleteDeniedDomainSecurityAssociations");
		}

		public void DeleteFileSource(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.DeleteFileSource");
		}

		public void DeleteVerb(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.DeleteVerb");
		}

		public bool FeedViewHasFeed(Guid feedViewId, Guid feedFilterId)
		{
			throw new NotImplementedException("MongoDatabase.FeedViewHasFeed");
		}

		public List<PageRow> FindChildPages(Guid feedId, Guid currentAccountId, string phrase, out int rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default)
		{
			throw new NotImplementedException("MongoDatabase.FindChildPages");
		}

		public List<LogEntry> FindLogRows(int? count = default, int? page = default, byte[] hash = null, Guid? id = default, int? type = default)
		{
			throw new NotImplementedException("MongoDatabase.FindLogRows");
		}

		public List<LogEntry> FindLogRowsFullText(int? count = default, int? page = default, string phrase = null, int? type = default)
		{
			throw new NotImplementedException("MongoDatabase.FindLogRowsFullText");
		}

		public List<PageRow> FindSystemPages(System.Guid currentAccountId, string phrase, out Int32 rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default)
		{
			throw new NotImplementedException("MongoDatabase.FindSystemPages");
		}

		public List<SystemRow> FindSystems(System.Guid currentAccountId, string phrase, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.FindSystems");
		}

		public System.Collections.Generic.List<UserRow> FindUsers(Guid currentAccountId, string phrase, out System.Int32 rowsTotal, System.Nullable<bool> excludeUnregistered = default, System.Nullable<bool> includeCustomers = default, System.Nullable<bool> includeDisabledUser = default, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.FindUsers");
		}

		public void ForceSuggestedFeed(System.Guid feedViewId)
		{
			throw new NotImplementedException("MongoDatabase.ForceSuggestedFeed");
		}

		public object GetAccount(System.Guid id, System.Nullable<bool> ignoreDeleted = default)
		{
			throw new NotImplementedException("MongoDatabase.GetAccount");
		}

		public AccountBadgeRow GetAccountBadge(System.Guid accountBadgeId)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountBadge");
		}

		public object GetAccountByEmail(System.String emailAddress, System.Nullable<bool> includeDisabled = default)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountByEmail");
		}

		public object GetAccountByLogin(System.String username)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountByLogin");
		}

		public object GetAccountDeleted(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountDeleted");
		}

		public AccountFollowerStatsRow GetAccountFollowerStats(Guid accountId, bool ownFeed)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountFollowerStats");
		}

		public AccountRelatedActivityRow GetAccountRelatedActivity(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountRelatedActivity");
		}

		public AccountStatsRow GetAccountStatsByAccountId(Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetAccountStatsByAccountId");
		}

		public System.Int32 GetActiveUserCountTotal()
		{
			throw new NotImplementedException("MongoDatabase.GetActiveUserCountTotal");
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

		public AuthenticationProviderRow GetAuthenticationProvider(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetAuthenticationProvider");
		}

		public BadgeRow GetBadge(System.Guid badgeId)
		{
			throw new NotImplementedException("MongoDatabase.GetBadge");
		}

		public BadgeRelatedActivityRow GetBadgeRelatedActivity(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetBadgeRelatedActivity");
		}

		public ClientGrantRow GetClientGrant(System.Guid clientId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetClientGrant");
		}

		public ClientGrantRow GetClientGrant(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetClientGrant");
		}

		public DirectMessageDeliveryRow GetDirectMessageDelivery(System.Guid directMessageId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetDirectMessageDelivery");
		}

		public DomainSecurityProviderRow GetDomainSecurityProvider(System.Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetDomainSecurityProvider");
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

		public FileSourceRow GetFileSource(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetFileSource");
		}

		public FileSummary GetFileSummary(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetFileSummary");
		}

		public GroupRow GetGroupByName(string name)
		{
			throw new NotImplementedException("MongoDatabase.GetGroupByName");
		}

		public LogEntry GetLogEntry(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetLogEntry");
		}

		public FeedRow GetParentFeed(Guid feedId)
		{
			throw new NotImplementedException("MongoDatabase.GetParentFeed");
		}

		public System.Collections.Generic.List<System.Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default)
		{
			throw new NotImplementedException("MongoDatabase.GetSubscribedActivityIdsByWords");
		}

		public String GetUserCustomApps(Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetUserCustomApps");
		}

		public System.String GetUserNameByAccountId(System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.GetUserNameByAccountId");
		}

		public VerbRow GetVerb(Guid id)
		{
			throw new NotImplementedException("MongoDatabase.GetVerb");
		}

		public VerbRow GetVerbByCode(String code)
		{
			throw new NotImplementedException("MongoDatabase.GetVerbByCode");
		}

		public System.Collections.Generic.List<System.Guid> ListActivityIdsByAuthor(System.Guid accountId, Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			throw new NotImplementedException("MongoDatabase.ListActivityIdsByAuthor");
		}

		public Dictionary<EntityTypeRow, long> ListChildrenByEntityType(Guid feedId)
		{
			throw new NotImplementedException("MongoDatabase.ListChildrenByEntityType");
		}

		public List<ClientRow> ListClientApps()
		{
			throw new NotImplementedException("MongoDatabase.ListClientApps");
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

		public List<FileSourceRow> ListFileSources()
		{
			throw new NotImplementedException("MongoDatabase.ListFileSources");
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

		public System.Collections.Generic.List<FeedFilterRow> ListSystemSubscriptionsByAccount(Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.ListSystemSubscriptionsByAccount");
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

		public System.Collections.Generic.List<UserRow> ListUserByLocationByAccountId(System.Guid accountId, out System.Int32 rowsTotal, System.Nullable<bool> excludeUnregistered = default, System.Nullable<bool> includeCustomers = default, System.Nullable<bool> includeDisabledUser = default, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default)
		{
			throw new NotImplementedException("MongoDatabase.ListUserByLocationByAccountId");
		}

		public List<object> ListUserFollowersByFeedFilterId(Guid feedFilterId)
		{
			throw new NotImplementedException("MongoDatabase.ListUserFollowersByFeedFilterId");
		}

		public System.Collections.Generic.List<UserRow> ListUsersAll(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0)
		{
			throw new NotImplementedException("MongoDatabase.ListUsersAll");
		}

		public System.Collections.Generic.List<UserRow> ListUsersByFollowedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0)
		{
			throw new NotImplementedException("MongoDatabase.ListUsersByFollowedByMe");
		}

		public System.Collections.Generic.List<UserRow> ListUsersByMostActive(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0)
		{
			throw new NotImplementedException("MongoDatabase.ListUsersByMostActive");
		}

		public System.Collections.Generic.List<UserRow> ListUsersByMostFollowed(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0)
		{
			throw new NotImplementedException("MongoDatabase.ListUsersByMostFollowed");
		}

		public System.Collections.Generic.List<UserRow> ListUsersByNew(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0)
		{
			throw new NotImplementedException("MongoDatabase.ListUsersByNew");
		}

		public void Log(Guid id, String source, TraceEventType eventType, Int32 eventId, TraceData traceData, PulseTraceData pulseTraceData, NordetraSchedulingTraceData schedulingTraceData)
		{
			throw new NotImplementedException("MongoDatabase.Log");
		}

		public void UpdateClientGrant(ClientGrantRow clientGrant)
		{
			throw new NotImplementedException("MongoDatabase.UpdateClientGrant");
		}

		public void UpdateDomainSecurity(System.Guid id, System.Nullable<System.Guid> domainSecurityProviderId)
		{
			throw new NotImplementedException("MongoDatabase.UpdateDomainSecurity");
		}

		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText)
		{
			throw new NotImplementedException("MongoDatabase.UpdateFileProcessingStatus");
		}

		public void UpdateFileSource(Guid id, string name, string url, string entityTypes)
		{
			throw new NotImplementedException("MongoDatabase.UpdateFileSource");
		}

		public void UpdateUserCustomApps(Guid accountId, String CustomApps)
		{
			throw new NotImplementedException("MongoDatabase.UpdateUserCustomApps");
		}

		public void UpdateVerb(VerbRow row)
		{
			throw new NotImplementedException("MongoDatabase.UpdateVerb");
		}
	}
}
