using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Delivery row for a Question Post. Unlike the answer row, it also carries TotalAnswers and
    /// ReadLater, which are set only through the constructor. Deleted is never set here and stays
    /// false.
    /// </summary>
    public class MessageQueryActivityQuestionRow : IDeliveryRow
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
        /// The identifier of the Question associated with the Activity
        /// </summary>
        public Guid QuestionId { get; set; }

        /// <summary>
        /// Text of the Post
        /// </summary>
        public string Text { get; set; }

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
        /// The total answers associated with the Post
        /// </summary>
        public int TotalAnswers { get; private set; }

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
        /// The Lists the Post is a member of.
        /// </summary>
        public List<ListRow> Lists { get; private set; }

        /// <summary>
        /// Indicates if the Post was been Read Later by the current authenticated Account
        /// </summary>
        public bool ReadLater { get; private set; }

        /// <summary>
        /// The identifier of the instance from which the Post originated.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Constructs a new instance of the MessageQueryActivityQuestionRow class.
        /// </summary>
        /// <param name="destinationFeedId">Feed identifier</param>
        /// <param name="destinationFeedFilterId">Feed Filter identifier</param>
        /// <param name="id">Post identifier</param>
        /// <param name="questionId">Question identifier</param>
        /// <param name="text">Post text</param>
        /// <param name="html">Post html</param>
        /// <param name="createdBy">Account identifier of the Account that created the Post</param>
        /// <param name="sourceId">Identifier of the Instance that the Post originated from</param>
        /// <param name="postedUtc">UTC date and time Post was created</param>
        /// <param name="sequence">Sequence number of the Post.  Allows proper ordering when selecting Posts</param>
        /// <param name="totalLikes">Total number of "likes" on the Post</param>
        /// <param name="totalComments">Total number of comments on the Post</param>
        /// <param name="totalAnswers">Total number of answers on the Post</param>
        /// <param name="likedByCurrentAccount">Boolean indicating if the Post was Liked by the current authenticated Account</param>
        /// <param name="followedByCurrentAccount">Boolean indicating if the Post was followed by the current authenticated Account</param>
        /// <param name="createdByAccount">Object that represents the Account that created the Post.</param>
        /// <param name="lists">The Lists the Post is a member of.</param>
        /// <param name="destinationFeedName">Name of the Feed Filter that matches the Search Filter, if any.  "Everything" otherwise.</param>
        /// <param name="readLater">Boolean indicating if the Post has been added to Read Later</param>
        public MessageQueryActivityQuestionRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName,
                Guid id, Guid questionId, string text, string html, Guid createdBy, string sourceId, DateTime postedUtc,
                long sequence, int totalLikes, int totalComments, int totalAnswers, bool likedByCurrentAccount, bool followedByCurrentAccount,
                object createdByAccount, List<ListRow> lists, bool readLater)
        {
            // Every property except Deleted is set from the arguments.
            this.DestinationFeedId = destinationFeedId;
            this.DestinationFeedFilterId = destinationFeedFilterId;
            // The destinationFeedName argument is stored in DestinationFeedFilterName.
            this.DestinationFeedFilterName = destinationFeedName;
            this.Id = id;
            this.QuestionId = questionId;
            this.Text = text;
            this.Html = html;
            this.PostedUtc = postedUtc;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
            this.Sequence = sequence;
            this.TotalLikes = totalLikes;
            this.TotalComments = totalComments;
            // TotalAnswers has a private setter, so this constructor is the only place it is set.
            this.TotalAnswers = totalAnswers;
            this.LikedByCurrentAccount = likedByCurrentAccount;
            this.FollowedByCurrentAccount = followedByCurrentAccount;
            this.CreatedByAccount = createdByAccount;
            // The caller's list is kept by reference rather than copied. A null argument leaves
            // Lists null.
            this.Lists = lists;
            // ReadLater has a private setter, so the value fixed here cannot be changed
            // afterwards.
            this.ReadLater = readLater;
        }

        /// <summary>
        /// The HTML version of the Text of the Question
        /// </summary>
        public string Html { get; set; }
    }
}
