/*
 * Reads and writes group links and settings, invites, lists with their avatars, members and
 * follower statistics, logins, mail messages, notifications with their settings, and pages, all
 * against MongoDB collections. Most public getters build a query with the legacy Query builders,
 * fetch one BsonDocument, and pass it to a private converter that turns it into a row or returns
 * null. Several values live inside other documents: group links inside group documents,
 * notification settings inside account documents, list members inside list documents, and a page's
 * external key on its feed. The list statistics first gather members through GetListMembers and
 * then count related accounts, pages and activities from those rows. The avatar setters store the
 * image first and then point the owner document at its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Pulse;
using Pulse.Data;
using Nordetra.Data;

namespace Pulse.Data {
  public partial class MongoDatabase : IDatabase {
    /// <summary>
    /// Finds a group whose groupLinks array holds a link with this system and key, and with this
    /// provider unless the Any sentinel is passed. Returns null when no group matches.
    /// </summary>
    public GroupLinkRow GetGroupLink(string externalSystem, string externalSystemKey, System.Guid authenticationProviderId) {
      var queryItems = new List<IMongoQuery> {
                Query.EQ("groupLinks.externalSystem", externalSystem),
                Query.EQ("groupLinks.externalSystemKey", externalSystemKey),
            };

      // The Any sentinel drops the provider condition entirely, so links from every provider
      // qualify.
      if (authenticationProviderId != DatabaseConstants.AuthenticationProviders.Any) {
        queryItems.Add(Query.EQ("groupLinks.authenticationProviderId", authenticationProviderId));
      }

      // FindOne takes a single group, so if several groups carry a matching link, only the first
      // returned by the server is examined.
      var doc = Groups.FindOne(Query.And(queryItems.ToArray()));

      if (doc != null) {
        // The database query only proves that some link in the array matches each field on its
        // own, so the row is filtered again here so that all fields match on the same link.
        // With the Any sentinel several links on the group may match, and the first one is
        // returned.
        return getGroupLinkRows(doc).FirstOrDefault(x => (x.ExternalSystem == externalSystem) && (x.ExternalSystemKey == externalSystemKey) && ((x.AuthenticationProviderId == authenticationProviderId) || (authenticationProviderId == DatabaseConstants.AuthenticationProviders.Any)));
      }

      return null;
    }
    /// <summary>
    /// Returns an empty list when the group is null or has no groupLinks field. Each array element
    /// is converted with the owning group's groupId, so every element must be a document and the
    /// group must have a groupId.
    /// </summary>
    private List<GroupLinkRow> getGroupLinkRows(BsonDocument groupDoc) {
      if (groupDoc == null || !groupDoc.Contains("groupLinks")) return new List<GroupLinkRow>();
      return groupDoc["groupLinks"].AsBsonArray.Select(x => getGroupLinkRow(groupDoc["groupId"].AsGuid, x.AsBsonDocument)).ToList();
    }
    /// <summary>
    /// Group settings are stored on the group document itself, so the lookup is by groupSettingId
    /// in the Groups collection.
    /// </summary>
    public GroupSettingRow GetGroupSetting(System.Guid id) {
      var doc = Groups.FindOne(Query.EQ("groupSettingId", id));
      return this.getGroupSettingRow(doc);
    }
    /// <summary>
    /// Returns the settings of one of the account's groups that has a non-null hostSiteUrl. If the
    /// account belongs to no group, the In clause gets an empty array, matches nothing, and
    /// getGroupSettingRow receives null.
    /// </summary>
    public GroupSettingRow GetGroupSettingByAccountId(System.Guid accountId) {
      var groupIds = listGroupsByAccount(accountId).Select(x => x["groupId"].AsGuid);
      var doc = Groups.FindOne(Query.And(Query.In("groupId", groupIds.ToBsonArray()), Query.NE("hostSiteUrl", BsonNull.Value)));

      return getGroupSettingRow(doc);
    }
    public GroupSettingRow GetGroupSettingByGroupId(System.Guid groupId) {
      var doc = Groups.FindOne(Query.EQ("groupId", groupId));

      // A group document without both fields is treated as having no settings. A missing group
      // document also yields null.
      if (doc != null && doc.ContainsNotNull("groupSettingId") && doc.ContainsNotNull("hostSiteUrl")) {
        return getGroupSettingRow(doc);
      }

      return null;
    }
    public InviteRow GetInviteByAccountId(System.Guid accountId) {
      return getInviteRow(Invites.FindOne(Query.EQ("accountId", accountId)));
    }
    /// <summary>
    /// The key is matched without regard to letter case, so "ABC" and "abc" find the same invite.
    /// </summary>
    public InviteRow GetInviteByKey(string key) {
      return getInviteRow(Invites.FindOne(getCaseInsensitiveQuery("key", key)));
    }
    public ListRow GetList(System.Guid listId) {
      var doc = Lists.FindOne(Query.EQ("listId", listId));
      return this.getListRow(doc);
    }
    public ImageRow GetListAvatar(System.Guid listId) {
      return getListAvatar(listId, true);
    }
    public ImageRow GetListAvatarWithoutData(System.Guid listId) {
      return getListAvatar(listId, false);
    }
    /// <summary>
    /// Returns null when the list is missing or has no avatarImageId. The two public avatar getters
    /// differ only in the includeData flag passed on to getAvatar.
    /// </summary>
    private ImageRow getListAvatar(System.Guid listId, bool includeData) {
      var doc = Lists.FindOne(Query.EQ("listId", listId));
      if (doc == null || !doc.ContainsNotNull("avatarImageId")) return null;
      return getAvatar(doc["avatarImageId"].AsGuid, includeData);
    }
    /// <summary>
    /// The image is created before the list is pointed at it, so if CreateImage throws, the list is
    /// left unchanged.
    /// </summary>
    public void SetListAvatar(System.Guid listId, ImageRow image) {
      CreateImage(image);
      this.SetListAvatar(listId, image.Id);
    }
    public void SetListAvatar(System.Guid listId, System.Guid imageId) {
      // No check is made that a list matched, so an unknown listId is silently ignored.
      Lists.Update(Query.EQ("listId", listId), Update.Set("avatarImageId", imageId));
    }
    public ListRow GetListByName(string name) {
      return getListRow(Lists.FindOne(Query.EQ("name", name))); ;
    }
    /// <summary>
    /// Scores each list by how many of this account's voted answers appear on non-deleted question
    /// activities in that list, and returns the list with the highest score, or null when no answer
    /// qualifies. Example: list A holds two questions that each have one voted answer by the
    /// account, and list B holds one such question, so A scores 2, B scores 1, and A is returned.
    /// </summary>
    public ListRow GetListExpertiseByAccount(System.Guid accountId) {
      // Skips lists that have no activity entry with an activityId.
      var cursor = Lists.Find(Query.NE("activities.activityId", BsonNull.Value));
      var scores = new Dictionary<Guid, int>();
      foreach (var lst in cursor) {
        foreach (var lstAct in lst["activities"].AsBsonArray.OfType<BsonDocument>()) {
          // One extra query is made per activity entry. ElemMatch requires a single answer that
          // both was created by the account and has votes.
          var actDoc = Activities.FindOne(Query.And(
                                  Query.EQ("activityId", lstAct["activityId"].AsGuid),
                                  Query.EQ("deleted", false),
                                  Query.EQ("type", ActivityTypes.Question),
                                  Query.ElemMatch("answers", Query.And(
                                      Query.EQ("createdBy", accountId),
                                      Query.NE("votes", BsonNull.Value)))));

          if (actDoc == null) continue;

          var anss = actDoc["answers"].AsBsonArray.OfType<BsonDocument>();
          // The query only proves that one matching answer exists, so the answers are counted
          // again here. Each answer with any non-null votes value adds 1, whatever the number of
          // votes.
          foreach (var ans in anss.Where(x => (x["createdBy"].AsGuid == accountId))) {
            if (ans.ContainsNotNull("votes")) {
              var id = lst["listId"].AsGuid;
              if (!scores.ContainsKey(id)) {
                scores[id] = 0;
              }
              scores[id] = scores[id] + 1;
            }
          }
        }
      }

      if (scores.Count > 0) {
        // With a tie for the top score, the result is whichever tied entry the dictionary
        // enumerates first.
        return getListRow(cursor.First(y => ((y["listId"].AsGuid == scores.First(x => x.Value == scores.Values.Max()).Key))));
      }

      return null;
    }
    /// <summary>
    /// Returns null for an unknown list. Members are loaded once and shared by all six counters.
    /// </summary>
    public ListFollowerStatsRow GetListFollowerStats(System.Guid listId) {
      var listRow = GetList(listId);
      if (listRow == null) return null;
      var members = GetListMembers(listRow);
      return new ListFollowerStatsRow(
                  getListUpdateCount(listId, members),
                  getListFollowerUserCount(listId),
                  getListFollowingAccountCount(listId, "user", members),
                  getListFollowingAccountCount(listId, "system", members),
                  getListFollowingPageCount(listId, members),
                  getListFollowingPhraseCount(listId, members));
    }
    /// <summary>
    /// Counts the search feed-filter members. The Select does not change the count.
    /// </summary>
    private int getListFollowingPhraseCount(Guid listId, List<object> members) {
      return members.OfType<SearchFeedFilterRow>().Select(x => x.FeedFilterId).Count();
    }
    /// <summary>
    /// Counts non-deleted user accounts that have a subscription entry for this list.
    /// </summary>
    private int getListFollowerUserCount(System.Guid listId) {
      var query = Query.And(
                             Query.EQ("deleted", false),
                             Query.EQ("type", "user"),
                             Query.EQ("listSubscriptions.listId", listId));

      return (int)Accounts.Count(query);
    }
    /// <summary>
    /// Counts pages attached to the feeds behind the list's non-search feed-filter members.
    /// </summary>
    private int getListFollowingPageCount(Guid listId, List<object> members) {
      var feedFilterIds = members.OfType<ListFeedFilterMemberRow>().Select(x => x.FeedFilterId);
      var feedIds = getFeedsByFeedFilterIds(feedFilterIds).Select(x => x["feedId"].AsGuid);

      return (int)Pages.Count(Query.In("feedId", feedIds.ToBsonArray()));
    }
    /// <summary>
    /// accountType is "user" or "system" as passed by GetListFollowerStats. Only non-deleted
    /// accounts whose feedId is one of the member feeds are counted.
    /// </summary>
    private int getListFollowingAccountCount(Guid listId, string accountType, List<object> members) {
      var feedFilterIds = members.OfType<ListFeedFilterMemberRow>().Select(x => x.FeedFilterId);
      var feedIds = getFeedsByFeedFilterIds(feedFilterIds).Select(x => x["feedId"].AsGuid);

      var query = Query.And(Query.In("feedId", feedIds.ToBsonArray()), Query.EQ("deleted", false), Query.EQ("type", accountType));
      return (int)Accounts.Count(query);
    }
    /// <summary>
    /// Adds the activities delivered to the member feed filters to the activities added to the list
    /// directly. An activity reached both ways is counted once for each way.
    /// </summary>
    private int getListUpdateCount(Guid listId, List<object> members) {
      var feedFilterIds = members.OfType<ListFeedFilterMemberRow>().Select(x => x.FeedFilterId);
      var ids = getDeliveredActivityIdsByFeedFilterIds(feedFilterIds);
      int count = this.getActivityDocsByIds(ids).Count;

      ids = members.OfType<ListActivityMemberRow>().Select(x => x.ActivityId);
      count += this.getActivityDocsByIds(ids).Count;

      return count;
    }
    /// <summary>
    /// The result mixes row types. Each feed filter adds a ListFeedFilterMemberRow, or a
    /// SearchFeedFilterRow when the filter has a search, and each activity adds a
    /// ListActivityMemberRow. The statistics methods pick these rows out by type with OfType.
    /// </summary>
    public List<object> GetListMembers(ListRow listRow) {
      // The list document must exist, since doc is used without a null check.
      var doc = Lists.FindOne(Query.EQ("listId", listRow.Id));
      var list = new List<object>();

      if (doc.ContainsNotNull("feedFilters")) {
        foreach (BsonDocument item in doc["feedFilters"].AsBsonArray) {
          var feedFilterId = item["feedFilterId"].AsGuid;
          var feedDoc = getFeedByFeedFilterId(feedFilterId);
          var feedFilterDoc = getFeedFilter(feedDoc, feedFilterId);
          // Any filter that has a search field becomes a search row, whatever that field's value
          // is. All other filters become member rows tied to their feed.
          if (feedFilterDoc.Contains("search")) {
            list.Add(getSearchFeedFilterRow(feedFilterDoc));
          } else {
            list.Add(getListFeedFilterMemberRow(item, listRow.Id, getFeedFilterRow(feedFilterDoc, feedDoc["feedId"].AsGuid)));
          }
        }
      }

      if (doc.ContainsNotNull("activities")) {
        foreach (BsonDocument item in doc["activities"].AsBsonArray) {
          list.Add(getListActivityMemberRow(item, listRow.Id));
        }
      }

      return list;
    }
    /// <summary>
    /// Takes two lookups: one reads the child's listParentId, and one loads the parent by that id.
    /// </summary>
    public ListRow GetListParent(System.Guid listId) {
      var doc = Lists.FindOne(Query.EQ("listId", listId));
      // A missing list or a missing or null parent id yields null.
      if (doc != null && doc.ContainsNotNull("listParentId")) {
        return getListRow(Lists.FindOne(Query.EQ("listId", doc["listParentId"].AsGuid)));
      }
      return null;
    }
    public ListRelatedActivityRow GetListRelatedActivity(System.Guid id) {
      return getListRelatedActivityRow(Activities.FindOne(Query.And(
                                                                Query.EQ("activityId", id),
                                                                Query.EQ("deleted", false))));
    }
    /// <summary>
    /// Reaches the login through the account link whose ExternalSystem is "AccountProvider/Id".
    /// That link's key must be a Guid string, because Guid.Parse throws on any other format.
    /// </summary>
    public LoginRow GetLoginByAccountId(System.Guid accountId) {
      var doc = getAccountDoc(accountId);
      if (doc != null) {
        var links = getAccountLinkRows(accountId, doc);
        var link = links.FirstOrDefault(x => (x.ExternalSystem == "AccountProvider/Id"));
        if (link != null) {
          var loginDoc = Logins.FindOne(Query.EQ("loginId", Guid.Parse(link.ExternalSystemKey)));
          // A login with no userName, or a null one, yields null, the same as a missing login.
          if (loginDoc != null && loginDoc.ContainsNotNull("userName")) {
            return new LoginRow(loginDoc["loginId"].AsGuid, loginDoc["userName"].AsString);
          }
        }
      }

      return null;
    }
    public MailMessageRow GetMailMessage(System.Guid id) {
      return getMailMessageRow(MailMessages.FindOne(Query.EQ("mailMessageId", id)));
    }
    /// <summary>
    /// Activities marked deleted are not returned as messages.
    /// </summary>
    public MessageRow GetMessage(System.Guid activityId) {
      var doc = Activities.FindOne(Query.And(Query.EQ("activityId", activityId), Query.EQ("deleted", false)));
      return getMessageRow(doc);
    }
    public NotificationRow GetNotification(System.Guid notificationId) {
      return getNotificationRow(Notifications.FindOne(Query.EQ("notificationId", notificationId)));
    }
    /// <summary>
    /// The required fields are read directly and throw if they are missing. The referenced ids and
    /// clientId become null when they are absent or null. notificationType is stored as an int and
    /// cast to the enum.
    /// </summary>
    private NotificationRow getNotificationRow(BsonDocument doc) {
      if (doc == null) return null;
      return new NotificationRow(
                               doc["notificationId"].AsGuid,
                               doc["isRead"].AsBoolean,
                               doc["ownerAccountId"].AsGuid,
                               (NotificationType)doc["notificationType"].AsInt32,
                               (doc.ContainsNotNull("referencedActivityId") ? doc["referencedActivityId"].AsNullableGuid : null),
                               (doc.ContainsNotNull("referencedAccountId") ? doc["referencedAccountId"].AsNullableGuid : null),
                               (doc.ContainsNotNull("referencedPageId") ? doc["referencedPageId"].AsNullableGuid : null),
                               (doc.ContainsNotNull("referencedListId") ? doc["referencedListId"].AsNullableGuid : null),
                               doc["sequence"].AsInt64,
                               doc["totalUnreaderCount"].AsInt32,
                               doc["createdUtc"].AsDateTime,
                               doc["createdBy"].AsGuid,
                               (doc.ContainsNotNull("clientId") ? doc["clientId"].AsNullableGuid : null));
    }
    /// <summary>
    /// Create and update share one path. Both overwrite the embedded settings of an existing,
    /// non-deleted account, so creating settings for an unknown account throws.
    /// </summary>
    public void CreateNotificationSetting(NotificationSettingRow row) {
      setNotificationSettings(row);
    }
    public void UpdateNotificationSetting(NotificationSettingRow row) {
      setNotificationSettings(row);
    }
    /// <summary>
    /// The whole notificationSettings subdocument is replaced, so any stored field not written here
    /// is lost.
    /// </summary>
    private void setNotificationSettings(NotificationSettingRow row) {
      var settings = new BsonDocument();
      settings["notificationSettingId"] = row.Id;
      settings["disabled"] = row.Disabled;
      settings["answerDisabled"] = row.AnswerDisabled;
      settings["commentDisabled"] = row.CommentDisabled;
      settings["likeDisabled"] = row.LikeDisabled;
      settings["subscribeDisabled"] = row.SubscribeDisabled;
      settings["postDisabled"] = row.PostDisabled;
      settings["mentionDisabled"] = row.MentionDisabled;
      settings["askDisabled"] = row.AskDisabled;
      settings["inviteDisabled"] = row.InviteDisabled;
      settings["dailyDigestDisabled"] = row.DailyDigestDisabled;
      settings["taskDisabled"] = row.TaskDisabled;
      settings["directMessageDisabled"] = row.DirectMessageDisabled;

      // SafeMode.True waits for the server's acknowledgement, which makes DocumentsAffected
      // available. A count of zero, meaning the account is missing or deleted, raises
      // ItemNotFoundException.
      var result = this.Accounts.Update(Query.And(
          Query.EQ("accountId", row.AccountId),
          Query.EQ("deleted", false)),
          Update.Set("notificationSettings", settings), SafeMode.True);

      if (result.DocumentsAffected < 1) {
        throw new ItemNotFoundException();
      }
    }
    /// <summary>
    /// Removes the embedded settings from the matching account. An unknown id changes nothing and
    /// raises no error.
    /// </summary>
    public void DeleteNotificationSetting(System.Guid id) {
      this.Accounts.Update(Query.And(
          Query.EQ("notificationSettings.notificationSettingId", id),
          Query.EQ("deleted", false)),
          Update.Unset("notificationSettings"), SafeMode.True);
    }
    public NotificationSettingRow GetNotificationSetting(System.Guid id) {
      return getNotificationSettingRow(Accounts.FindOne(Query.And(
          Query.EQ("notificationSettings.notificationSettingId", id),
          Query.EQ("deleted", false))));
    }
    public NotificationSettingRow GetNotificationSettingByAccountId(System.Guid accountId) {
      return getNotificationSettingRow(Accounts.FindOne(Query.And(
          Query.EQ("accountId", accountId),
          Query.EQ("deleted", false))));
    }
    /// <summary>
    /// Returns null when the account is missing or has no settings. directMessageDisabled falls
    /// back to false when it is absent. Every other flag throws if it is missing.
    /// </summary>
    private NotificationSettingRow getNotificationSettingRow(BsonDocument accountDoc) {
      if (accountDoc != null && accountDoc.ContainsNotNull("notificationSettings")) {
        var doc = accountDoc["notificationSettings"].AsBsonDocument;
        return new NotificationSettingRow(
                    doc["notificationSettingId"].AsGuid,
                    accountDoc["accountId"].AsGuid,
                    doc["disabled"].AsBoolean,
                    doc["answerDisabled"].AsBoolean,
                    doc["commentDisabled"].AsBoolean,
                    doc["likeDisabled"].AsBoolean,
                    doc["subscribeDisabled"].AsBoolean,
                    doc["postDisabled"].AsBoolean,
                    doc["mentionDisabled"].AsBoolean,
                    doc["askDisabled"].AsBoolean,
                    doc["inviteDisabled"].AsBoolean,
                    doc["dailyDigestDisabled"].AsBoolean,
                    doc["taskDisabled"].AsBoolean,
                    doc.ContainsNotNull("directMessageDisabled") && doc["directMessageDisabled"].AsBoolean);
      }

      return null;
    }
    /// <summary>
    /// A null or false ignoreDeleted returns the page even if it is marked deleted. Only true
    /// restricts the lookup to pages that are not deleted.
    /// </summary>
    public PageRow GetPage(System.Guid pageId, bool? ignoreDeleted = default(bool?)) {
      BsonDocument doc;

      if (ignoreDeleted == null || ignoreDeleted == false) {
        doc = Pages.FindOne(Query.EQ("pageId", pageId));
      } else {
        doc = Pages.FindOne(Query.And(Query.EQ("pageId", pageId), Query.EQ("deleted", false)));
      }

      return getPageRow(doc);
    }
    private ImageRow getPageAvatar(System.Guid pageId, bool includeData) {
      // An And with a single clause matches the same pages as the plain EQ.
      var doc = Pages.FindOne(Query.And(Query.EQ("pageId", pageId)));
      if (doc == null || !doc.ContainsNotNull("avatarImageId")) return null;
      return getAvatar(doc["avatarImageId"].AsGuid, includeData);
    }
    public ImageRow GetPageAvatar(System.Guid pageId) {
      return getPageAvatar(pageId, true);
    }
    public ImageRow GetPageAvatarWithoutData(System.Guid pageId) {
      return getPageAvatar(pageId, false);
    }
    /// <summary>
    /// As with lists, the image is stored before the page refers to it.
    /// </summary>
    public void SetPageAvatar(System.Guid pageId, ImageRow image) {
      CreateImage(image);
      this.SetPageAvatar(pageId, image.Id);
    }
    public void SetPageAvatar(System.Guid pageId, System.Guid imageId) {
      Pages.Update(Query.EQ("pageId", pageId), Update.Set("avatarImageId", imageId));
    }
    public PageRow GetPageByExternalKey(string externalKey) {
      // The key is kept on the page's feed. Pages marked deleted are never returned by external key.
      var feedDoc = Feeds.FindOne(Query.And(Query.EQ("externalKey", externalKey), Query.EQ("deleted", false)));
      // If several non-deleted pages share the feed, FindOne returns only the first.
      return feedDoc == null ? null : getPageRow(Pages.FindOne(Query.And(Query.EQ("feedId", feedDoc["feedId"]), Query.EQ("deleted", false))));
    }
  }
}
