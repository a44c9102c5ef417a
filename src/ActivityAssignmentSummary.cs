/*
 * Read-only view of one activity assignment: who assigned it, to whom, when, and whether and when
 * it was accepted. CreateFrom copies the ids and times from a database row and takes the two
 * accounts as separate arguments.
 */
using System;

namespace Pulse
{
    public class ActivityAssignmentSummary
    {
        public Guid Id { get; set; }

        public Guid ActivityId { get; set; }

        public DateTime AssignedUtc { get; set; }

        public UserAccount AssignedToAccount { get; set; }

        public UserAccount AssignedByAccount { get; set; }

        public DateTime? AcceptedUtc { get; set; }

        public bool? Accepted { get; set; }

        public ActivityAssignmentSummary(Guid id, Guid activityId, DateTime assignedUtc, UserAccount assignedToAccount, UserAccount assignedByAccount, DateTime? acceptedUtc, bool? accepted)
        {
            Id = id;
            ActivityId = activityId;
            AssignedUtc = assignedUtc;
            AssignedByAccount = assignedByAccount;
            AssignedToAccount = assignedToAccount;
            AcceptedUtc = acceptedUtc;
            Accepted = accepted;
        }

        /// <summary>
        /// Returns null for a null row, so callers can pass a lookup result straight through; the
        /// account arguments are stored as given.
        /// </summary>
        public static ActivityAssignmentSummary CreateFrom(Data.ActivityAssignmentRow row, UserAccount assignedToAccount, UserAccount assignedByAccount)
        {
            if (row == null)
            {
                return null;
            }
            return new ActivityAssignmentSummary(row.Id, row.ActivityId, row.AssignedUtc, assignedToAccount, assignedByAccount, row.AcceptedUtc, row.Accepted);
        }
    }
}
