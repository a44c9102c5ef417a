/*
 * Delivery row for a List-related activity as returned by a message query. The long constructor
 * first chains to the short one for the activity's own identity fields, then adds the delivery
 * fields (destination feed and filter, posting time, sequence, creator object) and turns the
 * supplied ListRow into a ListSummary.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    public class MessageQueryListRelatedActivityRow : IDeliveryRow
    {
        public Guid Id { get; set; }
        public Guid DestinationFeedId { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid ReferencedListId { get; set; }

        public ListSummary List { get; set; }

        public object CreatedByAccount { get; set; }

        public int ActivityType { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }
        public long Sequence { get; set; }
        public string SourceId { get; set; }

        public MessageQueryListRelatedActivityRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
                Guid id, Guid referencedListId, int activityType, Guid createdBy, string sourceId, DateTime postedUtc, long sequence, object createdByAccount, ListRow list)
                : this(id, referencedListId, activityType, createdBy, sourceId)
        {
            this.DestinationFeedId = destinationFeedId;
            this.DestinationFeedFilterId = destinationFeedFilterId;
            this.DestinationFeedFilterName = destinationFeedName;
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
            this.CreatedByAccount = createdByAccount;

            // ListSummary.CreateFrom returns null for a null row, so List stays null rather than
            // throwing when no ListRow is supplied.
            this.List = ListSummary.CreateFrom(list);
        }

        /// <summary>
        /// Used on its own, this constructor leaves the destination, timing, sequence, creator and
        /// List fields at their defaults.
        /// </summary>
        public MessageQueryListRelatedActivityRow(Guid id, Guid referencedListId, int activityType, Guid createdBy, string sourceId)
        {
            this.Id = id;
            this.ReferencedListId = referencedListId;
            this.ActivityType = activityType;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
        }
    }
}
