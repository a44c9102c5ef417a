/*
 * Links one account to one feed filter and records whether that subscription sends notifications.
 */
using System;

namespace Pulse.Data
{
	public class FeedSubscriptionRow
	{
		public Guid FeedFilterId { get; set; }
		public Guid AccountId { get; set; }
		public Guid Id { get; set; }
		public bool EnableNotifications { get; set; }

		/// <summary>
		/// All four values are required; EnableNotifications has no default.
		/// </summary>
		public FeedSubscriptionRow(Guid id, Guid feedFilterId, Guid accountId, bool enableNotifications)
		{
			this.Id = id;
			this.FeedFilterId = feedFilterId;
			this.AccountId = accountId;
			this.EnableNotifications = enableNotifications;
		}
	}
}
