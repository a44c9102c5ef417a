/*
 * Records one activity that refers to a page, with its kind as a plain int. The seven-argument
 * constructor chains to the five-argument one and then adds PostedUtc and Deleted; the shorter one
 * leaves them at DateTime.MinValue and false.
 */
using System;

namespace Pulse.Data {

    public class PageRelatedActivityRow {
        public Guid Id { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public bool Deleted { get; set; }
        public Guid ReferencedPageId { get; set; }
        public int ActivityType { get; set; }
        /// <summary>
        /// Neither constructor sets this, so it stays null until it is assigned.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public string SourceId { get; set; }

        public PageRelatedActivityRow(Guid id, Guid referencedPageId, int activityType, Guid createdBy, string sourceId,
            DateTime postedUtc, bool deleted) : this(id, referencedPageId, activityType, createdBy, sourceId) {
            PostedUtc = postedUtc;
            Deleted = deleted;
        }

        public PageRelatedActivityRow(Guid id, Guid referencedPageId, int activityType, Guid createdBy, string sourceId) {
            Id = id;
            ReferencedPageId = referencedPageId;
            ActivityType = activityType;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
    }
}
