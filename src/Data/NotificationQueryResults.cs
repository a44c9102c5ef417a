/*
 * Holds one page of notification rows together with a flag saying whether the page was full.
 */
using System.Collections.Generic;

namespace Pulse.Data
	{
	public class NotificationQueryResults
		{
		public List<NotificationRow> Notifications { get; private set; }
		public bool IsFullPage { get; private set; }

		public NotificationQueryResults(List<NotificationRow> notifications, bool isFullPage)
			{
			this.Notifications = notifications;
			this.IsFullPage = isFullPage;
			}
		}
	}
