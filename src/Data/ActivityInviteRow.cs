/*
 * Holds one invitation of an account to an activity: who created it and when, and whether and when
 * it was accepted.
 */
using System;

namespace Pulse.Data
	{
	public class ActivityInviteRow
		{
		public Guid Id { get; set; }
		public Guid ActivityId { get; set; }
		public Guid AccountId { get; set; }
		public Guid CreatedByAccountId { get; set; }
		public DateTime CreatedUtc { get; set; }
		public bool Accepted { get; set; }
		public DateTime? AcceptedUtc { get; set; }

		/// <summary>
		/// The parameters come in a different order from the property list: accountId before
		/// activityId.
		/// </summary>
		public ActivityInviteRow(Guid id, Guid accountId, Guid activityId, Guid createdByAccountId, DateTime createdUtc, bool accepted, DateTime? acceptedUtc)
			{
			this.Id = id;
			this.AccountId = accountId;
			this.ActivityId = activityId;
			this.CreatedByAccountId = createdByAccountId;
			this.CreatedUtc = createdUtc;
			this.Accepted = accepted;
			this.AcceptedUtc = acceptedUtc;
			}
		}
	}
