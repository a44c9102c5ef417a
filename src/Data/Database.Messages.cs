using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Data.SqlTypes;

// ReSharper disable InconsistentNaming

namespace Pulse.Data
{
    /// <summary>
    /// activityHistory row
    /// </summary>
    public class MessageQueryActivityHistoryRow : IDeliveryRow
    {
        #region Construction
        /// <summary>
        /// Initialize with params
        /// </summary>
        /// <param name="destinationFeedId">Id</param>
        /// <param name="destinationFeedFilterId">Id</param>
        /// <param name="destinationFeedName">Name</param>
        /// <param name="id">Id</param>
        /// <param name="referencedActivityId">Id</param>
        /// <param name="referencedAccountId">Id</param>
        /// <param name="text">Text</param>
        /// <param name="subType">NotificationType</param>
        /// <param name="createdBy">Id</param>
        /// <param name="sourceId">External source id</param>
        /// <param name="postedUtc">UTC time posted</param>
        /// <param name="sequence">Activity feed sequence</param>
        /// <param name="createdByAccount">Posting account</param>
        public MessageQueryActivityHistoryRow(
            Guid destinationFeedId,
            Guid destinationFeedFilterId,
            string destinationFeedName,
            Guid id,
            Guid referencedActivityId,
            Guid? referencedAccountId,
            string text,
            NotificationType subType,
            Guid createdBy,
            string sourceId,
            DateTime postedUtc,
            long sequence,
            object createdByAccount)
            : this(id, referencedActivityId, text, subType, createdBy, sourceId)
        {
            // Runs after the six-argument constructor has set Id, text, type, creator and source
            // id, so only the delivery fields are assigned here.
            DestinationFeedId = destinationFeedId;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedName;
            // Null when the activity names no account; kept nullable rather than Guid.Empty so
            // callers can tell the two apart.
            ReferencedAccountId = referencedAccountId;
            PostedUtc = postedUtc;
            Sequence = sequence;
            // Held as object, so this row places no type rule on the account; callers cast it to
            // whatever they stored.
            CreatedByAccount = createdByAccount;
        }

        /// <summary>
        /// Initialize with params
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="referencedActivityId">Id</param>
        /// <param name="text">Text</param>
        /// <param name="subType">NotificationType</param>
        /// <param name="createdBy">Id</param>
        /// <param name="sourceId">External source id</param>
        public MessageQueryActivityHistoryRow(Guid id, Guid referencedActivityId, string text, NotificationType subType, Guid createdBy, string sourceId)
        {
            // This shorter constructor leaves the destination fields, PostedUtc and Sequence at
            // their defaults (Guid.Empty, null, DateTime.MinValue, 0) and Deleted false; a caller
            // using it must set them if delivery reads them.
            Id                  = id;
            ReferencedActivityId = referencedActivityId;
            Text                = text;
            SubType             = subType;
            CreatedBy           = createdBy;
            SourceId            = sourceId;
        }

        #endregion Construction

        #region Properties
        /// <summary>
        /// Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Id
        /// </summary>
        public Guid DestinationFeedId { get; set; }

        /// <summary>
        /// Text
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Notification type
        /// </summary>
        public NotificationType SubType { get; set; }

        /// <summary>
        /// UTC time posted
        /// </summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>
        /// Id
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// Is deleted?
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Id
        /// </summary>
        public Guid ReferencedActivityId { get; set; }

        /// <summary>
        /// Id
        /// </summary>
        public Guid? ReferencedAccountId { get; set; }

        /// <summary>
        /// Created by account
        /// </summary>
        public object CreatedByAccount { get; set; }

        /// <summary>
        /// Destination Feed filter Guid
        /// </summary>
        public Guid DestinationFeedFilterId { get; set; }

        /// <summary>
        /// Set from the constructor's destinationFeedName argument, so the feed name and the filter
        /// name share this one property.
        /// </summary>
        public string DestinationFeedFilterName { get; set; }
        #endregion Properties

        /// <summary>
        /// Position of the activity in its feed, passed through unchanged from the query.
        /// </summary>
        public long Sequence
        {
            get; set;
        }

        /// <summary>
        /// The three destination ids are never set by either constructor and stay null until a
        /// caller assigns them.
        /// </summary>
        public Guid? DestinationSystemAccountId
        {
            get;
            set;
        }

        public Guid? DestinationUserAccountId
        {
            get;
            set;
        }

