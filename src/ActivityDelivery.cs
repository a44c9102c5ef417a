/*
 * Records one delivery of an activity, by id, to a destination.
 */
using System;

namespace Pulse {
	public class ActivityDelivery {
		public Guid Id { get; set; }
		public ActivityDestination To { get; set; }
		public Guid ActivityId { get; set; }
	}
}
