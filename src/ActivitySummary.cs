using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// This is the base for lightweight activity records. Every field is set once in the
    /// constructor and has a private setter.
    /// </summary>
    public abstract class ActivitySummary
    {
        /// <summary>
        /// No argument is checked: a null destination, text or poster is stored as given.
        /// </summary>
        public ActivitySummary(string activityType, Guid id, ActivityDestination to, string text, DateTime postedUtc, long sequence, Account postedBy)
        {
            To = to;
            ActivityType = activityType;
            Id = id;
            Text = text;
            PostedUtc = postedUtc;
            Sequence = sequence;
            PostedBy = postedBy;
        }

        /// <summary>
        /// Unique id of the activity
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The type of the activity.  Check this field before casting.
        /// Custom cases should check this value against other custom activity types (ie question ActivityType == "question");
        /// </summary>
        public string ActivityType { get; private set; }

        /// <summary>
        /// The text of the activity
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Specifies when this activity was posted in Utc time.
        /// </summary>
        public DateTime PostedUtc { get; private set; }

        /// <summary>
        /// The sequence number of this activity, relative to all other activities.
        /// </summary>
        public long Sequence { get; private set; }

        /// <summary>
        /// The destination (originating) feed and filter of this activity.
        /// </summary>
        public ActivityDestination To { get; private set; }

        /// <summary>
        /// The account and provider that posted this activity
        /// </summary>
        public Account PostedBy { get; private set; }
    }

    /// <summary>
    /// A higher level activity summary that can contain Comments, Likes, etc.  The full original activity has not been loaded.
    /// </summary>
    public abstract class TopLevelActivitySummary : ActivitySummary
    {
        /// <summary>
        /// This holds only comment and like totals rather than the collections, so the full
        /// activity does not need to be loaded.
        /// </summary>
        public TopLevelActivitySummary(ActivityDestination to, string activityType, Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, 
            int totalComments, int totalLikes, IEnumerable<ListSummary> lists) : 
            base(activityType, id, to, text, postedUtc, sequence, postedBy)
        {
            TotalComments = totalComments;
            TotalLikes = totalLikes;
            // The lists are copied into a read-only collection detached from the caller's
            // sequence. A null lists argument throws ArgumentNullException.
            Lists = new System.Collections.ObjectModel.ReadOnlyCollection<ListSummary>(new List<ListSummary>(lists));
        }

        /// <summary>
        /// Total comments that the activity has received
        /// </summary>
        public int TotalComments { get; private set; }

        /// <summary>
        /// Total likes that the activity has received
        /// </summary>
        public int TotalLikes { get; private set; }

        public System.Collections.ObjectModel.ReadOnlyCollection<ListSummary> Lists { get; private set; }
    }

    /// <summary>
    /// An activity summary that represents a Question.
    /// </summary>
    public class QuestionActivitySummary : TopLevelActivitySummary
    {
        /// <summary>
        /// Note the parameter order: id comes before the destination here, but after it in the base
        /// constructor.
        /// </summary>
        public QuestionActivitySummary(Guid id, ActivityDestination to, string text, string html, DateTime postedUtc, long sequence, Account postedBy, 
            int totalComments, int totalLikes, int totalAnswers, Guid questionId, IEnumerable<ListSummary> lists) : 
            base(to, "question", id, text, postedUtc, sequence, postedBy, totalComments, totalLikes, lists)
        {
            Html = html;
            TotalAnswers = totalAnswers;
            QuestionId = questionId;
        }

        internal static QuestionActivitySummary CreateFrom(QuestionActivitySummaryRow row)
        {
            var to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);
            
            // Each list row is converted here so the summary holds only ListSummary objects, not
            // data rows.
            var lists = new List<ListSummary>();
            foreach (ListRow listRow in row.Lists)
                lists.Add(ListSummary.CreateFrom(listRow));

            // The comment, like and answer totals are copied from the row, not counted here.
            return new QuestionActivitySummary(row.Id, to, row.Text, row.Html, row.PostedUtc, row.Sequence, Account.CreateFrom(row.CreatedByAccount), row.TotalComments, row.TotalLikes, 
                row.TotalAnswers, row.QuestionId, lists);
        }

        /// <summary>
        /// Html and QuestionId can still be set after construction, unlike TotalAnswers and the
        /// base fields.
        /// </summary>
        public string Html { get; set; }
        public int TotalAnswers { get; private set; }
        public Guid QuestionId { get; set; }
    }
}
