/*
 * Carries one page-related activity as delivered to a destination feed filter, and implements
 * IDeliveryRow. The long constructor runs the five-argument one for the activity's own fields. It
 * then adds the destination feed and filter, the posting time, Sequence, the creator account and a
 * PageSummary built from the PageRow passed in. A row built with the short constructor leaves
 * Page, CreatedByAccount and the destination fields unset.
 */
using System;

namespace Pulse.Data
{
	public class MessageQueryPageRelatedActivityRow : IDeliveryRow
	{
		public Guid Id { get; set; }
		public DateTime PostedUtc { get; set; }
		public Guid CreatedBy { get; set; }
		public Guid ReferencedPageId { get; set; }
		public PageSummary Page { get; set; }

		public object CreatedByAccount { get; set; } // used when returning to the user with other row objects
		public int ActivityType { get; set; }
		public Guid DestinationFeedFilterId { get; set; }
		public string DestinationFeedFilterName { get; set; }
		public Guid DestinationFeedId { get; set; }

		/// <summary>
		/// Only the long constructor sets this; otherwise it stays 0.
		/// </summary>
		public long Sequence { get; set; }
		public string SourceId { get; set; }

		public MessageQueryPageRelatedActivityRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName, Guid id, Guid referencedPageId, int activityType, Guid createdBy, string sourceId, DateTime postedUtc, long sequence, object createdByAccount, PageRow page)
			: this(id, referencedPageId, activityType, createdBy, sourceId)
		{
			DestinationFeedId = destinationFeedId;
			DestinationFeedFilterId = destinationFeedFilterId;
			// The destinationFeedName argument is stored in DestinationFeedFilterName, because the
			// class has no feed-name property.
			DestinationFeedFilterName = destinationFeedName;
			PostedUtc = postedUtc;
			Sequence = sequence;
			CreatedByAccount = createdByAccount;
			// The full PageRow is reduced to a summary through PageSummary.CreateFrom, and the row
			// itself is not stored on this object.
			Page = PageSummary.CreateFrom(page);
		}

		public MessageQueryPageRelatedActivityRow(Guid id, Guid referencedPageId, int activityType, Guid createdBy, string sourceId)
		{
			Id = id;
			ReferencedPageId = referencedPageId;
			ActivityType = activityType;
			CreatedBy = createdBy;
			SourceId = sourceId;
		}
	}
}
