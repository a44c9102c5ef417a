/*
 * Maps rows from SqlDataReader result sets into typed row objects, with one private factory method
 * per row kind, and runs a few stored-procedure calls for mail messages, accounts and activity
 * deliveries. Each factory reads columns by name from the reader's current row, so the caller must
 * already have called Read, and the query must return every column the factory reads. Required
 * columns are unboxed with a direct cast, which throws InvalidCastException on NULL. Optional
 * columns are checked against DBNull or read with "as string". Most stored timestamps are tagged
 * as UTC with DateTime.SpecifyKind, which changes only the Kind and never shifts the value. The
 * public methods each take a connection from getConnection, run one named stored procedure, map at
 * most one row through the matching factory, and rethrow any SqlException as whatever wrap
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        #region Account Extensions

        /// <summary>
        /// All six counts are unboxed straight to int, so each column must be a non-null SQL int. A
        /// NULL count, or a bigint produced by an aggregate, throws InvalidCastException instead of
        /// giving zero.
        /// </summary>
        private ListFollowerStatsRow getListFollowerStatsRow(SqlDataReader reader)
        {
            return new ListFollowerStatsRow(
                (int)reader["Updates"],
                (int)reader["FollowerUsers"],
                (int)reader["FollowingUsers"],
                (int)reader["FollowingSystems"],
                (int)reader["FollowingPages"],
                (int)reader["FollowingPhrases"]
                );
        }

        #endregion

        #region BadgeRelatedActivityRow

        /// <summary>
        /// SubType stays a raw int rather than an enum. SourceId may be NULL and comes back as null
        /// through "as string". PostedUtc keeps its stored value and is only labelled UTC.
        /// </summary>
        private BadgeRelatedActivityRow getBadgeRelatedActivityRow(SqlDataReader reader)
        {
            return new BadgeRelatedActivityRow(
                (Guid)reader["ActivityId"],
                 (Guid)reader["ReferencedBadgeId"],
                (int)reader["SubType"],
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc));
        }


        #endregion

        #region Page Row

        /// <summary>
        /// Has the same shape as the badge row plus a required Deleted bit. A NULL Deleted throws
        /// rather than reading as false.
        /// </summary>
        private PageRelatedActivityRow getPageRelatedActivityRow(SqlDataReader reader)
        {
            return new PageRelatedActivityRow(
                (Guid)reader["ActivityId"],
                 (Guid)reader["ReferencedPageId"],
                (int)reader["SubType"],
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                (bool)reader["Deleted"]);
        }

        #endregion


        #region ListRelatedActivityRow

        /// <summary>
        /// Has the same shape as the badge row and reads no Deleted column, so list activity
        /// queries do not need to return one.
        /// </summary>
        private ListRelatedActivityRow getListRelatedActivityRow(SqlDataReader reader)
        {
            return new ListRelatedActivityRow(
                (Guid)reader["ActivityId"],
                 (Guid)reader["ReferencedListId"],
                (int)reader["SubType"],
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc));
        }

        #endregion


        #region Account Relational Activity Row

        /// <summary>
        /// ReferencedFeedFilterId is optional. The explicit (Guid?) cast gives both branches of the
        /// conditional the same type, so a NULL column becomes a null Guid? rather than failing to
        /// compile or throwing.
        /// </summary>
        private AccountRelatedActivityRow getAccountRelatedActivityRow(SqlDataReader reader)
        {
            return new AccountRelatedActivityRow(
                (Guid)reader["ActivityId"],
                (Guid)reader["ReferencedAccountId"],
                reader["ReferencedFeedFilterId"] != DBNull.Value ? (Guid?)reader["ReferencedFeedFilterId"] : null,
                (int)reader["SubType"],
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                (bool)reader["Deleted"]);
        }

        #endregion

        #region Client Row

        /// <summary>
        /// Name, ClientKey and Url may be NULL and map to null. Id and isApp are required, and a
        /// NULL in either throws.
        /// </summary>
        private ClientRow getClientRow(SqlDataReader reader)
        {
            return new ClientRow(
                (Guid)reader["Id"],
                reader["Name"] as string,
                reader["ClientKey"] as string,
                reader["Url"] as string,
                (bool)reader["isApp"]);
        }

        #endregion

        #region Client Grant Row

        /// <summary>
        /// Value is unboxed as long, so the column must be a non-null bigint. An int column throws
        /// InvalidCastException even when the number would fit.
        /// </summary>
        private ClientGrantRow getClientGrantRow(SqlDataReader reader)
        {
            return new ClientGrantRow(
                (Guid)reader["Id"],
                (Guid)reader["ClientId"],
                (Guid)reader["AccountId"],
                (long)reader["Value"]);
        }

        #endregion

        #region Group Row

        /// <summary>
        /// IsSystem and CanViewPublicContent are required bits. Name and Description may be NULL.
        /// </summary>
        private GroupRow getGroupRow(SqlDataReader reader)
        {
            return new GroupRow(
                reader.HasColumn("GroupId") ? (Guid)reader["GroupId"] : (Guid)reader["Id"], // prefer GroupId because others may select real Id as different column (e.g. Group joined to GroupLink)
                reader["Name"] as string,
                reader["Description"] as string,
                (bool)reader["IsSystem"],
                (bool)reader["CanViewPublicContent"]);
        }

        #endregion

        #region Group Link Row

        /// <summary>
        /// ExternalSystem and ExternalSystemKey use a hard (string) cast, unlike the "as string"
        /// reads elsewhere, so a NULL in either throws instead of yielding null.
        /// </summary>
        private GroupLinkRow getGroupLinkRow(SqlDataReader reader)
        {
            return new GroupLinkRow(
                (Guid)reader["Id"],
                (Guid)reader["GroupId"],
                (string)reader["ExternalSystem"],
                (string)reader["ExternalSystemKey"],
                (Guid)reader["AuthenticationProviderId"]);
        }

        #endregion

        #region Group Member Row

        /// <summary>
        /// Reads three required GUIDs from one membership row; any NULL throws.
        /// </summary>
        private GroupMemberRow getGroupMemberRow(SqlDataReader reader)
        {
            return new GroupMemberRow(
                (Guid)reader["Id"],
                (Guid)reader["GroupId"],
                (Guid)reader["AccountId"]);
        }

        #endregion

        #region Account Badge Row

        private AccountBadgeRow getAccountBadgeRow(SqlDataReader reader)
        {
            return new AccountBadgeRow(
                (Guid)reader["Id"],
                (Guid)reader["AccountId"],
                (Guid)reader["BadgeId"]);
        }

        #endregion

        #region Hyperlink Thumbnail Row

        /// <summary>
        /// Width and Height must be non-null ints. SourceUrl is optional. HyperlinkId and FileId
        /// tie the thumbnail to its link and its stored file.
        /// </summary>
        private HyperlinkThumbnailRow getHyperlinkThumbnailRow(SqlDataReader reader)
        {
            return new HyperlinkThumbnailRow(
                (Guid)reader["Id"],
                (Guid)reader["HyperlinkId"],
                (Guid)reader["FileId"],
                reader["SourceUrl"] as string,
                (int)reader["Width"],
                (int)reader["Height"]);
        }

        #endregion

        #region Account Link Row

        /// <summary>
        /// Reads the same columns as getGroupLinkRow, except that AccountId replaces GroupId. The
        /// same hard string casts apply, so both external-system columns must be non-null.
        /// </summary>
        private AccountLinkRow getAccountLinkRow(SqlDataReader reader)
        {
            return new AccountLinkRow(
                (Guid)reader["Id"],
                (Guid)reader["AccountId"],
                (string)reader["ExternalSystem"],
                (string)reader["ExternalSystemKey"],
                (Guid)reader["AuthenticationProviderId"]);
        }

        #endregion

        #region Hyperlink Row

        /// <summary>
        /// Title, Description and LinkUrl may each be NULL. CreatedUtc is required and is only
        /// labelled UTC, not converted.
        /// </summary>
        private HyperlinkRow getHyperlinkRow(SqlDataReader reader)
        {
            return new HyperlinkRow(
                (Guid)reader["Id"],
                reader["Title"] as string,
                reader["Description"] as string,
                reader["LinkUrl"] as string,
                DateTime.SpecifyKind((DateTime)reader["CreatedUtc"], DateTimeKind.Utc)
                );
        }

        #endregion

        #region ActivityLike Row

        /// <summary>
        /// ActivityId identifies this row itself, while ReferencedActivityId is the activity it
        /// points at. Both are required, and SourceId is optional.
        /// </summary>
        private ActivityLikeRow getActivityLikeRow(SqlDataReader reader)
        {
            return new ActivityLikeRow(
                (Guid)reader["ActivityId"],
                (Guid)reader["ReferencedActivityId"],
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc)
                );
        }

        #endregion

        #region ActivityComment Row

        /// <summary>
        /// Text is read with "as string", so a NULL comment body becomes null rather than throwing.
        /// </summary>
        private ActivityCommentRow getActivityCommentRow(SqlDataReader reader)
        {
            return new ActivityCommentRow(
                (Guid)reader["ActivityId"],
                (Guid)reader["ReferencedActivityId"],
                reader["Text"] as string,
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc));
        }

        #endregion

        #region ActivityHistory Row

        /// <summary>
        /// SubType is unboxed directly to NotificationType. That works only when the boxed column
        /// type matches the enum's underlying type; otherwise it throws InvalidCastException.
        /// ReferencedAccountId is optional.
        /// </summary>
        private ActivityHistoryRow getActivityHistoryRow(SqlDataReader reader)
        {
            return new ActivityHistoryRow(
                (Guid)reader["ActivityId"],
                (Guid)reader["ReferencedActivityId"],
                reader["ReferencedAccountId"] != DBNull.Value ? (Guid?)reader["ReferencedAccountId"] : null,
                reader["Text"] as string,
                (NotificationType)reader["SubType"],
                (Guid)reader["CreatedBy"],
                reader["SourceId"] as string,
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc));
        }


        #endregion

        #region Feed Filter Row

        /// <summary>
        /// Name uses a hard string cast and must be non-null. The explicit DBNull check on
        /// Description gives null, just as "as string" would. FeedType stays a raw int.
        /// getListFeedFilterMemberRow also calls this method on its own rows, so those rows must
        /// carry these columns with Id meaning the filter's Id.
        /// </summary>
        private FeedFilterRow getFeedFilterRow(SqlDataReader reader)
        {
            return new FeedFilterRow(
                (Guid)reader["Id"],
                (Guid)reader["FeedId"],
                (string)reader["Name"],
                reader["Description"] == DBNull.Value ? null : (string)reader["Description"],
                (bool)reader["IsPrimary"],
                (Guid)reader["DomainSecurityId"],
                (int)reader["FeedType"]
                );
        }

        #endregion

        #region Feed Subscription Row

        /// <summary>
        /// EnableNotifications is a required bit. All three GUIDs must be non-null.
        /// </summary>
        private FeedSubscriptionRow getFeedSubscriptionRow(SqlDataReader reader)
        {
            return new FeedSubscriptionRow(
                (Guid)reader["Id"],
                (Guid)reader["FeedFilterId"],
                (Guid)reader["AccountId"],
                (bool)reader["EnableNotifications"]);
        }

        #endregion

        #region Activity Subscription Row

        /// <summary>
        /// Maps one account's subscription to one activity; all three GUIDs are required.
        /// </summary>
        private ActivitySubscriptionRow getActivitySubscriptionRow(SqlDataReader reader)
        {
            return new ActivitySubscriptionRow(
                (Guid)reader["Id"],
                (Guid)reader["ActivityId"],
                (Guid)reader["AccountId"]);
        }

        #endregion

        #region File Row

        /// <summary>
        /// Data is cast straight to byte[], so the blob column must be selected and non-null, and
        /// the whole blob is loaded into memory for each row.
        /// </summary>
        private FileRow getFileRow(SqlDataReader reader)
        {
            return new FileRow(
                (Guid)reader["Id"],
                reader["FileName"] as string,
                reader["ContentType"] as string,
                (Guid)reader["CreatedBy"],
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                (byte[])reader["Data"],
                reader["Url"] as string,
                (bool)reader["Deleted"]
                );
        }

        #endregion

        #region File Version Row

        /// <summary>
        /// When withData is false the Data column is never touched, so a query without the blob
        /// column can still be mapped. ProcessingStatus is unboxed to the enum under the same
        /// type-match rule as other enum casts. The file's CreatedBy and PostedUtc are read
        /// alongside the version's own VersionCreatedBy and VersionPostedUtc.
        /// </summary>
        private FileVersionRow getFileVersionRow(SqlDataReader reader, bool withData)
        {
            return new FileVersionRow(
                (Guid)reader["Id"],
                reader["FileName"] as string,
                (FileProcessingStatusType)reader["ProcessingStatus"],
                reader["ProcessingStatusText"] as string,
                reader["ContentType"] as string,
                (Guid)reader["CreatedBy"],
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                withData ? (byte[])reader["Data"] : null,
                (bool)reader["Deleted"],
                (int)reader["Version"],
                (Guid)reader["VersionCreatedBy"],
                DateTime.SpecifyKind((DateTime)reader["VersionPostedUtc"], DateTimeKind.Utc))
            {
                // Length is set through the object initializer after the constructor runs.
                // ContentLength must be a non-null bigint.
                Length = (long)reader["ContentLength"]
            };
        }

        #endregion

        #region Image Row

        /// <summary>
        /// Data is read only when HasColumn reports that column, so thumbnail-free listings can
        /// leave it out. If the column is present but NULL, the byte[] cast still throws.
        /// </summary>
        private ImageRow getImageRow(SqlDataReader reader)
        {
            return new ImageRow(
                (Guid)reader["Id"],
                reader["FileName"] as string,
                reader["ContentType"] as string,
                (Guid)reader["CreatedBy"],
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                reader.HasColumn("Data") ? (byte[])reader["Data"] : null,
                (bool)reader["IsAvatar"],
                (bool)reader["Deleted"]
                );
        }

        #endregion

        #region Video Row

        /// <summary>
        /// ContentLength, Data, cdnId, cdnContentKey and ThumbImageId are all optional and become
        /// null on NULL. FileName, ContentType and FileType use "as string". Id, CreatedBy,
        /// PostedUtc and deleted are required.
        /// </summary>
        private VideoRow getVideoRow(SqlDataReader reader)
        {
            return new VideoRow(
                (Guid)reader["Id"],
                reader["FileName"] as string,
                reader["ContentType"] as string,
                reader["ContentLength"] != DBNull.Value ? (long?)reader["ContentLength"] : null,
                (Guid)reader["CreatedBy"],
                DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                reader["FileType"] as string,
                reader["Data"] == DBNull.Value ? null : (byte[])reader["Data"],
                reader["cdnId"] != DBNull.Value ? (Guid?)reader["cdnId"] : null,
                reader["cdnContentKey"] == DBNull.Value ? null : reader["CdnContentKey"].ToString(),
                (bool)reader["deleted"],
                reader["ThumbImageId"] != DBNull.Value ? (Guid?)reader["ThumbImageId"] : null
            );
        }

        #endregion

        #region System Activity Row

        /// <summary>
        /// Each row is one time bucket. Period is labelled UTC, and ItemCount must be a non-null
        /// int.
        /// </summary>
        private SystemActivityRow getSystemActivityRow(SqlDataReader reader)
        {
            return new SystemActivityRow(
                DateTime.SpecifyKind((DateTime)reader["Period"], DateTimeKind.Utc),
                (int)reader["ItemCount"]);
        }

        #endregion

        #region Account Activity Row

        /// <summary>
        /// IsDBNull with GetOrdinal turns a NULL first or last name into string.Empty, so this
        /// variant never hands null names to the row.
        /// </summary>
        private AccountActivityRow getAccountActivityRow(SqlDataReader reader)
        {
            return new AccountActivityRow
                (
                (Guid)reader["AccountId"],
                !reader.IsDBNull(reader.GetOrdinal("FirstName")) ? reader["FirstName"] as string : string.Empty,
                !reader.IsDBNull(reader.GetOrdinal("LastName")) ? reader["LastName"] as string : string.Empty,
                DateTime.SpecifyKind((DateTime)reader["Period"], DateTimeKind.Utc),
                (int)reader["ItemCount"]
                );
        }

        /// <summary>
        /// Names here come through "as string", so NULL names stay null, unlike the period variant.
        /// With no Period column in the result set, the period is fixed at DateTime.MinValue, whose
        /// Kind is Unspecified.
        /// </summary>
        private AccountActivityRow getAccountActivityRowWithoutPeriod(SqlDataReader reader)
        {
            return new AccountActivityRow
                (
                (Guid)reader["AccountId"],
                reader["FirstName"] as string,
                reader["LastName"] as string,
                DateTime.MinValue,
                (int)reader["ItemCount"]
                );
        }

        #endregion

        #region Page Activity Row

        /// <summary>
        /// Pairs a page's Id and Name with its ItemCount. A NULL Name becomes null, and a NULL
        /// count throws.
        /// </summary>
        private PageActivityRow getPageActivity(SqlDataReader reader)
        {
            return new PageActivityRow
                (
                (Guid)reader["PageId"],
                reader["Name"] as string,
                (int)reader["ItemCount"]
                );
        }

        #endregion

        #region Word Statistic Row

        private WordStatisticRow getWordStatisticRow(SqlDataReader reader)
        {
            return new WordStatisticRow(
                reader["Word"] as string,
                Convert.ToDouble(reader["Slope"]),
                DateTime.SpecifyKind((DateTime)reader["ReportDate"], DateTimeKind.Utc),
                (int)reader["WordCount"]);

        }

        #endregion


        #region User Count Statistics Row

        /// <summary>
        /// One row per Period with that period's UserCount; both are required.
        /// </summary>
        private UserCountStatisticRow getUserCountStatisticRow(SqlDataReader reader)
        {
            return new UserCountStatisticRow(
                DateTime.SpecifyKind((DateTime)reader["Period"], DateTimeKind.Utc),
                (int)reader["UserCount"]);

        }

        #endregion

        #region Storage Usage Row

        /// <summary>
        /// Both sizes arrive as bigint byte counts and are turned into rounded kilobytes.
        /// Converting to double before dividing keeps the fraction: 1536 bytes gives 1.5 and rounds
        /// to 2, where long division would give 1. Math.Round rounds midpoints to even, so 2560
        /// bytes gives 2.5 and rounds to 2. 1000 bytes gives about 0.98 and rounds to 1.
        /// </summary>
        private StorageUsageRow getStorageUsageRow(SqlDataReader reader)
        {
            return new StorageUsageRow(
                DateTime.SpecifyKind((DateTime)reader["Period"], DateTimeKind.Utc),
                (long)Math.Round((double)((long)reader["FileSize"]) / 1024d),
                (long)Math.Round((double)((long)reader["ImageSize"]) / 1024d));
        }

        #endregion


        #region File Summary Row

        /// <summary>
        /// A NULL FileSize becomes -1, so callers see -1 rather than an exception when the size is
        /// unknown. The outer (long) cast does not change the value.
        /// </summary>
        private FileSummary getFileSummary(SqlDataReader reader)
        {
            return new FileSummary(
                        (Guid)reader["Id"],
                        reader["FileName"] as string,
                        reader["ContentType"] as string,
                        (Guid)reader["CreatedBy"],
                        DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                        (long)(reader["FileSize"] != DBNull.Value ? (long)reader["FileSize"] : -1),
                        reader["Url"] as string
                        );
        }

        #endregion

        #region Image Summary Row

        /// <summary>
        /// Unlike getFileSummary, FileSize here is required, and a NULL throws.
        /// </summary>
        private ImageSummary getImageSummary(SqlDataReader reader)
        {
            return new ImageSummary(
                        (Guid)reader["Id"],
                        reader["FileName"] as string,
                        reader["ContentType"] as string,
                        (Guid)reader["CreatedBy"],
                        DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc),
                        (long)reader["FileSize"],
                        (bool)reader["IsAvatar"]
                        );
        }

        #endregion

        #region Notification Row

        /// <summary>
        /// Each column is read into a named local first, and the locals are passed to the
        /// constructor in the same order. Four of the referenced IDs, as well as ClientId, are
        /// optional and become null on NULL.
        /// </summary>
        private NotificationRow getNotificationRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            var isRead = (bool)reader["IsRead"];
            var ownerAccountId = (Guid)reader["OwnerAccountId"];
            // The unbox to NotificationType succeeds only when the column's boxed type matches the
            // enum's underlying type.
            var notificationType = (NotificationType)reader["NotificationType"];
            var referencedActivityId = reader["ReferencedActivityId"] != DBNull.Value ? (Guid?)reader["ReferencedActivityId"] : null;
            var referencedAccountId = reader["ReferencedAccountId"] != DBNull.Value ? (Guid?)reader["ReferencedAccountId"] : null;
            var referencedPageId = reader["ReferencedPageId"] != DBNull.Value ? (Guid?)reader["ReferencedPageId"] : null;
            var referencedListId = reader["ReferencedListId"] != DBNull.Value ? (Guid?)reader["ReferencedListId"] : null;
            // Sequence must be a non-null bigint; an int column throws.
            var sequence = (long)reader["Sequence"];
            // TotalUnreadCount is read from every row, not from a separate result, so the query
            // must supply it on each notification row.
            var totalUnreadCount = (int)reader["TotalUnreadCount"];
            var createdUtc = DateTime.SpecifyKind((DateTime)reader["CreatedUtc"], DateTimeKind.Utc);
            var createdByAccountId = (Guid)reader["CreatedByAccountId"];
            var clientId = reader["ClientId"] != DBNull.Value ? (Guid?)reader["ClientId"] : null;

            return new NotificationRow(
                id,
                isRead,
                ownerAccountId,
                notificationType,
                referencedActivityId,
                referencedAccountId,
                referencedPageId,
                referencedListId,
                sequence,
                totalUnreadCount,
                createdUtc,
                createdByAccountId,
                clientId
                );
        }

        #endregion

        #region NotificationSetting Row

        /// <summary>
        /// The twelve flags are all required bits and are passed by position. Because every
        /// argument is a bool, swapping two columns or two parameters still compiles and silently
        /// crosses the settings.
        /// </summary>
        private NotificationSettingRow getNotificationSettingRow(SqlDataReader reader)
        {
            return new NotificationSettingRow(
                (Guid)reader["Id"],
                (Guid)reader["AccountId"],
                (bool)reader["Disabled"],
                (bool)reader["AnswerDisabled"],
                (bool)reader["CommentDisabled"],
                (bool)reader["LikeDisabled"],
                (bool)reader["SubscribeDisabled"],
                (bool)reader["PostDisabled"],
                (bool)reader["MentionDisabled"],
                (bool)reader["AskDisabled"],
                (bool)reader["InviteDisabled"],
                (bool)reader["DailyDigestDisabled"],
                (bool)reader["TaskDisabled"],
                (bool)reader["DirectMessageDisabled"]);
        }

        #endregion

        #region GroupSetting Row

        /// <summary>
        /// HostSiteUrl may be NULL; Id and GroupId are required.
        /// </summary>
        private GroupSettingRow getGroupSettingRow(SqlDataReader reader)
        {
            return new GroupSettingRow(
                (Guid)reader["Id"],
                (Guid)reader["GroupId"],
                reader["HostSiteUrl"] as string);
        }

        #endregion

        #region Feed Row

        /// <summary>
        /// Name uses a hard string cast, so it must be non-null. ParentFeedId becomes null when the
        /// column is NULL. Url and ExternalKey are optional.
        /// </summary>
        private FeedRow getFeedRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            var name = (string)reader["Name"];
            var domainSecurityId = (Guid)reader["DomainSecurityId"];
            var entityTypeId = (Guid)reader["EntityTypeId"];
            var parentFeedId = reader["ParentFeedId"] != DBNull.Value ? (Guid?)reader["ParentFeedId"] : null;

            return new FeedRow(
                id,
                name,
                domainSecurityId,
                entityTypeId,
                parentFeedId,
                reader["Url"] as string,
                reader["ExternalKey"] as string
                );
        }

        #endregion

        #region AuthorizationToken Row

        /// <summary>
        /// Token is optional via "as string". IssuedUtc is required, and both timestamps are
        /// labelled UTC without being converted.
        /// </summary>
        private AuthorizationTokenRow getAuthorizationTokenRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            var accountId = (Guid)reader["AccountId"];
            var clientId = (Guid)reader["ClientId"];
            var token = reader["Token"] as string;
            var issuedUtc = DateTime.SpecifyKind((DateTime)reader["IssuedUtc"], DateTimeKind.Utc);
            // The (DateTime?) cast lets the conditional yield null, so a NULL ExpirationUtc
            // becomes a token row with no expiry instead of an exception.
            var expirationUtc = reader["ExpirationUtc"] != DBNull.Value ? (DateTime?)DateTime.SpecifyKind((DateTime)reader["ExpirationUtc"], DateTimeKind.Utc) : null;

            return new AuthorizationTokenRow(id, accountId, clientId, token, issuedUtc, expirationUtc);
        }

        #endregion

        #region List Member
        /// <summary>
        /// Reads the membership columns and then passes the same reader row to getFeedFilterRow, so
        /// the query must join in every feed filter column. ListFeedFilterMemberId must carry the
        /// membership's own Id, because Id is taken as the filter's Id.
        /// </summary>
        private ListFeedFilterMemberRow getListFeedFilterMemberRow(SqlDataReader reader)
        {
            return new ListFeedFilterMemberRow(
                (Guid)reader["ListFeedFilterMemberId"],
                (Guid)reader["ListId"],
                (Guid)reader["FeedFilterId"],
                getFeedFilterRow(reader));
        }
        #endregion

        #region List Activity Member
        /// <summary>
        /// Links one activity to one list; all three GUIDs are required.
        /// </summary>
        private ListActivityMemberRow getListActivityMemberRow(SqlDataReader reader)
        {
            return new ListActivityMemberRow(
                (Guid)reader["Id"],
                (Guid)reader["ListId"],
                (Guid)reader["ActivityId"]);
        }
        #endregion

        #region Feed View
        /// <summary>
        /// Type stays a raw int. Name may be NULL.
        /// </summary>
        private FeedViewRow getFeedViewRow(SqlDataReader reader)
        {
            return new FeedViewRow(
                (Guid)reader["Id"],
                reader["Name"] as string,
                (Guid)reader["AccountId"],
                (int)reader["Type"]);
        }
        #endregion

        #region Feed View Member
        /// <summary>
        /// FeedFilterId and FeedId are both optional, and this method does not require either one
        /// to be set. FeedViewId is required.
        /// </summary>
        private FeedViewMemberRow getFeedViewMemberRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            var feedFilterId = reader["FeedFilterId"] != DBNull.Value ? (Guid?)reader["FeedFilterId"] : null;
            var feedId = reader["FeedId"] != DBNull.Value ? (Guid?)reader["FeedId"] : null;
            var feedViewId = (Guid)reader["FeedViewId"];

            return new FeedViewMemberRow(
                id,
                feedFilterId,
                feedId,
                feedViewId);
        }
        #endregion

        #region Suggested Feed Row

        /// <summary>
        /// Name uses ToString rather than a cast, so a NULL Name becomes an empty string instead of
        /// null or an exception.
        /// </summary>
        private SuggestedFeedRow getSuggestedFeedRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            var name = reader["Name"].ToString();
            var groupId = (Guid)reader["GroupId"];
            var force = (bool)reader["Force"];

            return new SuggestedFeedRow(id, name, groupId, force);
        }

        #endregion

        #region Log (diagnostic) records
        /// <summary>
        /// Column names here are lower camel case, unlike the other factories. eventType is unboxed
        /// as int first and then converted to TraceEventType, which works whatever the enum's
        /// underlying type is. Optional columns go through explicit DBNull checks.
        /// </summary>
        private LogEntry getLogRow(SqlDataReader reader)
        {
            var id = (Guid)reader["id"];
            var source = (reader["source"] == DBNull.Value ? null : (string)reader["source"]);
            var eventType = (TraceEventType)(int)reader["eventType"];
            var eventId = (int)reader["eventId"];
            var message = (reader["message"] == DBNull.Value ? null : (string)reader["message"]);
            var createdUtc = (DateTime)reader["createdUtc"];
            // machineName, principalName and processName use hard string casts and must be
            // non-null.
            var machineName = (string)reader["machineName"];
            var principalName = (string)reader["principalName"];
            var processName = (string)reader["processName"];
            var processId = (int)reader["processId"];
            var threadId = (int)reader["threadId"];
            var url = (reader["url"] == DBNull.Value ? null : (string)reader["url"]);
            // Reads the outer exception's columns with an empty prefix and the inner exception's
            // columns with the "Inner" prefix, so a single row carries both exception levels.
            var exceptionDetails = getExceptionDetails(reader, "");
            // The hash is returned as the raw byte array from the column, or null when NULL.
            var exceptionDetailHash = (reader["exceptionDetailHash"] == DBNull.Value ? null : (byte[])reader["exceptionDetailHash"]);
            var exceptionCompleteDetail = (reader["exceptionCompleteDetail"] == DBNull.Value ? null : (string)reader["exceptionCompleteDetail"]);
            var innerExceptionDetails = getExceptionDetails(reader, "Inner");
            var referencedAccountId = reader["accountId"] != DBNull.Value ? (Guid?)reader["accountId"] : null;
            var referencedActivityId = reader["activityId"] != DBNull.Value ? (Guid?)reader["activityId"] : null;
            var scheduledTaskId = reader["scheduledTaskId"] != DBNull.Value ? (Guid?)reader["scheduledTaskId"] : null;
            var scheduledTaskRunId = reader["scheduledTaskRunId"] != DBNull.Value ? (Guid?)reader["scheduledTaskRunId"] : null;
            var scheduledTaskName = reader["scheduledTaskName"] == DBNull.Value ? null : (string)reader["scheduledTaskName"];
            var systemName = reader["systemName"] == DBNull.Value ? null : (string)reader["systemName"];
            var systemFeedId = reader["systemFeedId"] != DBNull.Value ? (Guid?)reader["systemFeedId"] : null;

            return new LogEntry(id, source, eventType, eventId, message, createdUtc, machineName, principalName,
                processName, processId, threadId, url, exceptionDetails, exceptionDetailHash, exceptionCompleteDetail, 
                innerExceptionDetails, referencedAccountId, referencedActivityId, scheduledTaskId, scheduledTaskRunId, 
                scheduledTaskName, systemName, systemFeedId);
        }
        /// <summary>
        /// Builds each column name by prefixing: prefix "Inner" reads InnerExceptionType,
        /// InnerExceptionMessage and InnerExceptionStackTrace, and an empty prefix reads
        /// ExceptionType and the others unchanged. Each NULL part becomes null on its own.
        /// </summary>
        private LogExceptionDetails getExceptionDetails(SqlDataReader reader, string prefix)
        {
            var exceptionType = (reader[prefix + "ExceptionType"] == DBNull.Value ? null : (string)reader[prefix + "ExceptionType"]);
            var exceptionMessage = (reader[prefix + "ExceptionMessage"] == DBNull.Value ? null : (string)reader[prefix + "ExceptionMessage"]);
            var exceptionStackTrace = (reader[prefix + "ExceptionStackTrace"] == DBNull.Value ? null : (string)reader[prefix + "ExceptionStackTrace"]);
            return new LogExceptionDetails(exceptionType, exceptionMessage, exceptionStackTrace);
        }
        #endregion

        #region MailMessage
        /// <summary>
        /// Every text column uses a hard string cast, so a NULL in any of them throws
        /// InvalidCastException.
        /// </summary>
        private MailMessageRow getMailMessageRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            var isBodyHtml = (bool)reader["IsBodyHtml"];
            var fromAddress = (string)reader["FromAddress"];
            var fromDisplay = (string)reader["FromDisplay"];
            var toAddress = (string)reader["ToAddress"];
            var toDisplay = (string)reader["ToDisplay"];
            var extraHeaders = (string)reader["ExtraHeaders"];
            var subject = (string)reader["Subject"];
            var body = (string)reader["Body"];

            return new MailMessageRow(id, isBodyHtml, fromAddress, fromDisplay, toAddress, toDisplay, extraHeaders, subject, body);
        }
        /// <summary>
        /// Sends every field of the row as a parameter to MailMessage_Create. AddWithValue passes a
        /// null reference as an omitted parameter, not as SQL NULL, so each string property needs a
        /// value. The headers go out from the row's ExtraHeadersText property.
        /// </summary>
        public void CreateMailMessage(MailMessageRow row)
        {
            try
            {
                // The nested using blocks dispose the command and then the connection, even when
                // ExecuteNonQuery throws. The command runs on the connection returned by
                // getConnection, so that connection must already be open.
                using (var connection = this.getConnection())
                {
                    using (var cmd = new SqlCommand("MailMessage_Create", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", row.Id);
                        cmd.Parameters.AddWithValue("@IsBodyHtml", row.IsBodyHtml);
                        cmd.Parameters.AddWithValue("@FromAddress", row.FromAddress);
                        cmd.Parameters.AddWithValue("@FromDisplay", row.FromDisplay);
                        cmd.Parameters.AddWithValue("@ToAddress", row.ToAddress);
                        cmd.Parameters.AddWithValue("@ToDisplay", row.ToDisplay);
                        cmd.Parameters.AddWithValue("@ExtraHeaders", row.ExtraHeadersText);
                        cmd.Parameters.AddWithValue("@Subject", row.Subject);
                        cmd.Parameters.AddWithValue("@Body", row.Body);
                        // The affected-row count is ignored, so a create that inserts nothing
                        // still returns normally.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
               // Only SqlException is caught and rethrown as the exception wrap returns. Any other
               // exception propagates unchanged.
               throw wrap(ex);
            }
        }
        /// <summary>
        /// Reads only the first row from MailMessage_Get and returns null when there are none. Any
        /// further rows are ignored.
        /// </summary>
        public MailMessageRow GetMailMessage(Guid id)
        {
            try
            {
                using (var connection = this.getConnection())
                {
                    using (var cmd = new SqlCommand("MailMessage_Get", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Returning from inside the using blocks disposes the reader, the
                                // command and the connection before the caller gets the row. The
                                // row holds only values copied out by getMailMessageRow.
                                return getMailMessageRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
               throw wrap(ex);
            }
        }
        /// <summary>
        /// Runs MailMessage_Delete for the id. Deleting an id that does not exist returns normally,
        /// because the affected-row count is not checked.
        /// </summary>
        public void DeleteMailMessage(Guid id)
        {
            try
            {
                using (var connection = this.getConnection())
                {
                    using (var cmd = new SqlCommand("MailMessage_Delete", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
               throw wrap(ex);
            }
        }
        #endregion

        #region Authentication Operations

        /// <summary>
        /// Get the Account row for the specified ID.
        /// </summary>
        /// <param name="id">The ID of the account to get.</param>
        /// <param name="ignoreDeleted">An optional flag indicating whether deleted accounts should be ignored.</param>
        /// <returns>Return the account row for the specified ID, or null if no account was found.</returns>
        public object GetAccount(Guid id, bool? ignoreDeleted = null)
        {
            try
            {
                using (var connection = this.getConnection())
                using (var cmd = new SqlCommand("Account_Get", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The @IgnoreDeleted parameter is added only when the flag is non-null, so a
                    // null leaves the stored procedure's own handling of an omitted parameter in
                    // effect.
                    if (ignoreDeleted != null)
                        cmd.Parameters.AddWithValue("@IgnoreDeleted", ignoreDeleted.Value);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Only the first matching row is mapped, through getAccountRow with a
                            // null second argument, and the result is returned as object.
                            return getAccountRow(reader, null);
                        }
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Get the Account row for the specified email address.
        /// </summary>
        /// <param name="emailAddress">The email address of the account to get.</param>
        /// <param name="includeDisabled">An optional flag indicating whether disabled accounts should be included.</param>
        /// <returns>Return the account row for the specified email address, or null if no account was found.</returns>
        public object GetAccountByEmail(string emailAddress, bool? includeDisabled = null)
        {
            try
            {
                using (var connection = this.getConnection())
                using (var cmd = new SqlCommand("Account_GetByEmail", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@EmailAddress", emailAddress);
                    // As in GetAccount, @IncludeDisabled is sent only when a value is given;
                    // otherwise the procedure decides on its own.
                    if (includeDisabled != null)
                        cmd.Parameters.AddWithValue("@IncludeDisabled", includeDisabled.Value);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return getAccountRow(reader, null);
                        }
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Get the ActivityDelivery row for the specified ID.
        /// </summary>
        /// <param name="id">The ID of the delivery to get.</param>
        /// <returns>Return the ActivityDelivery row for the specified ID, or null if no row was found.</returns>
        public ActivityDeliveryRow GetActivityDelivery(Guid id)
        {
            try
            {
                using (var connection = this.getConnection())
                using (var cmd = new SqlCommand("ActivityDelivery_Get", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // This procedure takes @ActivityDeliveryId rather than the @Id name that the
                    // other lookups use.
                    cmd.Parameters.AddWithValue("@ActivityDeliveryId", id);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Maps the first row if there is one and returns null for an empty result.
                        // Extra rows are ignored.
                        return reader.Read() ? getActivityDeliveryRow(reader) : null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        #endregion
    }
}
