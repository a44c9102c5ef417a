/*
 * Holds one comment posted against an activity. The six-argument constructor runs the
 * five-argument one first and then sets PostedUtc, so a row built with the short form keeps
 * PostedUtc at DateTime.MinValue.
 */
using System;

namespace Pulse.Data
{
	public class ActivityCommentRow
	{
		public Guid Id { get; set; }
		public string Text { get; set; }
		public DateTime PostedUtc { get; set; }
		public Guid CreatedBy { get; set; }
		public Guid ReferencedActivityId { get; set; }
		/// <summary>
		/// Neither constructor sets this, so it stays null until a caller assigns it.
		/// </summary>
		public object CreatedByAccount { get; set; } // used when returning to the user with other row objects
		public string SourceId { get; set; }

		public ActivityCommentRow(Guid id, Guid referencedActivityId, string text, Guid createdBy, string sourceId, DateTime postedUtc)
			: this(id, referencedActivityId, text, createdBy, sourceId)
		{
			this.PostedUtc = postedUtc;
		}

		public ActivityCommentRow(Guid id, Guid referencedActivityId, string text, Guid createdBy, string sourceId)
		{
			this.Id = id;
			this.ReferencedActivityId = referencedActivityId;
			this.Text = text;
			this.CreatedBy = createdBy;
			this.SourceId = sourceId;
		}
	}
}
