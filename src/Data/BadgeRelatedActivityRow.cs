/*
 * Describes an activity that references a badge and was created by an account. The shorter
 * constructor sets the identity and reference fields and leaves PostedUtc at its default. The
 * longer one chains to it and sets PostedUtc as well.
 */
using System;

namespace Pulse.Data
{
    public class BadgeRelatedActivityRow
    {
        public Guid Id { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid ReferencedBadgeId { get; set; }
        public int ActivityType { get; set; }
        /// <summary>
        /// Untyped and set by neither constructor; callers assign it afterwards.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public string SourceId { get; set; }

        public BadgeRelatedActivityRow(Guid id, Guid referencedBadgeId,
            int activityType, Guid createdBy, string sourceId, DateTime postedUtc)
            : this(id, referencedBadgeId, activityType, createdBy, sourceId)
        {
            PostedUtc = postedUtc;
        }
        public BadgeRelatedActivityRow(Guid id, Guid referencedBadgeId,
            int activityType, Guid createdBy, string sourceId)
        {
            Id = id;
            ReferencedBadgeId = referencedBadgeId;
            ActivityType = activityType;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
    }
}
