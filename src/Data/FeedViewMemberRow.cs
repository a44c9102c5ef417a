/*
 * Links a feed view to a member, which is either a feed or a feed filter, so both ids are
 * nullable.
 */
using System;

namespace Pulse.Data
{
	public class FeedViewMemberRow
	{
		public FeedViewMemberRow(Guid id, Guid? feedFilterId, Guid? feedId, Guid feedViewId)
		{
			Id = id;
			FeedFilterId = feedFilterId;
			FeedId = feedId;
			FeedViewId = feedViewId;
		}

		public Guid Id { get; set; }
		public Guid? FeedId { get; set; }
		public Guid? FeedFilterId { get; set; }
		public Guid FeedViewId { get; set; }
	}
}
