using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// An activity that represents a User activity
    /// </summary>
    public class HistoryActivity : Activity
    {
        /// <summary>
        /// Constructor that sets up the history activity
        /// </summary>
        public HistoryActivity(Guid id, ActivityDestination to, string text, Data.NotificationType subType, DateTime postedUtc, long sequence, 
            Account postedBy, string sourceId, Guid? referenceAccountId) :
            base("history", id, to, text, postedUtc, sequence, postedBy, sourceId)
        {
            // The reference is nullable and stored as given, so a notice may point at no account.
            ReferencedAccountId = referenceAccountId;
            SubType = subType;
        }

        /// <summary>
        /// The notification sub type of this activity
        /// </summary>
        /// <value>The type of the sub.</value>
        public Data.NotificationType SubType { get; set; }

        /// <summary>
        /// The account that is being referenced in this activity
        /// </summary>
        /// <value>The mentioned account identifier.</value>
        public Guid? ReferencedAccountId { get; set; }

        /// <summary>
        /// Set in context of a specific feed account
        /// </summary>
        /// <value>The web text.</value>
        public string WebText { get; set; }

        /// <summary>
        /// This sets every field except WebText, which stays null until a caller fills it for a
        /// specific feed account.
        /// </summary>
        internal static HistoryActivity CreateFrom(MessageQueryActivityHistoryRow row)
        {
            var to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);
            return new HistoryActivity(row.Id, to, row.Text, row.SubType, row.PostedUtc, row.Sequence, Account.CreateFrom(row.CreatedByAccount), row.SourceId, row.ReferencedAccountId);
        }
    }
}
