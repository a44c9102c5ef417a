/*
 * Describes the delivery of an activity to a destination feed through a named feed filter, as a
 * plain data row with settable properties.
 */
using System;

namespace Pulse.Data
{
    public class ActivityDeliveryRow
	{
        public ActivityDeliveryRow()
        {
        }

        /// <summary>
        /// The first parameter is the destination feed id, not the row id, and all four Guid
        /// parameters accept any Guid, so arguments must be passed in this order.
        /// </summary>
        public ActivityDeliveryRow(Guid destinationFeedId, Guid id, Guid activityId, Guid destinationFeedFilterId, string destinationFeedFilterName)
        {
            this.Id = id;
            this.ActivityId = activityId;
            this.DestinationFeedId = destinationFeedId;
            this.DestinationFeedFilterId = destinationFeedFilterId;
            this.DestinationFeedFilterName = destinationFeedFilterName;
        }

        public Guid DestinationFeedId { get; set; }

        public Guid Id { get; set; }

        public Guid ActivityId { get; set; }

        public Guid DestinationFeedFilterId { get; set; }

        public string DestinationFeedFilterName { get; set; }
    }
}
