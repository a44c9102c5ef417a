/*
 * Holds one stored task: its title and text, who created it and when it was posted, an optional
 * due time, an importance value, and a nullable completion time and completer.
 */
using System;

namespace Pulse.Data
{
    public class TaskRow
    {
        public TaskRow()
        {
        }

        /// <summary>
        /// Sequence defaults to 0 when omitted; the parameterless constructor leaves every field at
        /// its type default, e.g. Guid.Empty ids, null strings and null dates.
        /// </summary>
        public TaskRow(Guid id, string title, string text, DateTime?dueUtc, int importance, DateTime? completedUtc, Guid? completedBy, Guid createdBy, string sourceId, DateTime postedUtc, long sequence = 0)
        {
            this.Id = id;
            this.Title = title;
            this.Text = text;
            this.DueUtc = dueUtc;
            this.Importance = importance;
            this.CompletedUtc = completedUtc;
            this.CompletedBy = completedBy;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
        }

        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime? DueUtc { get; set; }
        public int Importance { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public Guid? CompletedBy { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime PostedUtc { get; set; }
        public long Sequence { get; set; }
        public string SourceId { get; set; }
    }
}
