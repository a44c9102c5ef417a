/*
 * Holds one assignment of an activity to an account as a plain data row, filled either property by
 * property through the empty constructor or all at once through the full one.
 */
using System;

namespace Pulse.Data
{
    public class ActivityAssignmentRow
	{
        public ActivityAssignmentRow()
        {
        }

        public ActivityAssignmentRow(Guid id, Guid activityId, Guid assignedToAccountId, Guid assignedByAccountId, DateTime assignedUtc, DateTime? acceptedUtc, bool? accepted)
        {
            this.Id = id;
            this.ActivityId = activityId;
            this.AssignedToAccountId = assignedToAccountId;
            this.AssignedByAccountId = assignedByAccountId;
            this.AssignedUtc = assignedUtc;
            this.AcceptedUtc = acceptedUtc;
            this.Accepted = accepted;
        }

        public Guid Id { get; set; }

        public Guid ActivityId { get; set; }

        public Guid AssignedToAccountId { get; set; }

        public Guid AssignedByAccountId { get; set; }

        public DateTime AssignedUtc { get; set; }

        /// <summary>
        /// Both acceptance fields are nullable, so a row can carry no acceptance time or answer;
        /// the constructor stores them as given and does not check that they agree.
        /// </summary>
        public DateTime? AcceptedUtc { get; set; }

        public bool? Accepted { get; set; }
    }
}
