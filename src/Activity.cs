using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Names the feed and feed filter that an activity was posted to. The parameterless constructor
    /// leaves all fields at their defaults.
    /// </summary>
    public class ActivityDestination
    {
        public ActivityDestination()
        {
        }

        public ActivityDestination(Guid feedId, Guid feedFilterId, string feedName)
        {
            FeedId = feedId;
            FeedName = feedName;
            FeedFilterId = feedFilterId;
        }

        public string FeedName { get; set; }
        public Guid FeedId { get; set; }
        public Guid FeedFilterId { get; set; }
    }

    /// <summary>
    /// The base class for the activity hierarchy.
    /// </summary>
    public abstract class Activity
    {
        #region Constructors

        /// <summary>
        /// Subclasses fix ActivityType to a constant such as "status" or "share". A VerbActivity
        /// takes it from its verb's code instead.
        /// </summary>
        public Activity(string activityType, Guid id, ActivityDestination to, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId)
        {
            To = to;
            ActivityType = activityType;
            Id = id;
            Text = text;
            PostedUtc = postedUtc;
            Sequence = sequence;
            PostedBy = postedBy;
            SourceId = sourceId;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the unique id of the activity.
        /// </summary>
        public Guid Id { get; private set; }
        public string ActivityType { get; private set; }

        /// <summary>
        /// Gets the text of the activity.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets the posted date and time of the activity.
        /// </summary>
        public DateTime PostedUtc { get; private set; }

        /// <summary>
        /// Sequence orders activities, and TopLevelActivity sorts comments by it.
        /// </summary>
        public long Sequence { get; private set; }

        /// <summary>
        /// Gets the source id of the account.
        /// </summary>
        public string SourceId { get; private set; }

        /// <summary>
        /// Gets the account which created the activity.
        /// </summary>
        public Account PostedBy { get; private set; }

        /// <summary>
        /// Notification CreateFrom methods build this from the row's destination columns.
        /// </summary>
        public ActivityDestination To { get; set; }

        /// <summary>
        /// Gets the activity which is the parent of this one.  May be null.
        /// </summary>
        public Activity Parent { get; internal set; }

        #endregion
    }
}