        public Guid? DestinationPageId
        {
            get; set;
        }

        /// <summary>
        /// External source id; may be null when the activity did not come from an outside source.
        /// </summary>
        public string SourceId
        {
            get; set; 
        }
    }

    /// <summary>
    /// activityDetails row
    /// </summary>
    public class MessageQueryCustomActivityRow : CustomActivityRow, IDeliveryRow
    {
        #region Construction
        /// <summary>
        /// Initialize with params
        /// </summary>
        /// <param name="destinationFeedId">Id</param>
        /// <param name="destinationFeedFilterId">Id</param>
        /// <param name="destinationFeedFilterName">Name</param>
        /// <param name="id">Id</param>
        /// <param name="text">Text</param>
        /// <param name="createdBy">"Id</param>
        /// <param name="referencedAccountId">Id</param>
        /// <param name="sourceId">External source id</param>
        /// <param name="postedUtc">UTC time posted</param>
        /// <param name="sequence">Activity feed sequence</param>
        /// <param name="totalLikes">Total likes</param>
        /// <param name="totalComments">Total comments</param>
        /// <param name="likedByCurrentAccount">Was this liked by current account?</param>
        /// <param name="followedByCurrentAccount">Does the current account follow the account that created this?</param>
        /// <param name="createdByAccount">Posting account</param>
        /// <param name="lists">Set of lists that this activity is contained in</param>
        public MessageQueryCustomActivityRow(
            Guid destinationFeedId,
            Guid destinationFeedFilterId,
            string destinationFeedFilterName,
            Guid id,
            string text,
            Guid createdBy,
            Guid? referencedAccountId,
            string sourceId,
            DateTime postedUtc,
            long sequence,
            int totalLikes,
            int totalComments,
            bool likedByCurrentAccount,
            bool followedByCurrentAccount,
            object createdByAccount,
            List<ListRow> lists,
            object referencedAccount,
            bool readLater)
            : base(id, text, createdBy, referencedAccountId, sourceId, postedUtc, sequence)
        {
            // The shared activity fields go to CustomActivityRow through base(...) first; only the
            // per-delivery and per-viewer fields are set here.
            DestinationFeedId           = destinationFeedId;
            TotalLikes                  = totalLikes;
            TotalComments               = totalComments;
            CreatedByAccount            = createdByAccount;
            DestinationFeedFilterId     = destinationFeedFilterId;
            DestinationFeedFilterName   = destinationFeedFilterName;
            // LikedByCurrentAccount, FollowedByCurrentAccount and ReadLater depend on the account
            // the query ran for, so a row built for one viewer should not be reused for another.
            LikedByCurrentAccount       = likedByCurrentAccount;
            FollowedByCurrentAccount    = followedByCurrentAccount;
            // The list is stored by reference, not copied, so later changes by the caller show
            // through this row.
            Lists                       = lists;
            ReferencedAccount           = referencedAccount;
            ReadLater                   = readLater;
        }
        #endregion Construction

        #region Properties

        /// <summary>
        /// Is this in the current user's read later list?
        /// </summary>
        public bool ReadLater
        {
            get ; set;
        }

        /// <summary>
        /// Id
        /// </summary>
        public Guid DestinationFeedId { get; set; }

        /// <summary>
        /// Referenced account
        /// </summary>
        public object ReferencedAccount
        {
            get;
            set;
        }

        /// <summary>
        /// Destination Feed filter Guid
        /// </summary>
        public Guid DestinationFeedFilterId { get; set; }

        public string DestinationFeedFilterName { get; set; }

        /// <summary>
        /// Total likes
        /// </summary>
        public int TotalLikes { get; set; }

        /// <summary>
        /// Total comments
        /// </summary>
        public int TotalComments { get; set; }

        /// <summary>
        /// Created by account
        /// </summary>
        public object CreatedByAccount { get; set; }

        /// <summary>
        /// Was this liked by current account?
        /// </summary>
        public bool LikedByCurrentAccount { get; set; }

        /// <summary>
        /// Does the current account follow the account that created this?
        /// </summary>
        public bool FollowedByCurrentAccount { get; set; }

        /// <summary>
        /// Set of lists that this activity is contained in
        /// </summary>
        public List<ListRow> Lists
        {
            get;
            // Only the constructor assigns Lists; the setter is private so the reference cannot be
            // swapped from outside, though the list contents can still change.
            private set;
        }
        #endregion Properties
    }
}
