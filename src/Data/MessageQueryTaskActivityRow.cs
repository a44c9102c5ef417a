/*
 * Holds a task-kind activity as it is delivered to a feed. It has the same feed, filter, counter,
 * current-account and list fields as MessageQueryRow, but a title, description, due date,
 * completion data and importance in place of message content. It does not inherit MessageRow, so
 * Id, PostedUtc, Sequence and SourceId are declared here again, and a change to those shared
 * fields has to be made in both types.
 */
using System;
using System.Collections.Generic;

namespace Pulse.Data {

    public class MessageQueryTaskActivityRow : IDeliveryRow {
        /// <summary>
        /// Positional constructor with many adjacent Guid, DateTime? and bool parameters;
        /// same-typed arguments passed out of order compile without error.
        /// </summary>
        public MessageQueryTaskActivityRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedFilterName, Guid id, string title, string description, Importance importance, DateTime? dueDateUtc,
            Guid? completedBy, DateTime? completedUtc, Guid createdBy, string sourceId, DateTime postedUtc, long sequence, int totalLikes, int totalComments, bool likedByCurrentAccount, bool followedByCurrentAccount,
            object createdByAccount, List<ListRow> lists, List<ActivityAssignmentRow> activityAssignments, bool readLater) {
            DestinationFeedId = destinationFeedId;
            TotalLikes = totalLikes;
            TotalComments = totalComments;
            CreatedByAccount = createdByAccount;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedFilterName;
            LikedByCurrentAccount = likedByCurrentAccount;
            FollowedByCurrentAccount = followedByCurrentAccount;
            Lists = lists;
            ActivityAssignments = activityAssignments;
            Title = title;
            Description = description;
            DueDateUtc = dueDateUtc;
            CompletedUtc = completedUtc;
            CompletedBy = completedBy;
            Importance = importance;
            PostedUtc = postedUtc;
            Sequence = sequence;
            SourceId = sourceId;
            ReadLater = readLater;
            Id = id;
        }

        public Guid DestinationFeedId { get; set; }
        public DateTime PostedUtc { get; set; }
        public bool ReadLater { get; set; }
        public long Sequence { get; set; }

        public Guid Id { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }

        public int TotalLikes { get; set; }
        public int TotalComments { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// CompletedBy and CompletedUtc are nullable and set independently, so nothing here keeps
        /// them both null or both set.
        /// </summary>
        public Guid? CompletedBy { get; set; }
        public DateTime? CompletedUtc { get; set; }
        /// <summary>
        /// Nullable, so a task can have no due date.
        /// </summary>
        public DateTime? DueDateUtc { get; set; }
        public Importance Importance { get; set; }
        /// <summary>
        /// Typed as object; readers must cast it to whatever the caller stored.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public bool LikedByCurrentAccount { get; set; }
        public bool FollowedByCurrentAccount { get; set; }
        public List<ListRow> Lists { get; private set; }
        public List<ActivityAssignmentRow> ActivityAssignments { get; private set; }
        public string SourceId { get; set; }
    }
}
