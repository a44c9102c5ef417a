/*
 * Declares the data-access contract that the rest of the program programs against. It covers
 * accounts, activities and their delivery into feeds, lists, pages and groups, plus notifications,
 * files and video, direct messages, security, settings and a log store. It holds signatures only,
 * so the types fix the calling rules but not what the store does. Reads come as Get… methods
 * returning one row or value, and as List… and Find… methods returning collections, some paged
 * with an out rowsTotal. Writes come as Create, Update, Delete and Set methods returning void.
 * Many members take several Guid parameters in a row, so a swapped argument still compiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SqlTypes;
using System.Data.Common;
using System.Transactions;
using Nordetra.Diagnostics;
using Pulse.Diagnostics;
using Nordetra.Scheduling.Diagnostics;
namespace Pulse.Data
{
    /// <summary>
    /// Any implementation, including a test double, has to supply every member listed here, the two
    /// Obsolete-marked ones included, because the attribute warns callers but leaves the member in
    /// the contract.
    /// </summary>
    public interface IDatabase
    {
        /// <summary>
        /// Takes only the account id, so the moment recorded is not passed in by the caller;
        /// GetAccountLastOnline on the next line reads the same kind of value back.
        /// </summary>
        void UpdateAccountLastOnline(System.Guid accountId);
        /// <summary>
        /// The return type is DateTime?, so a caller must handle a null result as well as a date.
        /// </summary>
        System.Nullable<System.DateTime> GetAccountLastOnline(System.Guid accountId);
        /// <summary>
        /// Returns a plain object array rather than a typed list, so callers cast each element;
        /// since is a non-nullable DateTime and must always be supplied.
        /// </summary>
        object[] ListOnlineFollowedAccounts(System.Guid accountId, System.DateTime since);
        /// <summary>
        /// The Obsolete attribute gives every call site a build warning unless it is suppressed;
        /// the method returns bare ids for the given date, not rows.
        /// </summary>
        [Obsolete("Calls Activity_List, which is obsolete and needs to be removed.")]
        System.Guid[] ListDueTasks(System.DateTime date);
        /// <summary>
        /// feedFilters is a params array, so UndeliverActivity(id) passes an empty array rather
        /// than null, while an explicit null argument reaches the implementation as a null array.
        /// </summary>
        void UndeliverActivity(System.Guid activityId, params System.Guid[] feedFilters);
        /// <summary>
        /// Delivery here is keyed by a feed subscription id, not by an activity id;
        /// UndeliverFeedSubscription on the next line takes the same id.
        /// </summary>
        void DeliverFeedSubscription(System.Guid feedSubscriptionId);
        void UndeliverFeedSubscription(System.Guid feedSubscriptionId);
        void UpdateFeedSubscription(FeedSubscriptionRow subscription);
        /// <summary>
        /// The result is keyed by Guid with an int per key; a key that is absent must be checked
        /// with TryGetValue or ContainsKey, because the indexer throws on a missing key.
        /// </summary>
        System.Collections.Generic.IDictionary<System.Guid, int> ListUnreadNotificationsByClient();
        /// <summary>
        /// ForceSuggestedFeed acts on one feed view, and the account-wide variant on the next line
        /// takes an account id instead; compare the forced flag on CreateSuggestedFeed.
        /// </summary>
        void ForceSuggestedFeed(System.Guid feedViewId);
        void ForceSuggestedFeedsForAccount(System.Guid accountId);
        /// <summary>
        /// Two overloads share the name GetClientGrant: two Guids select this (clientId, accountId)
        /// form and one Guid selects the by-id form. Swapping clientId and accountId still
        /// compiles.
        /// </summary>
        ClientGrantRow GetClientGrant(System.Guid clientId, System.Guid accountId);
        ClientGrantRow GetClientGrant(System.Guid id);
        /// <summary>
        /// Create and Update take a whole ClientGrantRow, while Delete needs only its id.
        /// </summary>
        void DeleteClientGrant(System.Guid id);
        void UpdateClientGrant(ClientGrantRow clientGrant);
        void CreateClientGrant(ClientGrantRow clientGrant);
        /// <summary>
        /// Both verb lookups return List&lt;object&gt;, so the element type is left to the
        /// implementation; the following variant adds currentAccountId as its first argument.
        /// </summary>
        List<object> ListAccountsByVerb(Guid verbId, Guid subjectEntityId);
        List<object> ListAccountsFollowingByVerb(Guid currentAccountId, Guid verbId, Guid subjectEntityId);
        ActivityDeliveryRow GetActivityDelivery(Guid id);
        /// <summary>
        /// The state is passed as the ActivityDeliveryState enum, and GetActivityDelivery on the
        /// line above reads back the same delivery row by id.
        /// </summary>
        void SetActivityDeliveryState(Guid id, ActivityDeliveryState state);
        void RedeliverActivity(Guid activityId);
        /// <summary>
        /// When a call passes only an activity id, C# prefers the exact DeliverActivity(Guid)
        /// overload on the next line over this params form, so this overload runs only when at
        /// least one filter, or an explicit array, is given.
        /// </summary>
        void DeliverActivity(Guid activityId, params Guid[] feedFilters);
        void DeliverActivity(Guid activityId);
        /// <summary>
        /// Shares its shape with the other content creators (history, comment, answer, message,
        /// custom activity, question): a row, its words, target feed filters and a flag for search
        /// subscriptions. feedFilters here is not params, so an array must be passed.
        /// </summary>
        void CreateTask(TaskRow task, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);
        /// <summary>
        /// Unlike CreateTask, the update takes words but no feed filters and no search-subscription
        /// flag.
        /// </summary>
        void UpdateTask(TaskRow task, string[] words);
        TaskRow GetTask(Guid id);
        /// <summary>
        /// The three Accept methods each take a single invite id; which invite table each reads
        /// depends on the method chosen, not on the id.
        /// </summary>
        void AcceptActivityInvite(Guid id);
        void AcceptInvite(Guid id);
        void AcceptPageInvite(Guid id);
        bool AccountHasFeedView(Guid accountId, Guid feedViewId);
        bool AccountIsInGroup(Guid accountId, Guid groupId);
        bool AccountLikesActivity(Guid accountId, Guid activityId);
        /// <summary>
        /// Unlike the other creators, this one returns an AccountStatsRow rather than void.
        /// </summary>
        AccountStatsRow AccountStatsAdd(AccountStatsRow row);
        /// <summary>
        /// isUp is part of the query, so a check with true and a check with false can give
        /// different answers for the same account and activity.
        /// </summary>
        bool AccountVotedOnActivity(Guid accountId, Guid activityId, bool isUp);
        void AddListActivityMember(ListActivityMemberRow member);
        void AddListFeedFilterMember(ListFeedFilterMemberRow member);
        /// <summary>
        /// accessLevel is a raw int; GetFeedAccountAccessLevel returns a value of the same type,
        /// and the domain security methods take one too.
        /// </summary>
        bool CanAccessFeed(System.Guid feedId, System.Guid accountId, int accessLevel);
        bool CanAccessFeedFilter(System.Guid feedFilterId, System.Guid accountId, int accessLevel);
        bool CanViewPublicContent(Guid accountId);
        /// <summary>
        /// Takes the words array used by DeleteSearchSubscriptionByWords and GetSearchFeedFilter,
        /// so a caller should build the array the same way for each.
        /// </summary>
        bool CheckSearchSubscription(Guid accountId, string[] words);
        void ClearListChildren(System.Guid listId);
        /// <summary>
        /// Omitting isRead passes true. Note ownerAccountId comes before the notification id, and
        /// both are Guid.
        /// </summary>
        void ClearNotification(System.Guid ownerAccountId, System.Guid id, bool isRead = true);
        /// <summary>
        /// Acts on all notifications of one owner; isRead again defaults to true when left out.
        /// </summary>
        void ClearNotificationsByUser(System.Guid ownerAccountId, bool isRead = true);
        /// <summary>
        /// Two overloads: this one finds the list by Guid id, the next by string name; both take
        /// the activity id second.
        /// </summary>
        bool ContainsListActivityMember(System.Guid listId, System.Guid activityId);
        bool ContainsListActivityMember(string listName, System.Guid activityId);
        /// <summary>
        /// The account creators below take whole rows, while several others (stats, domain
        /// security, feed view, invites) take loose Guid arguments instead.
        /// </summary>
        void CreateAccount(AccountRow account);
        void CreateAccountBadge(AccountBadgeRow accountBadgeRow);
        void CreateAccountLink(AccountLinkRow link);
        void CreateAccountMention(AccountMentionRow mention);
        /// <summary>
        /// The related-activity creators for account, badge, list and page take a row and a plain
        /// Guid[] of feed filters, not a params array, and no words or search flag.
        /// </summary>
        void CreateAccountRelatedActivity(AccountRelatedActivityRow row, Guid[] feedFilters);
        /// <summary>
        /// Both arguments are Guid: the new stats id first, then the account id.
        /// </summary>
        void CreateAccountStats(System.Guid id, System.Guid accountId);
        void CreateActivityHistory(ActivityHistoryRow history, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);
        void CreateActivityComment(ActivityCommentRow comment, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);
        /// <summary>
        /// Four Guids in the order new id, activity, creator, invited account; CreatePageInvite,
        /// CreateListInvite and CreateAccountInvite follow the same order with their own target.
        /// </summary>
        void CreateActivityInvite(Guid id, Guid activityId, Guid createdByAccountId, Guid accountId);
        /// <summary>
        /// Likes and votes take a row and feed filters but no words, unlike the content creators.
        /// </summary>
        void CreateActivityLike(ActivityLikeRow like, System.Guid[] feedFilters);
        void CreateActivitySubscription(ActivitySubscriptionRow subscription);
        void CreateActivityVote(ActivityVoteRow vote, System.Guid[] feedFilters);
        void CreateAnswer(AnswerRow answer, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);
        /// <summary>
        /// The provider settings are an opaque string; UpdateAuthenticationProvider replaces it by
        /// id, and the domain security provider methods use the same shape.
        /// </summary>
        void CreateAuthenticationProvider(System.Guid id, string settings);
        void CreateDomainSecurityProvider(System.Guid id, string settings);
        void CreateAuthorizationToken(AuthorizationTokenRow token);
        void CreateBadge(BadgeRow row);
        void CreateBadgeRelatedActivity(BadgeRelatedActivityRow row, Guid[] feedFilters);
        void CreateCdn(CdnRow cdn);
        void CreateClient(ClientRow client);
        /// <summary>
        /// domainSecurityProviderId is Guid?, so a domain security record can be created with no
        /// provider; UpdateDomainSecurity takes the same pair.
        /// </summary>
        void CreateDomainSecurity(System.Guid id, System.Nullable<System.Guid> domainSecurityProviderId);
        /// <summary>
        /// The order is new id, account, access level, then owning domain security id; the group
        /// variant on the next line mirrors it with a group id.
        /// </summary>
        void CreateDomainSecurityAccount(System.Guid id, System.Guid accountId, int accessLevel, System.Guid domainSecurityId);
        void CreateDomainSecurityGroup(System.Guid id, System.Guid groupId, int accessLevel, System.Guid domainSecurityId);
        void CreateFeed(FeedRow feed);
        void CreateFeedFilter(FeedFilterRow filter);
        void CreateFeedFilterSource(FeedFilterSourceRow source);
        void CreateFeedSubscription(FeedSubscriptionRow subscription);
        /// <summary>
        /// The view type is passed as an int here, while ListFeedViewMemberAccountIds takes a
        /// FeedViewType enum and ListFeedViewsByType an Int32.
        /// </summary>
        void CreateFeedView(Guid id, string name, Guid accountId, int type);
        void CreateFeedViewMember(Guid id, Guid feedViewId, Guid feedFilterId);
        void CreateFile(FileRow file);
        /// <summary>
        /// Selects existing files only by a type string; no file ids are passed.
        /// </summary>
        void ScheduleCdnUploadForExistingFiles(string type);
        /// <summary>
        /// Appends a chunk of bytes to a video's stream for one file type, whereas UpdateVideoData
        /// takes the whole content along with a file name.
        /// </summary>
        void AppendVideoStream(Guid videoId, string fileType, byte[] dataToAppend);
        void CreateVideo(VideoRow video);
        /// <summary>
        /// Takes the same VideoRow type as CreateVideo, so the row itself must carry whatever
        /// separates a version from a new video.
        /// </summary>
        void CreateVideoVersion(VideoRow video);
        void UpdateVideoData(Guid videoId, string fileType, string fileName, byte[] data);
        void UpdateVideoThumbImageId(Guid videoId, Guid imageId);
        void CreateGroup(GroupRow group);
        void CreateGroupLink(GroupLinkRow link);
        void CreateGroupMember(GroupMemberRow member);
        void CreateGroupSetting(GroupSettingRow row);
        void CreateHyperlink(HyperlinkRow row);
        void CreateHyperlinkThumbnail(HyperlinkThumbnailRow thumb);
        void CreateImage(ImageRow image);
        /// <summary>
        /// The key string passed here is what GetInviteByKey looks up later; the email address
        /// travels as a separate string.
        /// </summary>
        void CreateInvite(Guid id, string emailAddress, string key, Guid createdByAccountId, Guid accountId);
        void CreateList(ListRow list);
        void CreateListRelatedActivity(ListRelatedActivityRow row, Guid[] feedFilters);
        /// <summary>
        /// The password is passed as a plain string; ValidateLogin takes the same user name and
        /// password pair and returns Guid?.
        /// </summary>
        void CreateLogin(System.Guid id, string userName, string password);
        void CreateMailMessage(MailMessageRow row);
        /// <summary>
        /// Same argument shape as CreateTask: row, words, a plain Guid[] of filters and the
        /// search-subscription flag.
        /// </summary>
        void CreateMessage(MessageRow message, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);
        void CreateCustomActivity(CustomActivityRow customActivity, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);        
        void CreateNotification(NotificationRow row);        
        void CreateNotificationSetting(NotificationSettingRow row);
        void CreatePage(PageRow page);
        /// <summary>
        /// Guid order is new id, page, creator, invited account; the list and account invite
        /// creators on the next lines use the same order.
        /// </summary>
        void CreatePageInvite(Guid id, Guid pageId, Guid createdByAccountId, Guid accountId);
        void CreateListInvite(Guid id, Guid listId, Guid createdByAccountId, Guid toAccountId);
        void CreateAccountInvite(Guid id, Guid accountId, Guid createdByAccountId, Guid toAccountId);
        void CreatePageRelatedActivity(PageRelatedActivityRow row, System.Guid[] feedFilters);
        void CreateQuestion(QuestionRow question, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions);
        void CreateRelationship(RelationshipRow row);
        /// <summary>
        /// Ties a search filter id to a feed filter id and the words that define it;
        /// GetSearchFeedFilter later finds a filter by words alone.
        /// </summary>
        void CreateSearchFeedFilter(Guid id, Guid feedFilterId, string[] words);
        void CreateSetting(SettingRow create);
        /// <summary>
        /// forced is fixed at creation here; ForceSuggestedFeed and ForceSuggestedFeedsForAccount
        /// set it afterwards.
        /// </summary>
        void CreateSuggestedFeed(Guid id, string name, System.Guid groupId, bool forced);
        void CreateSystem(SystemRow system);
        void CreateUser(UserRow user);
        void DeleteAccount(System.Guid accountId);
        void DeleteAccountBadge(System.Guid accountBadgeId);
        /// <summary>
        /// Takes the owning account id as well as the link id, in that order.
        /// </summary>
        void DeleteAccountLink(System.Guid accountId, System.Guid accountLinkId);
        void DeleteAccountMention(System.Guid id);
        void DeleteActivity(System.Guid activityId);
        void DeleteActivityInvite(Guid id);
        /// <summary>
        /// Account id comes first here, whereas DeleteActivityVote and DeleteLike take the activity
        /// id first; all are Guid, so a swap compiles.
        /// </summary>
        void DeleteActivitySubscription(Guid accountId, Guid activityId);
        /// <summary>
        /// The vote is identified by the activity it refers to plus the creating account, not by
        /// its own id.
        /// </summary>
        void DeleteActivityVote(Guid referencedActivityId, Guid createdBy);
        void DeleteAllListFeedFilterMember(Guid feedFilterId);
        void DeleteAuthenticationProvider(System.Guid id);
        void DeleteDomainSecurityProvider(System.Guid id);
        void DeleteAuthorizationToken(System.Guid id);
        void DeleteBadge(System.Guid badgeId);
        void DeleteCdn(System.Guid cdnId);
        void DeleteClient(System.Guid clientId);
        void DeleteDomainSecurity(System.Guid id);
        void DeleteDomainSecurityAccount(System.Guid id);
        void DeleteDomainSecurityGroup(System.Guid id);
        /// <summary>
        /// Takes a single Guid id, with no account or group id beside it.
        /// </summary>
        void DeleteDeniedDomainSecurityAssociations(Guid id);
        void DeleteFeed(System.Guid feedId);
        void DeleteFeedFilter(System.Guid filterId);
        void DeleteFeedFilterSource(Guid feedFilterId);
        /// <summary>
        /// Two overloads: this (accountId, feedFilterId) pair and the single subscription id form
        /// on the next line.
        /// </summary>
        void DeleteFeedSubscription(System.Guid accountId, System.Guid feedFilterId);
        void DeleteFeedSubscription(System.Guid feedSubscriptionId);
        void DeleteFeedView(Guid id);
        void DeleteFile(System.Guid fileId);
        void DeleteGroup(System.Guid groupId);
        /// <summary>
        /// The group id comes first, then the link id; DeleteGroupMember on the next line likewise
        /// takes the group id before the account id.
        /// </summary>
        void DeleteGroupLink(System.Guid groupId, System.Guid groupLinkId);
        void DeleteGroupMember(System.Guid groupId, System.Guid accountId);
        void DeleteGroupSetting(System.Guid id);
        void DeleteHyperlink(System.Guid hyperlinkId);
        void DeleteHyperlinkThumbnail(System.Guid id);
        void DeleteImage(System.Guid imageId);
        void DeleteInvite(Guid id);
        void DeleteLike(Guid activityId, Guid accountId);
        /// <summary>
        /// Two overloads take the list either as a full row or, on the next line, by id.
        /// </summary>
        void DeleteList(ListRow list);
        void DeleteList(System.Guid listId);
        void DeleteListActivityMember(ListActivityMemberRow member);
        void DeleteListFeedFilterMember(ListFeedFilterMemberRow member);
        /// <summary>
        /// This overload pairs a list id with a SearchFeedFilterRow instead of a
        /// ListFeedFilterMemberRow.
        /// </summary>
        void DeleteListFeedFilterMember(System.Guid listId, SearchFeedFilterRow member);
        void DeleteLogin(System.Guid id);
        void DeleteMailMessage(System.Guid id);
        void DeleteNotification(System.Guid notificationId);
        void DeleteNotificationSetting(System.Guid id);
        void DeletePage(System.Guid pageId);
        void DeletePageInvite(System.Guid id);
        /// <summary>
        /// Parent comes before child, the same order as ParentRelationshipExists.
        /// </summary>
        void DeleteParentRelationship(System.Guid parentAccountId, System.Guid childAccountId);
        void DeleteRelationship(System.Guid id);
        void DeleteSearchSubscriptionByWords(Guid accountId, string[] words);
        void DeleteSetting(System.Guid settingId);
        /// <summary>
        /// Takes only a feed filter id, unlike DeliverActivity, which takes an activity id.
        /// </summary>
        void DeliverActivityRetroactive(System.Guid feedFilterId);
        void DisableAccount(System.Guid accountId);
        void EnableAccount(System.Guid accountId);
        /// <summary>
        /// Each include flag is bool? and defaults to null, so leaving one out passes null, not
        /// false.
        /// </summary>
        System.Collections.Generic.List<GroupRow> FindGroups(string phrase, System.Nullable<bool> includeCustomers = default, System.Nullable<bool> includeAllUsers = default, System.Nullable<bool> includeAnonymous = default);
        /// <summary>
        /// accountId is Guid? but has no default, so it must be passed, possibly as null; the
        /// paging values default to null, and the count comes back through the out rowsTotal.
        /// </summary>
        System.Collections.Generic.List<ListRow> FindLists(System.Guid currentAccountId, string phrase, out System.Int32 rowsTotal, System.Nullable<System.Guid> accountId, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        /// <summary>
        /// FindSystemPages on the next line has the identical signature, so choosing between them
        /// rests on the method name alone.
        /// </summary>
        List<PageRow> FindPages(System.Guid currentAccountId, string phrase, out Int32 rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default);
        List<PageRow> FindSystemPages(System.Guid currentAccountId, string phrase, out Int32 rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default);
        System.Collections.Generic.List<QuestionActivitySummaryRow> FindQuestionsByPhrase(System.Guid currentAccountId, string phrase);
        List<SystemRow> FindSystems(System.Guid currentAccountId, string phrase, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        /// <summary>
        /// phrase and the out rowsTotal are required; the three bool? filters and the paging values
        /// all default to null.
        /// </summary>
        System.Collections.Generic.List<UserRow> FindUsers(Guid currentAccountId, string phrase, out System.Int32 rowsTotal, System.Nullable<bool> excludeUnregistered = default, System.Nullable<bool> includeCustomers = default, System.Nullable<bool> includeDisabledUser = default, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        /// <summary>
        /// Returns object, so callers cast to the account type they expect; ignoreDeleted defaults
        /// to null, not false.
        /// </summary>
        object GetAccount(System.Guid id, System.Nullable<bool> ignoreDeleted = default);
        ImageRow GetAccountAvatar(Guid accountId);
        /// <summary>
        /// A separate WithoutData variant exists for account, list and page avatars, each returning
        /// the same ImageRow type as its full counterpart.
        /// </summary>
        ImageRow GetAccountAvatarWithoutData(Guid accountId);
        AccountBadgeRow GetAccountBadge(System.Guid accountBadgeId);
        /// <summary>
        /// includeDisabled is bool? defaulting to null, whereas GetAccountLink uses a plain bool
        /// defaulting to false.
        /// </summary>
        object GetAccountByEmail(System.String emailAddress, System.Nullable<bool> includeDisabled = default);
        object GetAccountByLogin(System.String username);
        object GetAccountDeleted(System.Guid id);
        AccountFollowerStatsRow GetAccountFollowerStats(Guid accountId, bool ownFeed);
        /// <summary>
        /// The link is found by external system name, external key and provider id together.
        /// </summary>
        AccountLinkRow GetAccountLink(System.String externalSystem, System.String externalSystemKey, System.Guid authenticationProviderId, bool includeDisabled = false);
        AccountMentionRow GetAccountMention(System.Guid id);
        AccountRelatedActivityRow GetAccountRelatedActivity(Guid id);
        AccountStatsRow GetAccountStatsByAccountId(Guid accountId);
        System.Int32 GetActiveUserCountTotal();
        /// <summary>
        /// accountId is Guid? without a default and must be given; feedFilterId is optional and
        /// defaults to null. The subscribed variant on the next line adds currentAccountId as its
        /// first argument.
        /// </summary>
        System.Collections.Generic.List<System.Guid> GetActivityIdsByWords(System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default);
        System.Collections.Generic.List<System.Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default);
        ActivityCommentRow GetActivityComment(System.Guid activityCommentId);
        ActivityHistoryRow GetActivityHistory(System.Guid activityHistoryId);
        System.Collections.Generic.List<ActivityCommentRow> GetActivityComments(System.Guid activityId);
        /// <summary>
        /// Takes a Guid named historyId and returns a list of ActivityHistoryRow.
        /// </summary>
        System.Collections.Generic.List<ActivityHistoryRow> GetActivityHistories(System.Guid historyId);
        ActivityInviteRow GetActivityInvite(Guid id);
        ActivityLikeRow GetActivityLike(System.Guid activityLikeId);
        AuthenticationProviderRow GetAuthenticationProvider(System.Guid id);
        DomainSecurityProviderRow GetDomainSecurityProvider(System.Guid id);
        /// <summary>
        /// The token is looked up by its string value, not by an id.
        /// </summary>
        AuthorizationTokenRow GetAuthorizationToken(System.String token);
        BadgeRow GetBadge(System.Guid badgeId);
        BadgeRelatedActivityRow GetBadgeRelatedActivity(System.Guid id);
        ClientRow GetClient(System.Guid clientId);
        /// <summary>
        /// Clients can be read either by Guid id on the line above or by this string key.
        /// </summary>
        ClientRow GetClientByKey(System.String key);
        DomainSecurityRow GetDomainSecurity(System.Guid id);
        DomainSecurityAccountRow GetDomainSecurityAccount(System.Guid id);
        DomainSecurityGroupRow GetDomainSecurityGroup(System.Guid id);
        /// <summary>
        /// Returns the Int32 access level for one feed and account; CanAccessFeed takes a value of
        /// this type to compare.
        /// </summary>
        System.Int32 GetFeedAccountAccessLevel(System.Guid feedId, System.Guid accountId);
        FeedRow GetFeed(System.Guid id, System.Nullable<bool> ignoreDeleted = default);
        FeedFilterRow GetFeedFilter(System.Guid id);
        FeedFilterSourceRow GetFeedFilterSource(Guid id);
        FeedFilterSourceRow GetFeedFilterSourceByFeedFilterId(Guid feedFilterId);
        FeedSubscriptionRow GetFeedSubscription(System.Guid feedSubscriptionId);
        /// <summary>
        /// Account id comes before feed filter id; GetFeedSubscription on the line above reads by
        /// the subscription's own id instead.
        /// </summary>
        FeedSubscriptionRow GetFeedFilterSubscription(Guid accountId, Guid feedfilterId);
        FeedViewRow GetFeedView(System.Guid id);
        FileRow GetFile(System.Guid fileId);
        /// <summary>
        /// File id comes first, then the account id; both are Guid.
        /// </summary>
        bool CanViewMessageFileAttachment(System.Guid fileId, System.Guid accountId);
        FileSummary GetFileSummary(Guid fileId);
        /// <summary>
        /// version is int? and defaults to null when left out.
        /// </summary>
        FileVersionRow GetFileCdnInfo(Guid fileId, Nullable<int> version = default);
        /// <summary>
        /// The byte range is two non-nullable longs here, while GetVideo takes nullable bounds.
        /// </summary>
        FileVersionRow GetFileVersionPart(System.Guid fileVersionId, long rangeStart, long rangeEnd);
        GroupRow GetGroup(System.Guid id);
        GroupRow GetGroupByName(string name);
        GroupLinkRow GetGroupLink(System.String externalSystem, System.String externalSystemKey, System.Guid authenticationProviderId);
        GroupSettingRow GetGroupSetting(System.Guid id);
        GroupSettingRow GetGroupSettingByAccountId(System.Guid accountId);
        GroupSettingRow GetGroupSettingByGroupId(System.Guid groupId);
        HyperlinkRow GetHyperlink(System.Guid hyperlinkId);
        HyperlinkRow GetHyperlink(System.String linkUrl);
        HyperlinkThumbnailRow GetHyperlinkThumbnail(System.Guid id);
        ImageRow GetImage(System.Guid imageId);
        /// <summary>
        /// Both range bounds are long? and have no defaults, so the caller passes null explicitly
        /// for an open bound; fileType selects the stream.
        /// </summary>
        VideoRow GetVideo(Guid videoId, Nullable<long> rangeStart, Nullable<long> rangeEnd, string fileType);
        /// <summary>
        /// The return type is Guid?, so a caller must handle null.
        /// </summary>
        System.Guid? GetVideoIdByActivityId(System.Guid activityId);
        /// <summary>
        /// The parameter is named fileId and a list of activity Guids comes back.
        /// </summary>
        List<System.Guid> GetActivityIdsByVideoId(Guid fileId);
        InviteRow GetInviteByAccountId(Guid accountId);
        InviteRow GetInviteByKey(string key);
        ListRow GetList(System.Guid listId);
        ImageRow GetListAvatar(System.Guid listId);
        ImageRow GetListAvatarWithoutData(System.Guid listId);
        ListRow GetListByName(System.String name);
        ListRow GetListExpertiseByAccount(System.Guid accountId);
        ListFollowerStatsRow GetListFollowerStats(System.Guid listId);
        /// <summary>
        /// Takes a whole ListRow rather than an id and returns List&lt;object&gt;.
        /// </summary>
        List<object> GetListMembers(ListRow listRow);
        ListRow GetListParent(System.Guid listId);
        ListRelatedActivityRow GetListRelatedActivity(Guid id);
        LoginRow GetLoginByAccountId(System.Guid accountId);
        /// <summary>
        /// Returns the user name string for an account id; GetLoginByAccountId on the line above
        /// returns the full LoginRow.
        /// </summary>
        System.String GetUserNameByAccountId(System.Guid accountId);
        MailMessageRow GetMailMessage(System.Guid id);
        MessageRow GetMessage(System.Guid activityId);
        NotificationRow GetNotification(System.Guid notificationId);
        NotificationSettingRow GetNotificationSetting(System.Guid id);
        NotificationSettingRow GetNotificationSettingByAccountId(System.Guid accountId);
        /// <summary>
        /// ignoreDeleted is bool? and defaults to null; GetPageByFeedId has the same optional flag.
        /// </summary>
        PageRow GetPage(System.Guid pageId, System.Nullable<bool> ignoreDeleted = default);
        ImageRow GetPageAvatar(System.Guid pageId);
        ImageRow GetPageAvatarWithoutData(System.Guid pageId);
        /// <summary>
        /// Pages can also be found by external key, name, URL or email address, each passed as a
        /// single string.
        /// </summary>
        PageRow GetPageByExternalKey(string externalKey);
        PageRow GetPageByName(System.String name);
        PageRow GetPageByUrl(System.String url);
        PageRow GetPageByEmailAddress(System.String emailAddress);
        PageFollowerStatsRow GetPageFollowerStats(Guid pageId);
        PageInviteRow GetPageInvite(Guid id);
        PageRelatedActivityRow GetPageRelatedActivity(System.Guid id);
        /// <summary>
        /// Returns one FeedFilterRow for a feed, whereas ListFeedFilters returns them all.
        /// </summary>
        FeedFilterRow GetPrimaryFeedFilter(System.Guid feedId);
        RelationshipRow GetRelationship(System.Guid id);
        SearchFeedFilterRow GetSearchFeedFilter(string[] words);
        SuggestedFeedRow GetSuggestedFeed(Guid id);
        System.Collections.Generic.List<System.Guid> GetSuggestedFeedIdsByAccountId(Guid AccountId);
        System.Guid? GetTopActivityIdForAccount(System.Guid accountId);
        System.Guid? GetTopActivityIdForFeedFilter(System.Guid feedFilterId);
        /// <summary>
        /// accountId is Guid? with no default, so it must be passed, possibly as null, alongside
        /// the phrase.
        /// </summary>
        System.Int32 GetTotalBrowsablePageCount(Nullable<System.Guid> accountId, System.String phrase);
        System.Int32 GetUnreadNotificationCount(System.Guid ownerAccountId);
        /// <summary>
        /// taskFilter and tagIds are strings defaulting to "" here, while the ListMessageIds
        /// methods take a TaskFilter enum for the task filter.
        /// </summary>
        int GetTaskCompletionPercentage(Guid currentAccountId, Nullable<System.Guid> accountId = default, Nullable<System.Guid> listId = default, Nullable<System.Guid> feedFilterId = default, string taskFilter = "", string tagIds = "");
        /// <summary>
        /// Returns a Guid for the given URL, so the caller gets an id without building a
        /// HyperlinkRow.
        /// </summary>
        System.Guid IndexHyperlink(System.String linkUrl);
        List<CdnRow> ListCdn();
        void CreateDirectMessageDelivery(DirectMessageDeliveryRow row);
        /// <summary>
        /// Looks up a delivery by direct message id and account id together;
        /// ListDirectMessageDeliveries on the next line returns all deliveries for one message.
        /// </summary>
        DirectMessageDeliveryRow GetDirectMessageDelivery(System.Guid directMessageId, System.Guid accountId);
        System.Collections.Generic.List<DirectMessageDeliveryRow> ListDirectMessageDeliveries(System.Guid directMessageId);
        System.Collections.Generic.List<DirectMessageRow> ListUndeliveredDirectMessages();
        /// <summary>
        /// Both dates are DateTime? defaulting to null, and period defaults to ReportPeriod.Day.
        /// </summary>
        List<AccountActivityRow> ListAccountActivity(Guid accountId, Nullable<System.DateTime> startDate = default, Nullable<System.DateTime> endDate = default, ReportPeriod period = ReportPeriod.Day);
        System.Collections.Generic.List<AccountLinkRow> ListAccountLinksForAccount(System.Guid accountId);
        /// <summary>
        /// Returns every account as List&lt;object&gt;; the suggestion lists below use the same
        /// untyped element.
        /// </summary>
        System.Collections.Generic.List<object> ListAccounts();
        System.Collections.Generic.List<object> ListAccountSuggestions(Guid accountId);
        System.Collections.Generic.List<object> ListAccountSuggestionsForList(Guid accountId, Guid listId);
        System.Collections.Generic.List<object> ListAccountSuggestionsForQuestions(Guid accountId);
        System.Collections.Generic.List<ActivityInviteRow> ListActivityInvitesByAccountId(Guid accountId);
        System.Collections.Generic.List<ActivityInviteRow> ListActivityInvitesByActivityId(Guid ActivityId);
        System.Collections.Generic.List<ActivityLikeRow> ListActivityLikes(System.Guid activityId);
        System.Collections.Generic.List<ActivitySubscriptionRow> ListActivitySubscriptions(System.Guid activityId);
        System.Collections.Generic.List<AuthenticationProviderRow> ListAuthenticationProviders();
        System.Collections.Generic.List<DomainSecurityProviderRow> ListDomainSecurityProviders();
        System.Collections.Generic.List<BadgeRow> ListBadges();
        System.Collections.Generic.List<BadgeRow> ListBadgesByAccountId(System.Guid accountId);
        System.Collections.Generic.List<ClientRow> ListClients();
        System.Collections.Generic.List<DomainSecurityRow> ListDomainSecurity();
        System.Collections.Generic.List<DomainSecurityAccountRow> ListDomainSecurityAccounts(Guid domainSecurityId);
        System.Collections.Generic.List<DomainSecurityGroupRow> ListDomainSecurityGroups(Guid domainSecurityId);
        System.Collections.Generic.List<ExpertRow> ListExpertsByTag(System.String tag);
        /// <summary>
        /// Filters group members by an external system name and returns AccountLinkRow entries.
        /// </summary>
        System.Collections.Generic.List<AccountLinkRow> ListExternalSystemGroupMembers(System.Guid groupId, System.String externalSystem);
        System.Collections.Generic.List<FeedFilterRow> ListFeedFilters(System.Guid feedId);
        System.Collections.Generic.List<FeedFilterRow> ListFeedSubscriptionsByAccount(System.Guid accountId);
        /// <summary>
        /// Adds forAccountId after accountId; both are Guid, so their order must be kept.
        /// </summary>
        System.Collections.Generic.List<FeedFilterRow> ListFeedSubscriptionsByAccountForAccount(System.Guid accountId, Guid forAccountId);
        System.Collections.Generic.List<FeedFilterRow> ListSystemSubscriptionsByAccount(Guid accountId);
        System.Collections.Generic.List<FeedSubscriptionRow> ListFeedSubscriptionsByFeedFilter(System.Guid feedFilterId);
        System.Collections.Generic.List<FeedViewMemberRow> ListFeedViewMembers(System.Guid feedViewId);
        /// <summary>
        /// The view type here is the FeedViewType enum, not the int taken by CreateFeedView.
        /// </summary>
        System.Collections.Generic.List<System.Guid> ListFeedViewMemberAccountIds(System.Guid feedFilterId, FeedViewType feedViewType);
        System.Collections.Generic.List<FeedViewRow> ListFeedViewsByAccountId(System.Guid accountId);
        System.Collections.Generic.List<FileSummary> ListFiles();
        System.Collections.Generic.List<GroupLinkRow> ListGroupLinksForGroup(System.Guid groupId);
        System.Collections.Generic.List<object> ListGroupMemberAccounts(System.Guid groupId);
        System.Collections.Generic.List<GroupMemberRow> ListGroupMembers(System.Guid groupId);
        System.Collections.Generic.List<GroupRow> ListGroups();
        System.Collections.Generic.List<GroupRow> ListGroupsByAccount(System.Guid accountId);
        System.Collections.Generic.List<HyperlinkThumbnailRow> ListHyperlinkThumbnails(System.Guid hyperlinkId);
        System.Collections.Generic.List<ImageSummary> ListImages();
        /// <summary>
        /// accepted is bool? with no default, so the caller must pass true, false or null.
        /// </summary>
        System.Collections.Generic.List<InviteRow> ListInvites(Nullable<bool> accepted);
        System.Collections.Generic.List<ListRow> ListListChildren(System.Guid listId);
        System.Collections.Generic.List<ListExpertiseRow> ListListExpertiseByAccount(System.Guid accountId);
        System.Collections.Generic.List<ListRow> ListListFollowersByAccountId(System.Guid accountId);
        System.Collections.Generic.List<ListRow> ListListFollowersByFeedFilterId(System.Guid feedFilterId);
        System.Collections.Generic.List<ListRow> ListListFollowersByPageId(System.Guid pageId);
        System.Collections.Generic.List<ListRow> ListListFollowersByWords(System.String[] words);
        System.Collections.Generic.List<ListRow> ListListSubscriptionsByAccount(Guid accountId);
        /// <summary>
        /// view is a string defaulting to "", whereas ListUsers defaults its view to "all".
        /// </summary>
        List<ListRow> ListLists(Guid currentAccountId, out Int32 rowsTotal, String view = "", Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        /// <summary>
        /// The All, New, MostActive and MostFollowed list queries take no account id; the count
        /// comes back through the out rowsTotal, and paging defaults to null.
        /// </summary>
        System.Collections.Generic.List<ListRow> ListListsAll(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        System.Collections.Generic.List<ListRow> ListListsByFollowedByMe(System.Guid currentAccountId, out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        System.Collections.Generic.List<ListRow> ListListsByMostActive(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        System.Collections.Generic.List<ListRow> ListListsByMostFollowed(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        System.Collections.Generic.List<ListRow> ListListsByNew(out System.Int32 rowsTotal, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        System.Collections.Generic.List<ListRow> ListListsByActivityId(System.Guid activityId);
        System.Collections.Generic.List<ListRow> ListListSuggestions(System.Guid accountId);
        System.Collections.Generic.List<ListRow> ListListSuggestionsForQuestions(System.Guid accountId);
        /// <summary>
        /// Both dates default to null here, but the MostCommented and MostLiked queries below
        /// require both to be passed, even if null.
        /// </summary>
        List<AccountActivityRow> ListMostActiveAccounts(Nullable<System.DateTime> startDate = default, Nullable<System.DateTime> endDate = default);
        List<PageActivityRow> ListMostActivePages(Nullable<System.DateTime> startDate = default, Nullable<System.DateTime> endDate = default);
        List<AccountActivityRow> ListMostCommentedAccounts(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostCommentedActivities(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostCommentedFileShares(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostCommentedImageShares(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostCommentedLinkShares(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        /// <summary>
        /// The only ranking query here with no date range.
        /// </summary>
        List<AccountActivityRow> ListMostFollowedAccounts();
        List<AccountActivityRow> ListMostLikedAccounts(Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostLikedActivities(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostLikedFileShares(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostLikedImageShares(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        List<MessageQueryRow> ListMostLikedLinkShares(System.Nullable<System.DateTime> startDate, System.Nullable<System.DateTime> endDate);
        /// <summary>
        /// beforeDate comes before afterDate; both are DateTime, so swapping them compiles.
        /// </summary>
        NotificationQueryResults ListNotificationsByOwnerIdInTimeRange(Guid ownerAccountId, DateTime beforeDate, DateTime afterDate);
        /// <summary>
        /// systemPages is bool? with no default and must be passed; ownFeed is a plain bool.
        /// </summary>
        List<PageRow> ListPageFollowingByAccountId(Guid accountId, bool ownFeed, bool? systemPages);
        List<PageInviteRow> ListPageInvitesByAccountId(Guid accountId);
        List<PageInviteRow> ListPageInvitesByPageId(Guid pageId);
        /// <summary>
        /// The page ranking queries return PageQueryRow, not the PageRow returned by FindPages.
        /// </summary>
        List<PageQueryRow> ListPagesAll(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<PageQueryRow> ListPagesByNew(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<PageQueryRow> ListPagesByMostFollowed(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<PageQueryRow> ListPagesByMostActive(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<PageQueryRow> ListPagesByFollowedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        /// <summary>
        /// Takes currentAccountId before the out rowsTotal, like ListPagesByFollowedByMe.
        /// </summary>
        List<PageQueryRow> ListPagesByOwnedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        System.Collections.Generic.List<PageRow> ListPageSuggestions(Guid accountId);
        List<PageQueryRow> ListPagesWithPermission(System.Guid accountId);
        List<FileVersionRow> ListFileVersionsToUploadToCdn(System.Guid activityId);
        /// <summary>
        /// The subject account comes before currentAccountId; beforeSequence defaults to null.
        /// </summary>
        MessageQueryResults ListPreviousFollowedQuestionsByAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, System.Nullable<long> beforeSequence = default);
        /// <summary>
        /// The list, feed filter, subscription and author queries share one argument order:
        /// pageSize, then afterRowIndex, view, questionFilter, taskFilter, tagIds and order, each
        /// with a default. That lets a caller pass named arguments the same way to all four.
        /// </summary>
        System.Collections.Generic.List<System.Guid> ListMessageIdsForList(System.Guid listId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None);
        System.Collections.Generic.List<System.Guid> ListMessageIdsForFeedFilter(System.Guid feedFilterId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None);
        System.Collections.Generic.List<System.Guid> ListSubscribedMessageIdsForAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None);
        System.Collections.Generic.List<System.Guid> ListActivityIdsByAuthor(System.Guid accountId, Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None);
        /// <summary>
        /// This and ListMessageIdsForMentions have no questionFilter, so a positional TaskFilter
        /// argument lands in a different slot than in the four queries above; named arguments avoid
        /// the mismatch.
        /// </summary>
        System.Collections.Generic.List<System.Guid> ListMessageIdsForFeedView(System.Guid feedViewId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None);
        System.Collections.Generic.List<System.Guid> ListMessageIdsForMentions(System.Guid accountId, Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, TaskFilter taskFilter = TaskFilter.None, string tagIds = "", ActivityOrder order = ActivityOrder.None);
        /// <summary>
        /// Takes only the current account id: no paging, no cursor, no filters.
        /// </summary>
        System.Collections.Generic.List<System.Guid> ListMessageIdsForTopNews(System.Guid currentAccountId);
        /// <summary>
        /// Here order comes before questionsActivityView, the reverse of the list queries, where
        /// the question filter precedes order.
        /// </summary>
        System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestion(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, ActivityOrder order = ActivityOrder.None, QuestionsActivityView questionsActivityView = QuestionsActivityView.Recent);
        System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestionUnanswered(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default);
        System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestionFollowed(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default);
        System.Collections.Generic.List<System.Guid> ListMessageIdsForQuestionUncategorized(System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default);
        /// <summary>
        /// Obsolete, with taskFilter and tagIds as strings instead of the TaskFilter enum, and it
        /// returns MessageQueryResults rather than ids.
        /// </summary>
        [Obsolete("Calls Activity_List, which is obsolete and needs to be removed.")]
        MessageQueryResults ListSubscribedMessagesForAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, String taskFilter = "", String tagIds = "", ActivityOrder order = ActivityOrder.None);
        [Obsolete("Calls Activity_List, which is obsolete and needs to be removed.")]
        MessageQueryResults ListMessagesForFeedFilter(System.Guid feedFilterId, System.Guid currentAccountId, int pageSize, System.Nullable<long> afterRowIndex = default, FeedViewFilter view = FeedViewFilter.All, String taskFilter = "", String tagIds = "", ActivityOrder order = ActivityOrder.None);
        /// <summary>
        /// The type is an Int32 here, as in CreateFeedView.
        /// </summary>
        System.Collections.Generic.List<FeedViewRow> ListFeedViewsByType(Guid accountId, Int32 type);
        /// <summary>
        /// Each count returns Int64 for messages after lastSequence; filter defaults to
        /// ActivityFilter.All.
        /// </summary>
        System.Int64 CountNewMessagesForList(Guid currentAccountId, Guid listId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All);
        System.Int64 CountNewMessagesForFeed(Guid currentAccountId, Guid feedId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All);
        System.Int64 CountNewMessagesForFeedFilter(Guid currentAccountId, Guid feedFilterId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All);
        System.Int64 CountNewMessagesForFeedView(Guid currentAccountId, Guid feedViewId, Int64 lastSequence, ActivityFilter filter = ActivityFilter.All);
        /// <summary>
        /// isRead is bool? with no default, so it must be passed, possibly as null; this reads
        /// backwards from beforeSequence, while ListRecentNotificationsByOwnerId reads forwards
        /// from afterSequence.
        /// </summary>
        NotificationQueryResults ListPreviousNotificationsByOwnerId(Guid ownerAccountId, NotificationFilter filter, int pageSize, Nullable<bool> isRead, Nullable<long> beforeSequence = default);
        /// <summary>
        /// The Previous question queries take beforeSequence and the Recent ones afterSequence;
        /// each defaults to null.
        /// </summary>
        MessageQueryResults ListPreviousQuestions(System.Guid currentAccountId, int pageSize, Nullable<long> beforeSequence = default);
        MessageQueryResults ListPreviousQuestionsByAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, Nullable<long> beforeSequence = default);
        MessageQueryResults ListPreviousUnansweredQuestions(Guid currentAccountId, int pageSize, Nullable<long> beforeSequence = default);
        MessageQueryResults ListPreviousUncategorizedQuestions(Guid currentAccountId, int pageSize, Nullable<long> beforeSequence = default);
        MessageQueryResults ListRecentFollowedQuestionsByAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, Nullable<long> afterSequence = default);
        NotificationQueryResults ListRecentNotificationsByOwnerId(Guid ownerAccountId, NotificationFilter filter, int pageSize, Nullable<bool> isRead, Nullable<long> afterSequence = default);
        MessageQueryResults ListRecentQuestions(System.Guid currentAccountId, int pageSize, Nullable<long> afterSequence = default);
        MessageQueryResults ListRecentQuestionsByAccount(System.Guid accountId, System.Guid currentAccountId, int pageSize, Nullable<long> afterSequence = default);
        MessageQueryResults ListRecentUnansweredQuestions(System.Guid currentAccountId, int pageSize, Nullable<long> afterSequence = default);
        MessageQueryResults ListRecentUncategorizedQuestions(Guid currentAccountId, int pageSize, Nullable<long> afterSequence = default);
        /// <summary>
        /// relationshipType is a raw int, and each of the three related-account queries returns
        /// List&lt;object&gt;.
        /// </summary>
        System.Collections.Generic.List<object> ListRelatedAccountsByAccount(System.Guid accountId, int relationshipType);
        System.Collections.Generic.List<object> ListRelatedAccountsByChild(System.Guid accountId, int relationshipType);
        System.Collections.Generic.List<object> ListRelatedAccountsByParent(System.Guid accountId, int relationshipType);
        System.Collections.Generic.List<RelationshipRow> ListRelationshipsByChildAccountId(Guid childAccountId);
        System.Collections.Generic.List<RelationshipRow> ListRelationshipsByParentAccountId(Guid parentAccountId);
        System.Collections.Generic.List<SearchFeedFilterRow> ListSearchFeedFiltersByAccountId(System.Guid accountId);
        System.Collections.Generic.List<SettingRow> ListSettings();
        /// <summary>
        /// ignoreDeleted is bool? and defaults to null.
        /// </summary>
        MessageQueryResults ListSingleMessageActivities(Guid activityId, Guid currentAccountId, Nullable<bool> ignoreDeleted = default);
        System.Collections.Generic.List<StorageUsageRow> ListStorageUsage(Nullable<System.DateTime> startDate = default, Nullable<System.DateTime> endDate = default);
        /// <summary>
        /// groupId is Guid? with no default, so it must be passed, possibly as null.
        /// </summary>
        List<SuggestedFeedRow> ListSuggestedFeedsbyGroupId(Nullable<Guid> groupId);
        List<SystemActivityRow> ListSystemActivity(Nullable<System.DateTime> startDate = default, Nullable<System.DateTime> endDate = default, ReportPeriod period = ReportPeriod.Day);
        /// <summary>
        /// view is a string defaulting to ""; the fixed-view variants below drop it.
        /// </summary>
        List<SystemRow> ListSystems(System.Guid currentAccountId, out Int32 rowsTotal, String view = "", Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<SystemRow> ListSystemsByFollowedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<SystemRow> ListSystemsByNew(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<SystemRow> ListSystemsByMostActive(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<SystemRow> ListSystemsByMostFollowed(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<SystemRow> ListSystemsAll(out Int32 rowsTotal, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        List<object> ListSystemSuggestions(System.Guid accountId);
        /// <summary>
        /// Both dates are required DateTime values with no defaults.
        /// </summary>
        TimelineQueryResults ListTimeline(DateTime startDate, DateTime endDate, System.Guid currentAccountId);
        List<WordStatisticRow> ListTrendingWords(System.DateTime startDate, System.DateTime endDate);
        List<UserCountStatisticRow> ListUserCount(Nullable<System.DateTime> startDate = default, Nullable<System.DateTime> endDate = default, ReportPeriod period = ReportPeriod.Day);
        System.Collections.Generic.List<object> ListUserFollowersByAccountId(Guid accountId);
        /// <summary>
        /// accountId comes before the out rowsTotal; the filters and paging values default to null.
        /// </summary>
        System.Collections.Generic.List<UserRow> ListUserByLocationByAccountId(System.Guid accountId, out System.Int32 rowsTotal, System.Nullable<bool> excludeUnregistered = default, System.Nullable<bool> includeCustomers = default, System.Nullable<bool> includeDisabledUser = default, System.Nullable<int> pagingSize = default, System.Nullable<int> currentPage = default);
        System.Collections.Generic.List<UserRow> ListUserFollowersByActivityId(Guid activityId);
        System.Collections.Generic.List<object> ListUserFollowersByListId(System.Guid listId);
        System.Collections.Generic.List<object> ListUserFollowersByPageId(System.Guid pageId);
        System.Collections.Generic.List<object> ListUserFollowingByAccountId(System.Guid accountId);
        /// <summary>
        /// currentAccountId is Guid? here and required; view defaults to "all".
        /// </summary>
        List<UserRow> ListUsers(Nullable<Guid> currentAccountId, out Int32 rowsTotal, String view = "all", Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default);
        /// <summary>
        /// currentPage defaults to 0 in this and the other ListUsersBy queries, while pagingSize
        /// and every other paged method default to null.
        /// </summary>
        System.Collections.Generic.List<UserRow> ListUsersAll(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0);
        System.Collections.Generic.List<UserRow> ListUsersByNew(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0);
        System.Collections.Generic.List<UserRow> ListUsersByMostActive(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0);
        System.Collections.Generic.List<UserRow> ListUsersByMostFollowed(out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0);
        System.Collections.Generic.List<UserRow> ListUsersByFollowedByMe(System.Guid currentAccountId, out Int32 rowsTotal, Nullable<bool> excludeUnregistered = default, Nullable<bool> includeCustomers = default, Nullable<bool> includeDisabledUser = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = 0);
        void MarkNotificationAsRead(Guid notificationId, bool isRead);
        /// <summary>
        /// The parameters start with capitals (SuggestedFeedId, AccountId), which matters only when
        /// callers use named arguments.
        /// </summary>
        void MarkSuggestedFeedAsRead(Guid SuggestedFeedId, Guid AccountId);
        /// <summary>
        /// The sequence is a long; UpdateConversationLastReadSequence has the same shape for the
        /// read position.
        /// </summary>
        void UpdateConversationHideSequence(Guid conversationId, Guid currentAccountId, long sequence);
        /// <summary>
        /// Takes two account ids with no parent or child role, unlike ParentRelationshipExists.
        /// </summary>
        bool MutualRelationshipExists(Guid accountId1, Guid accountId2);
        bool ParentRelationshipExists(System.Guid parentAccountId, System.Guid childAccountId);
        /// <summary>
        /// The age is an int count of seconds, so seven days is 7 × 86,400 = 604,800; the int range
        /// allows at most about 68 years.
        /// </summary>
        void RunArchive(int maxMessageAgeInSeconds);
        /// <summary>
        /// Each SetAvatar method has two overloads, one taking a full ImageRow and one taking an
        /// existing image id.
        /// </summary>
        void SetAccountAvatar(System.Guid accountId, ImageRow image);
        void SetAccountAvatar(System.Guid accountId, System.Guid imageId);
        void SetListAvatar(System.Guid listId, ImageRow image);
        void SetListAvatar(System.Guid listId, System.Guid imageId);
        void SetListParent(System.Guid listId, System.Nullable<System.Guid> listParentId);
        /// <summary>
        /// Title, plain text and HTML are three separate strings set together for one message id.
        /// </summary>
        void SetMessageText(System.Guid id, System.String title, System.String text, System.String html);
        void SetPageAvatar(System.Guid pageId, ImageRow image);
        void SetPageAvatar(System.Guid pageId, System.Guid imageId);
        void UpdateAccountAffinityCache(System.Guid accountId);
        void UpdateAuthenticationProvider(System.Guid id, System.String settings);
        void UpdateDomainSecurityProvider(System.Guid id, System.String settings);
        void UpdateBadge(BadgeRow row);
        void UpdateClient(ClientRow client);
        void UpdateDomainSecurity(System.Guid id, System.Nullable<System.Guid> domainSecurityProviderId);
        void UpdateDomainSecurityAccount(System.Guid id, System.Guid accountId, System.Int32 accessLevel, System.Guid domainSecurityId);
        void UpdateDomainSecurityGroup(System.Guid id, System.Guid groupId, System.Int32 accessLevel, System.Guid domainSecurityId);
        /// <summary>
        /// Unlike CreateEntityType, the update takes no isSystem flag, so that value is not passed
        /// here.
        /// </summary>
        void UpdateEntityType(System.Guid id, System.String name, System.String pluralName, System.String code);
        void UpdateFeed(FeedRow row);
        void UpdateFeedFilter(FeedFilterRow row);
        void UpdateFeedFilterName(Guid feedFilterId, System.String name, System.String description);
        void UpdateFeedFilterSourceConfiguration(Guid feedFilterId, System.String sourceType, System.String configuration);
        /// <summary>
        /// Addressed by the feed filter source id, while UpdateFeedFilterSourceConfiguration on the
        /// line above is addressed by the feed filter id.
        /// </summary>
        void UpdateFeedFilterSourceConfigurationState(Guid feedFilterSourceId, System.String state);
        void UpdateFeedName(System.Guid feedId, System.String name);
        void UpdateFeedView(Guid id, System.String name, Guid accountId);
        void UpdateGroup(GroupRow group);
        void UpdateGroupSetting(GroupSettingRow row);
        /// <summary>
        /// Thumbnails arrive as IEnumerable&lt;FileRow&gt;, so the implementation may enumerate the
        /// sequence lazily.
        /// </summary>
        void UpdateHyperlinkMetadata(System.Guid id, System.String title, System.String description, System.Collections.Generic.IEnumerable<FileRow> thumbnails);
        void UpdateList(ListRow list);
        /// <summary>
        /// The login is located by user name, not by account id.
        /// </summary>
        void UpdateLoginByUserName(System.String userName, System.String password);
        void UpdateNotificationSetting(NotificationSettingRow row);
        void UpdatePage(PageRow page);
        void UpdateSetting(SettingRow update);
        void UpdateSystem(SystemRow system);
        void UpdateUser(UserRow user);
        void UpdateCdn(CdnRow cdn);
        System.Nullable<System.Guid> ValidateLogin(System.String userName, System.String password);
        /// <summary>
        /// Two UpdateActivityAssignment overloads follow: one by assignment id with who, when and
        /// to whom, and one by activity and account with a bool named acceptedUtc.
        /// </summary>
        void CreateActivityAssignment(Guid id, Guid activityId, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId);
        void UpdateActivityAssignment(Guid id, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId);
        void UpdateActivityAssignment(Guid activityId, Guid accountId, bool acceptedUtc);
        void DeleteActivityAssignment(Guid id);
        List<ActivityAssignmentRow> ListActivityAssignments(Guid activityId);
        /// <summary>
        /// completed is a plain bool and is set per activity and account.
        /// </summary>
        void UpdateActivityTask(Guid activityId, Guid accountId, bool completed);
        /// <summary>
        /// Takes words and feed filters but, unlike the other creators, no search-subscription
        /// flag.
        /// </summary>
        void CreateActivity(ActivityRow row, string[] words, Guid[] feedFilters);
        /// <summary>
        /// The first parameter is a Guid named guid; the result is a list of file Guids.
        /// </summary>
        List<Guid> FindFilesByPhrase(Guid guid, string searchText);
        void DeliverPendingActivities(); 
        /// <summary>
        /// includeData decides the request for data; ListFileVersions on the next line takes only
        /// the file id.
        /// </summary>
        FileVersionRow GetFileVersion(Guid fileId, Int32 version, bool includeData);
        List<FileVersionRow> ListFileVersions(Guid fileId);
        /// <summary>
        /// The whole content is passed as one byte array together with the new version id and the
        /// posting account.
        /// </summary>
        void UpdateFile(Guid fileId, Guid fileVersionId, string fileName, string contentType, byte[] data, Guid postedBy);
        void UpdateFileDataCdnInfo(Guid fileVersionId, Guid cdnId, string cdnContentKey);
        /// <summary>
        /// Both ids are Guid?, so either one can be passed as null; the status is an int with
        /// accompanying text.
        /// </summary>
        void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText);
        /// <summary>
        /// since is long? and required, so passing null must be explicit.
        /// </summary>
        Boolean HasNewNotificationsByOwnerId(Guid ownerId, Nullable<long> since);
        List<ConversationRow> ListConversations(Guid accountId, bool unread);
        List<object> ListConversationMembers(Guid conversationId);
        void CreateDirectMessage(DirectMessageRow row);
        DirectMessageRow GetDirectMessage(Guid currentAccountId, Guid id);
        /// <summary>
        /// before and after are long? cursors with no defaults, and pageSize is required.
        /// </summary>
        List<DirectMessageRow> ListDirectMessages(Guid currentAccountId, Guid conversationId, Nullable<long> before, Nullable<long> after, int pageSize);
        /// <summary>
        /// pageId is Guid? for conversations without a page; the members are passed as a plain Guid
        /// array.
        /// </summary>
        void CreateConversation(Guid id, Nullable<Guid> pageId, Guid[] accountIds);
        ConversationRow GetConversation(Guid currentAccountId, Guid id);
        /// <summary>
        /// Two overloads: this one finds a conversation by its set of members rather than by id.
        /// </summary>
        ConversationRow GetConversation(Guid currentAccountId, IEnumerable<Guid> accountIds);
        void UpdateConversationLastReadSequence(Guid conversationId, Guid currentAccountId, long sequence);
        void CreateConversationMember(Guid conversationId, Guid accountId);
        void DeleteConversationMember(Guid conversationId, Guid accountId);
        ConversationRow GetConversationByPageId(Guid currentAccountId, Guid pageId);
        /// <summary>
        /// Two FindDirectMessages overloads, with and without a conversation id; otherwise the
        /// argument order is the same.
        /// </summary>
        List<DirectMessageRow> FindDirectMessages(Guid currentAccountId, Guid conversationId, string phrase, Nullable<long> before, Nullable<long> after, int pageSize);
        List<DirectMessageRow> FindDirectMessages(Guid currentAccountId, string phrase, Nullable<long> before, Nullable<long> after, int pageSize);
        bool DomainSecurityContainsGroup(Guid domainSecurityId, Guid groupId);
        void CreateEntityType(Guid id, string name, string pluralName, string code, bool isSystem);
        void DeleteEntityType(Guid id);
        List<EntityTypeRow> ListEntityTypes();        
        EntityTypeRow GetEntityType(Guid id);
        EntityTypeRow GetEntityTypeByCode(string code);
        /// <summary>
        /// The dictionary is keyed by EntityTypeRow instances, so lookups depend on how that type
        /// defines equality.
        /// </summary>
        Dictionary<EntityTypeRow, long> ListChildrenByEntityType(Guid feedId);
        /// <summary>
        /// entityTypes is one string, not an array of ids.
        /// </summary>
        void CreateFileSource(Guid id, string name, string url, string entityTypes);
        void UpdateFileSource(Guid id, string name, string url, string entityTypes);
        void DeleteFileSource(Guid id);
        FileSourceRow GetFileSource(Guid id);
        List<FileSourceRow> ListFileSources();
        List<FeedRow> ListFeedChildren(Guid feedId);
        List<FeedRow> ListFeedSubscribedChildren(Guid feedId, Guid accountId);
        /// <summary>
        /// count is an int limit taken along with the feed and entity type ids.
        /// </summary>
        List<FeedRow> ListTopFeedChildren(Guid feedId, Guid entityTypeId, int count);
        /// <summary>
        /// The feed id comes before the current account id, and the optional filters match
        /// FindPages.
        /// </summary>
        List<PageRow> FindChildPages(Guid feedId, Guid currentAccountId, string phrase, out int rowsTotal, Nullable<System.Guid> accountId = default, Nullable<int> pagingSize = default, Nullable<int> currentPage = default, Nullable<System.Guid> entityTypeId = default);
        FeedRow GetParentFeed(Guid feedId);
        void CreateCertificate(X509CertificateRow row);
        void UpdateCertificate(X509CertificateRow row);
        void DeleteCertificate(Guid id);
        X509CertificateRow GetCertificate(Guid id);
        X509CertificateRow GetCertificateByAccount(Guid accountId);
        X509CertificateRow GetRootCertificate();
        /// <summary>
        /// Returns object, like the other account lookups, found by thumbprint string.
        /// </summary>
        object GetAccountByX509Thumbprint(string x509Thumbprint);
        SystemRow GetSystemByName(string name);
        ActivityRow GetActivityFull(Guid activityId);
        object GetAccountByFeedId(Guid feedId);
        /// <summary>
        /// ignoreDeleted is bool? defaulting to null, written here as default(bool?).
        /// </summary>
        PageRow GetPageByFeedId(Guid feedId, bool? ignoreDeleted = default(bool?));
        ListRow GetListByFeedId(Guid feedId);
        List<object> ListUserFollowersByFeedFilterId(Guid feedFilterId);
        List<object> ListReadLaterAccounts(Guid activityId);
        long CountNewMessagesForSubscriptions(Guid currentAccountId, Guid accountId, long lastSequence, ActivityFilter filter = ActivityFilter.All);
        bool FeedViewHasFeed(Guid feedViewId, Guid feedFilterId);
        String GetUserCustomApps(Guid accountId);
        void UpdateUserCustomApps(Guid accountId, String CustomApps);
        /// <summary>
        /// Returns Guid? for a string source id, so a caller must handle null.
        /// </summary>
        Guid? GetActivityIdBySourceId(string sourceId);
        /// <summary>
        /// Takes a TraceEventType from System.Diagnostics plus three separate trace-data objects in
        /// one call.
        /// </summary>
        void Log(Guid id, String source, TraceEventType eventType, Int32 eventId, TraceData traceData, PulseTraceData pulseTraceData, NordetraSchedulingTraceData schedulingTraceData);
        /// <summary>
        /// Every argument is optional: the numeric ones default to null and hash defaults to a null
        /// array.
        /// </summary>
        List<LogEntry> FindLogRows(int? count = default, int? page = default, byte[] hash = null, Guid? id = default, int? type = default);
        List<LogEntry> FindLogRowsFullText(int? count = default, int? page = default, string phrase = null, int? type = default);
        LogEntry GetLogEntry(Guid id);
        /// <summary>
        /// Takes a cutoff DateTime and returns nothing.
        /// </summary>
        void CleanLog(DateTime deleteBefore);
        /// <summary>
        /// Returns IEnumerable&lt;Object&gt; rather than a list, so callers that need a count or
        /// repeated passes should materialise it first.
        /// </summary>
        IEnumerable<Object> ListUndeliveredConversationMembers(Guid directMessageId);
        List<ClientRow> ListClientApps();
        void CreateVerb(VerbRow row);
        void DeleteVerb(Guid id);
        void UpdateVerb(VerbRow row);
        VerbRow GetVerb(Guid id);
        /// <summary>
        /// Verbs can be read by Guid id on the line above or by this string code.
        /// </summary>
        VerbRow GetVerbByCode(String code);
        List<VerbRow> ListVerbs();
    }
}
