/*
 * Defines the rows a message query returns for delivery into a destination feed and feed filter:
 * account-related activities, badge-related activities, and comments and likes on an activity,
 * each with a sequence number and the creating account. Each row class has a short constructor
 * that fills the identity and reference fields. Each also has a long constructor that chains to
 * the short one and then adds the destination, posting time, sequence and creator, so a change to
 * the shared fields belongs in the short one. The file also holds a small hierarchy of follower
 * statistics rows for accounts, lists and pages, in which each level's constructor passes the
 * shared counts up to its base.
 */
using System;
using System.Collections.Concurrent;

namespace Pulse.Data
{
    /// <summary>
    /// Delivery row for an activity that references an account and, optionally, a feed filter.
    /// ReferencedAccount and CreatedByAccount are untyped and are set only by the long constructor.
    /// </summary>
    public class MessageQueryAccountRelatedActivityRow : IDeliveryRow
    {
        public Guid Id { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid ReferencedAccountId { get; set; }
        public Guid DestinationFeedId { get; set; }
        public object ReferencedAccount { get; set; }
        public Guid? ReferencedFeedFilterId { get; set; }
        public string ReferencedFeedFilterName { get; set; }
        public object CreatedByAccount { get; set; }
        public int ActivityType { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }
        public long Sequence { get; set; }
        public string SourceId { get; set; }

        /// <summary>
        /// Chains to the short constructor first, then sets the destination and delivery fields.
        /// The destinationFeedName argument is stored in DestinationFeedFilterName, and the caller
        /// supplies both account objects.
        /// </summary>
        public MessageQueryAccountRelatedActivityRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
            Guid id, Guid referencedAccountId, Guid? referencedFeedFilterId, string referencedFeedFilterName, int activityType,
            Guid createdBy, string sourceId, DateTime postedUtc, long sequence, object createdByAccount, object referencedAccount)
            : this(id, referencedAccountId, referencedFeedFilterId, activityType, createdBy, sourceId)
        {
            DestinationFeedId = destinationFeedId;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedName;
            ReferencedFeedFilterName = referencedFeedFilterName;
            PostedUtc = postedUtc;
            Sequence = sequence;
            CreatedByAccount = createdByAccount;
            ReferencedAccount = referencedAccount;
        }

        /// <summary>
        /// Leaves the destination ids and names, PostedUtc, Sequence and both account objects at
        /// their defaults, so a row built this way has no delivery target until those are assigned.
        /// </summary>
        public MessageQueryAccountRelatedActivityRow(Guid id, Guid referencedAccountId,
            Guid? referencedFeedFilterId, int activityType, Guid createdBy, string sourceId)
        {
            Id = id;
            ReferencedAccountId = referencedAccountId;
            ReferencedFeedFilterId = referencedFeedFilterId;
            ActivityType = activityType;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
    }

    /// <summary>
    /// Delivery row for an activity that references a badge. DestinationUserAccountId,
    /// DestinationSystemAccountId and DestinationPageId are set by neither constructor and stay
    /// null until assigned.
    /// </summary>
    public class MessageQueryBadgeRelatedActivityRow : IDeliveryRow
    {
        public Guid Id { get; set; }
        public Guid DestinationFeedId { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid ReferencedBadgeId { get; set; }
        public Badge Badge { get; set; }
        public object CreatedByAccount { get; set; }
        public int ActivityType { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }
        public long Sequence { get; set; }
        public Guid? DestinationUserAccountId { get; set; }
        public Guid? DestinationSystemAccountId { get; set; }
        public Guid? DestinationPageId { get; set; }
        public string SourceId { get; set; }

        /// <summary>
        /// Takes a BadgeRow and converts it with Badge.CreateFrom, so the Badge property holds the
        /// result of that conversion rather than the row itself. Here too, destinationFeedName is
        /// stored in DestinationFeedFilterName.
        /// </summary>
        public MessageQueryBadgeRelatedActivityRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
            Guid id, Guid referencedBadgeId, int activityType, Guid createdBy, string sourceId, 
            DateTime postedUtc, long sequence, object createdByAccount, BadgeRow badge)
            : this(id, referencedBadgeId, activityType, createdBy, sourceId)
        {
            DestinationFeedId = destinationFeedId;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedName;
            PostedUtc = postedUtc;
            Sequence = sequence;
            CreatedByAccount = createdByAccount;
            // The namespace qualification makes explicit that the type's static CreateFrom is
            // called, not a member reached through this class's Badge property.
            Badge = Pulse.Badge.CreateFrom(badge);
        }

        public MessageQueryBadgeRelatedActivityRow(Guid id, Guid referencedBadgeId,
            int activityType, Guid createdBy, string sourceId)
        {
            Id = id;
            ReferencedBadgeId = referencedBadgeId;
            ActivityType = activityType;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
    }

