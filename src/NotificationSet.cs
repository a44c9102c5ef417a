/*
 * Holds a read-only page of notifications with the keys for the previous and next pages and a
 * full-page flag.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Pulse
	{
	public class NotificationSet
		{
		public NotificationSet(IEnumerable<Notification> notifications, string previousResultKey, string nextResultKey, bool isFullPage)
			{
			PreviousResultKey = previousResultKey;
			NextResultKey = nextResultKey;
			IsFullPage = isFullPage;
			// The input is copied once into a new list, so later changes to the source sequence do
			// not show here.
			var notes = new List<Notification>(notifications);
			Notifications = new ReadOnlyCollection<Notification>(notes);
			}
		public ReadOnlyCollection<Notification> Notifications { get; private set; }
		public string NextResultKey { get; private set; }
		public string PreviousResultKey { get; private set; }
		public bool IsFullPage { get; private set; }
		}
	}
