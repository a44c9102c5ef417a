using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Delivery row for a Post that references another Activity, with the counts and
    /// current-account flags filled in by the query. Deleted is never set by the constructor, so it
    /// stays false.
    /// </summary>
    public class MessageQueryActivityAnswerRow : IDeliveryRow
    {
        /// <summary>
        /// Message identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The identifier of the Feed that the Post was delivered to.  May be an Account identifier or Feed identifier.
        /// </summary>
        public Guid DestinationFeedId { get; set; }

        /// <summary>
        /// Text of the Post
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The HTML version of the Text of the Post
        /// </summary>
        public string Html { get; set; }

        /// <summary>
        /// UTC date and time the Post was created
        /// </summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>
        /// The identifier of the Account that created the Post
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// Indicates whether the Post has been deleted
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// The identifier of the Post that the Post is a reply to
        /// </summary>
        public Guid ReferencedActivityId { get; set; }

        /// <summary>
        /// The object representing the Account that created the Post
        /// </summary>
        public object CreatedByAccount { get; set; }

        /// <summary>
        /// The Feed Filter identifier linked to the Destination Feed
        /// </summary>
        public Guid DestinationFeedFilterId { get; set; }

        /// <summary>
        /// The name of the Feed Filter.
        /// </summary>
        public string DestinationFeedFilterName { get; set; }

        /// <summary>
        /// The total "likes" applied to the Post
        /// </summary>
        public int TotalLikes { get; set; }

        /// <summary>
        /// The total comments associated with the Post
        /// </summary>
        public int TotalComments { get; set; }

        /// <summary>
        /// The total votes associated with the Post
        /// </summary>
        public int TotalVotes { get; set; }

        /// <summary>
        /// The sequence number of the Post.  Allows proper ordering when selecting Posts
        /// </summary>
        public long Sequence { get; set; }

        /// <summary>
        /// Indicates if the Post was Liked by the current authenticated Account
        /// </summary>
        public bool LikedByCurrentAccount { get; set; }

        /// <summary>
        /// Indicates if the Post was followed by the current authenticated Account
        /// </summary>
        public bool FollowedByCurrentAccount { get; set; }

        /// <summary>
        /// The value of the current authenticated Account's vote on the Post
        /// </summary>
        public int CurrentAccountVote { get; set; }


        /// <summary>
        /// Holds the caller's list as given, not a copy, so later changes to that list appear here.
        /// A null argument leaves Lists null.
        /// </summary>
        public List<ListRow> Lists { get; private set; }


        /// <summary>
        /// The identifier of the instance from which the Post originated.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Constructs a new instance of the MessageQueryActivityAnswerRow class.
        /// </summary>
        /// <param name="destinationFeedId">Feed identifier</param>
        /// <param name="destinationFeedFilterId">Feed Filter identifier</param>
        /// <param name="id">Post identifier</param>
        /// <param name="referencedActivityId">Post identifier</param>
        /// <param name="text">Post text</param>
        /// <param name="html">Post html</param>
        /// <param name="createdBy">Account identifier of the Account that created the Post</param>
        /// <param name="sourceId">Identifier of the Instance that the Post originated from</param>
        /// <param name="postedUtc">UTC date and time Post was created</param>
        /// <param name="sequence">Sequence number of the Post.  Allows proper ordering when selecting Posts</param>
        /// <param name="totalLikes">Total number of "likes" on the Post</param>
        /// <param name="totalComments">Total number of comments on the Post</param>
        /// <param name="totalVotes">Total number of votes on the Post</param>
        /// <param name="likedByCurrentAccount">Boolean indicating if the Post was Liked by the current authenticatedAccount</param>
        /// <param name="followedByCurrentAccount">Boolean indicating if the Post was followed by the current authenticatedAccount</param>
        /// <param name="currentAccountVote">Value of authenticated account's vote; possible values are -1, 0, or 1</param>
        /// <param name="createdByAccount">Object that represents the Account that created the Post.</param>
        /// <param name="destinationFeedName">Name of the Feed Filter that matches the Search Filter, if any.  "Everything" otherwise.</param>
        /// <param name="lists">A collection of Lists that Post is a member of.</param>
        public MessageQueryActivityAnswerRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
                Guid id, Guid referencedActivityId, string text, string html, Guid createdBy, string sourceId, DateTime postedUtc,
                long sequence, int totalLikes, int totalComments, int totalVotes, bool likedByCurrentAccount, bool followedByCurrentAccount,
                int currentAccountVote, object createdByAccount, List<ListRow> lists) 
        {
            // Every property except Deleted is set from the arguments.
            this.DestinationFeedId = destinationFeedId;
            this.DestinationFeedFilterId = destinationFeedFilterId;
            // The destinationFeedName argument is stored in DestinationFeedFilterName.
            this.DestinationFeedFilterName = destinationFeedName;
            this.Id = id;
            // Stored as given; the constructor does not check it against Id or reject Guid.Empty.
            this.ReferencedActivityId = referencedActivityId;
            this.Html = html;
            this.Text = text;
            this.PostedUtc = postedUtc;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
            this.Sequence = sequence;
            this.TotalLikes = totalLikes;
            this.TotalComments = totalComments;
            this.TotalVotes = totalVotes;
            this.LikedByCurrentAccount = likedByCurrentAccount;
            this.FollowedByCurrentAccount = followedByCurrentAccount;
            // Stored without range checking. The parameter doc lists -1, 0 and 1 as the possible
            // values.
            this.CurrentAccountVote = currentAccountVote;
            this.CreatedByAccount = createdByAccount;
            // A null argument leaves Lists null, since no empty list is put in its place.
            this.Lists = lists;
        }

    }
}