    /// <summary>
    /// Delivery row for a comment on an activity. Deleted is set by neither constructor, so it
    /// starts false.
    /// </summary>
    public class MessageQueryActivityCommentRow : IDeliveryRow
    {
        public Guid Id { get; set; }
        public Guid DestinationFeedId { get; set; }
        public string Text { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public bool Deleted { get; set; }
        public Guid ReferencedActivityId { get; set; }
        public object CreatedByAccount { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }
        public long Sequence { get; set; }
        public string SourceId { get; set; }

        /// <summary>
        /// Chains to the short constructor for the id, target activity, text, creator and source,
        /// then adds the destination, posting time, sequence and creator account.
        /// </summary>
        public MessageQueryActivityCommentRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
            Guid id, Guid referencedActivityId, string text, Guid createdBy, string sourceId, DateTime postedUtc, long sequence, object createdByAccount)
            : this(id, referencedActivityId, text, createdBy, sourceId)
        {
            DestinationFeedId = destinationFeedId;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedName;
            PostedUtc = postedUtc;
            Sequence = sequence;
            CreatedByAccount = createdByAccount;
        }

        public MessageQueryActivityCommentRow(Guid id, Guid referencedActivityId, string text, Guid createdBy, string sourceId)
        {
            Id = id;
            ReferencedActivityId = referencedActivityId;
            Text = text;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
    }

    /// <summary>
    /// Delivery row for a like on an activity; it has the comment row's shape without the text and
    /// the deleted flag.
    /// </summary>
    public class MessageQueryActivityLikeRow : IDeliveryRow
    {
        public Guid Id { get; set; }
        public Guid DestinationFeedId { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid ReferencedActivityId { get; set; }
        public object CreatedByAccount { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }
        public long Sequence { get; set; }
        public string SourceId { get; set; }

        /// <summary>
        /// Uses the same chaining as the comment row: the short constructor runs first, then the
        /// destination, posting time, sequence and creator account are set.
        /// </summary>
        public MessageQueryActivityLikeRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
            Guid id, Guid referencedActivityId, Guid createdBy, string sourceId, DateTime postedUtc, long sequence, object createdByAccount)
            : this(id, referencedActivityId, createdBy, sourceId)
        {
            DestinationFeedId = destinationFeedId;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedName;
            PostedUtc = postedUtc;
            Sequence = sequence;
            CreatedByAccount = createdByAccount;
        }

        public MessageQueryActivityLikeRow(Guid id, Guid referencedActivityId, Guid createdBy, string sourceId)
        {
            Id = id;
            ReferencedActivityId = referencedActivityId;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
    }

    /// <summary>
    /// Base of the follower statistics rows, holding an update count and the number of follower
    /// users shared by the account, list and page rows.
    /// </summary>
    public abstract class FollowerStatsRow
    {
        public long Updates { get; set; }
        public int FollowerUsers { get; set; }

        public FollowerStatsRow(long updates, int followerUsers)
        {
            Updates = updates;
            FollowerUsers = followerUsers;
        }
    }

    /// <summary>
    /// Adds counts of followed users, systems, pages and phrases. The constructor arguments
    /// followingUserFeeds and followingSystemFeeds fill FollowingUsers and FollowingSystems.
    /// </summary>
    public abstract class FollowingFollowerStatsRow : FollowerStatsRow
    {
        public int FollowingUsers { get; set; }
        public int FollowingSystems { get; set; }
        public int FollowingPages { get; set; }
        public int FollowingPhrases { get; set; }

        public FollowingFollowerStatsRow(long updates, int followerUsers,
            int followingUserFeeds, int followingSystemFeeds, int followingPages, int followingPhrases)
            : base(updates, followerUsers)
        {
            FollowingUsers = followingUserFeeds;
            FollowingSystems = followingSystemFeeds;
            FollowingPages = followingPages;
            FollowingPhrases = followingPhrases;
        }
    }

    public class AccountFollowerStatsRow : FollowingFollowerStatsRow
    {
        /// <summary>
        /// Adds list counts on both sides. The followerLists argument comes third while
        /// followingLists comes last, so positional callers must keep that order.
        /// </summary>
        public AccountFollowerStatsRow(long updates, int followerUsers, int followerLists,
            int followingUsers, int followingSystems, int followingPages, int followingPhrases, int followingLists)
            : base(updates, followerUsers, followingUsers, followingSystems, followingPages, followingPhrases)
        {
            FollowerLists = followerLists;
            FollowingLists = followingLists;
        }

        public int FollowerLists { get; set; }
        public int FollowingLists { get; set; }
    }

    public class ListFollowerStatsRow : FollowingFollowerStatsRow
    {
        /// <summary>
        /// Takes updates as an int, which is widened to the base's long; list rows have no extra
        /// counts of their own.
        /// </summary>
        public ListFollowerStatsRow(int updates, int followerUsers,
            int followingUsers, int followingSystems, int followingPages, int followingPhrases)
            : base(updates, followerUsers, followingUsers, followingSystems, followingPages, followingPhrases) { }
    }

    public class PageFollowerStatsRow : FollowerStatsRow
    {
        /// <summary>
        /// Derives from the base without the following counts and adds only FollowerLists; updates
        /// is taken as an int and widened to long.
        /// </summary>
        public PageFollowerStatsRow(int updates, int followerUsers, int followerLists)
            : base(updates, followerUsers)
        {
            FollowerLists = followerLists;
        }

        public int FollowerLists { get; set; }
    }
}
