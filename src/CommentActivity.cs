using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// An activity that represents a Comment.  
    /// </summary>
    public class CommentActivity : Activity
    {
        /// <summary>
        /// Constructor that sets up the comment activity
        /// </summary>
        public CommentActivity(System.Guid id, ActivityDestination to, string text, System.DateTime postedUtc, long sequence, Account postedBy, string sourceId) : 
            base("comment", id, to, text, postedUtc, sequence, postedBy, sourceId)
        {
        }

        /// <summary>
        /// Unlike the like factory, this always builds the destination from the row's feed and
        /// filter columns, so the row must carry them.
        /// </summary>
        internal static CommentActivity CreateFrom(MessageQueryActivityCommentRow row)
        {
            var to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);
            // The text comes straight from the row, and the posting account is built from the
            // row's creator.
            return new CommentActivity(row.Id, to, row.Text, row.PostedUtc, row.Sequence, Account.CreateFrom(row.CreatedByAccount), row.SourceId);
        }
    }
}
