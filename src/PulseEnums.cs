/*
 * Collects the enums and constant classes shared across the application: access and permission
 * levels, activity delivery and filtering, feed and list views, scheduled task kinds, media
 * processing states and source labels. Several enums give explicit values with gaps or shared
 * numbers, so the numbers, not the member order, carry the meaning. Reordering members changes
 * values only where no value is given.
 */
using System;

namespace Pulse
{
    /// <summary>
    /// Values rise as rights shrink, from Owner = 1 to None = 5, so comparing the numbers orders
    /// the levels from Owner to None.
    /// </summary>
    public enum AccessLevel
    {
        Owner = 1,
        Contributor = 2,
        Commenter = 3,
        Viewer = 4,
        None = 5
    }

    /// <summary>
    /// No explicit values, so Followed = 0, Unfollowed = 1 and Created = 2. The list and page
    /// variants below use the same layout.
    /// </summary>
    public enum AccountRelatedActivities
    {
        Followed,
        Unfollowed,
        Created
    }

    /// <summary>
    /// Values rise with progress and leave gaps (2, 25, 100), so numeric order follows member order
    /// and new states can fit between existing ones without renumbering.
    /// </summary>
    public enum ActivityDeliveryState
    {
        Created = 1,
        ReceivedMetadata = 2,
        Distributed = 25,
        Delivered = 100
    }

    public enum ActivityFilter
    {
        All = 0,
        Questions = 1,
        Images = 2,
        Documents = 3,
        Links = 4,
        Articles = 5,
        Tasks = 6,
        Videos = 7,
    }

    public enum ActivityOrder
    {
        None = 0,
        /// <summary>
        /// Sequence shares value 0 with None, so the two compare equal and ToString on 0 may yield
        /// either name.
        /// </summary>
        Sequence = 0,
        DateCompleted = 1,
        DateDue = 2,
    }

    /// <summary>
    /// Flags enum on a 64-bit base where each permission is one bit. A grant is a combination, such
    /// as ViewProfile | ReadPublicPosts = 3, and is tested with HasFlag or a mask. None = 0 means
    /// no bits are set.
    /// </summary>
    [Flags]
    public enum AppPermission : long
    {
        None = 0,
        ViewProfile = 1 << 0,
        ReadPublicPosts = 1 << 1,
        ReadPrivatePosts = 1 << 2,
        MakePublicPosts = 1 << 3,
        MakePrivatePosts = 1 << 4,
        CreatePages = 1 << 5
    }

    public enum AuthorizationTicketType
    {
        LoginName,
        Email,
        Sid
    }

    public static class AccountProviderSources
    {
        public const string Sync = "sync";
        public const string Invite = "invite";
    }

    

    public enum BadgeRelatedActivities
    {
        Awarded
    }
    /// <summary>
    /// Thresholds are counts: one follow earns the first-follow badge, while each of the other
    /// badges needs 100 of its action.
    /// </summary>
    public static class BadgeRequirements
    {
        public const int FollowsForFirstFollowCountBadge = 1;
        public const int PostsForPostCountBadge = 100;
        public const int FollowsForFollowsCountBadge = 100;
        public const int FollowsForFollowedCountBadge = 100;
        public const int LikesForLikedCountBadge = 100;
        public const int CommentsForCommentedCountBadge = 100;
        public const int VotesForVotedCountBadge = 100;
    }
    public enum CacheMode
    {
        Lru,
        AbsoluteTime,
        SlidingTime
    }

    public enum EntityListViewType
    {
        All = 0,
        MostFollowed = 1,
        MostActive = 2,
        FollowedByMe = 3,
        New = 4,
        Near = 5,
        OwnedByMe = 6
    }

    public enum ExternalAccessLevel
    {
        None,
        AllowInvites
    }



    public static class ExternalSystems
    {
        public const string AccountProviderId = "AccountProvider/Id";
        public const string AccountProviderName = "AccountProvider/Name";
        public const string AccountProviderSource = "AccountProvider/Source";
        public const string AccountProviderType = "AccountProvider/Type";
    }

    public enum FeedType
    {
        Wall = 0,
        TopNews = 1,
        Deliveries = 2,
        ReadItLater = 3
    }

    /// <summary>
    /// Values are bound to the Data.FeedViewTypes constants, so casting between this enum and those
    /// integers keeps the same meaning.
    /// </summary>
    public enum FeedViewType
    {
        View = Data.FeedViewTypes.View,
        Suggestion = Data.FeedViewTypes.Suggestions,
        Favorites = Data.FeedViewTypes.Favorites,
    }
    
    /// <summary>
    /// Each error state sits right after the step that failed: 2 follows 1 and 4 follows 3.
    /// </summary>
    public enum FileProcessingStatusType
    {
        // Waiting to be processed
        Ready = 0,
        // Encode Video service is processing (includes Thubnail processing)
        Encoding_In_Progress = 1,
        // Encode Video service failed
        Encoding_Error = 2,
        // Upload to CDN is in progress
        CDN_Upload_In_Progress = 3,
        // Upload to CDN failed
        CDN_Upload_Error = 4
    }

    public enum ImageScalingQuality
    {
        Low,
        Medium,
        High
    }

    public enum Importance
    {
        None,
        Low,
        Medium,
        High
    }

    public enum IncomingMailType
    {
        Pop3 = 1,
        Ews = 2,
        Sfs = 3
    }

    public enum ListRelatedActivities
    {
        Followed,
        Unfollowed,
        Created
    }

    public enum NotificationFilter
    {
        All = 0,
        Mentions = 1,
        Tasks = 2,
        Answers = 3,
        Comments = 4,
        Invites = 5,
        Follows = 6
    }

    public enum PageRelatedActivities
    {
        Followed,
        Unfollowed,
        Created
    }

    /// <summary>
    /// Implicit values follow from the explicit ones: SystemFeedPoll = 1 through DailyDigest = 8.
    /// NotifyActivityDelivery restarts at 10 and CleanLog ends at 15, leaving 9 unassigned.
    /// </summary>
    public enum PulseTaskType
    {
        SystemFeedPoll = 1,
        AccountSync,
        IncomingMailPoll,
        ArchiveMessages,
        CleanupScheduledTaskRuns,
        SendEmail,
        ScheduleDailyDigests,
        DailyDigest,
        NotifyActivityDelivery = 10,
        DeliverPendingActivities,
        SendTaskReminders,
        UploadDataToCdn,
        EncodeVideo,
        CleanLog
    }
    public enum QuestionsActivityView
    {
        Recent = 0,
        Unanswered = 1,
        Uncategorized = 2,
        My = 3,
        Followed = 4
    }

    public enum RelationshipDirection
    {
        Parent = 0,
        Child = 1,
        Mututal = 2
    }

    public enum ReportPeriod
    {
        Day = 0,
        Week = 1,
        Month = 2
    }

    public enum TaskFilter
    {
        None = 0,
        MyTasks = 1,
        AssignedByMe = 2,
        AssignedToMyDirectReports = 3
    }

    /// <summary>
    /// Video.EncodeVideo parses names of this enum case-insensitively from configured encoding
    /// options. Video_Original has no output format mapping.
    /// </summary>
    public enum VideoType
    {
        Video_Original,
        iPhone,
        iPhone4,
        iPad,
        Android2,
        Android3,
        Web
    }

    public static class Via
    {
        public const string Pulse = "Pulse";
        public const string Email = "Email";
        public const string Lync = "Lync";
    }
}
