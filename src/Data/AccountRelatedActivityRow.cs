/*
 * Describes an activity that references an account, and optionally one of its feed filters,
 * created by an account. The shorter constructor sets the identity and reference fields. The
 * longer one chains to it and then adds the posting time and deleted flag, which the shorter one
 * leaves at their defaults.
 */
using System;
using System.Collections.Concurrent;

namespace Pulse.Data
{
    public class AccountRelatedActivityRow
    {
        public Guid Id { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public bool Deleted { get; set; }
        public Guid ReferencedAccountId { get; set; }
        public Guid? ReferencedFeedFilterId { get; set; }
        public int ActivityType { get; set; }
        /// <summary>
        /// Untyped and set by neither constructor, so callers fill it in after construction.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public string SourceId { get; set; }

        public AccountRelatedActivityRow(Guid id, Guid referencedAccountId,
            Guid? referencedFeedFilterId, int activityType, Guid createdBy, string sourceId, DateTime postedUtc, bool deleted)
            : this(id, referencedAccountId, referencedFeedFilterId, activityType, createdBy, sourceId)
        {
            PostedUtc = postedUtc;
            Deleted = deleted;
        }
        public AccountRelatedActivityRow(Guid id, Guid referencedAccountId,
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
}
