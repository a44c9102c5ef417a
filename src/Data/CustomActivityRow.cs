/*
 * Holds a custom activity with its text, creator, optional referenced account and source id.
 */
using System;

namespace Pulse.Data
{
	public class CustomActivityRow
	{
        public CustomActivityRow(Guid id, string text, Guid createdBy, Guid? referencedAccountId, string sourceId)
        {
            this.Id = id;
            this.Text = text;
            this.ReferencedAccountId = referencedAccountId;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
        }

        /// <summary>
        /// Chains to the five-argument constructor and then adds PostedUtc and Sequence; with the
        /// shorter constructor alone they stay at DateTime.MinValue and 0.
        /// </summary>
        public CustomActivityRow(Guid id, string text, Guid createdBy, Guid? referencedAccountId, string sourceId, DateTime postedUtc, long sequence) :
            this(id, text, createdBy, referencedAccountId, sourceId)
        {
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
        }

        public Guid Id {get; set;}
        public string Text { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        
        public Guid? ReferencedAccountId { get; set; }

        public long Sequence { get; set; }

        public string SourceId { get; set; }
	}
}
