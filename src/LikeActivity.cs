using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// An activity that represents a Like.  The full referenced Activity (the Activity the Like is referencing) is abbreviated
    /// to protect from inclusion of child Likes, etc.
    /// </summary>
    public class LikeActivity : Activity
    {
        /// <summary>
        /// Constructor that sets up the referenced activity.  
        /// </summary>
        /// <param name="referencedActivityId">Id of the referenced activity.</param>
        public LikeActivity(Guid id, ActivityDestination to, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, Guid referencedActivityId) : 
            base("like", id, to, text, postedUtc, sequence, postedBy, sourceId)
        {
            ReferencedActivityId = referencedActivityId;
        }

        /// <summary>
        /// Gets a LikeActivity from a data row
        /// </summary>
        /// <param name="row">Row.</param>
        /// <param name="to">Optional.  Passed in LikeActivityRows because the database query doesn't contain an outside join to feed or filter in order to speed up queries.
        /// Setting a value for this parameter provides a performance boost when looping through like activities.</param>
        internal static LikeActivity CreateFrom(MessageQueryActivityLikeRow row, ActivityDestination to = null)
        {
            // The destination is built from the row only when the caller supplied none. Passing
            // one shared destination while looping saves building one per row.
            if (to == null)
                to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);
            
            // A like's text is always null. Only the referenced activity's id is kept, never the
            // activity itself, so a like cannot carry that activity's likes or comments.
            return new LikeActivity(row.Id, to, null, row.PostedUtc, row.Sequence, Account.CreateFrom(row.CreatedByAccount), row.SourceId, row.ReferencedActivityId);
        }

        public Guid ReferencedActivityId { get; set; }
    }
}
