/*
 * Holds one like placed on an activity, with the same shape as the comment row but no text.
 */
using System;

namespace Pulse.Data
{
	public class ActivityLikeRow
	{
		public Guid Id { get; set; }
		public DateTime PostedUtc { get; set; }
		public Guid CreatedBy { get; set; }
		public Guid ReferencedActivityId { get; set; }
		public object CreatedByAccount { get; set; } // used when returning to the user with other row objects
		public string SourceId { get; set; }

		public ActivityLikeRow(Guid id, Guid referencedActivityId, Guid createdBy, string sourceId, DateTime postedUtc)
			: this(id, referencedActivityId, createdBy, sourceId)
		{
			this.PostedUtc = postedUtc;
		}

		/// <summary>
		/// This form leaves PostedUtc at DateTime.MinValue; the five-argument constructor chains
		/// here and then sets it.
		/// </summary>
		public ActivityLikeRow(Guid id, Guid referencedActivityId, Guid createdBy, string sourceId)
		{
			this.Id = id;
			this.ReferencedActivityId = referencedActivityId;
			this.CreatedBy = createdBy;
			this.SourceId = sourceId;
		}
	}
}
