/*
 * Carries one history entry about a referenced activity: its text, notification subtype, creator
 * and source id, with an optional referenced account.
 */
using System;

namespace Pulse.Data
{
	public class ActivityHistoryRow
	{
        public Guid  Id { get; set; }
        public string Text { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid ReferencedActivityId { get; set; }
        public Guid? ReferencedAccountId { get; set; }
        /// <summary>
        /// Typed as object and set by neither constructor, so it stays null until a caller assigns
        /// it.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public NotificationType SubType { get; set; }
        public string SourceId { get; set; }

        /// <summary>
        /// Chains to the seven-argument constructor, then sets PostedUtc; that constructor on its
        /// own leaves PostedUtc at DateTime.MinValue.
        /// </summary>
        public ActivityHistoryRow(Guid id, Guid referencedActivityId, Guid? referencedAccountId,
            string text, NotificationType subType, Guid createdBy, string sourceId, DateTime postedUtc)
            :this(id, referencedActivityId, referencedAccountId, text, subType, createdBy, sourceId)
        {
            this.PostedUtc = postedUtc;
        }

        public ActivityHistoryRow(Guid id, Guid referencedActivityId, Guid? referencedAccountId,
            string text, NotificationType subType, Guid createdBy, string sourceId)
        {
            Id = id;
            ReferencedActivityId = referencedActivityId;
            ReferencedAccountId = referencedAccountId;
            Text = text;
            SubType = subType;
            CreatedBy = createdBy;
            SourceId = sourceId;
        }
	}
}
