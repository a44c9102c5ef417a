using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse {
    /// <summary>
    /// Provides information about a task activity.
    /// </summary>
    public class TaskActivity : TopLevelActivity {
        #region Constructors

        /// <summary>
        /// Passes "task" as the activity type to the base. Title, completion, importance, due date,
        /// assignments and history are kept here.
        /// </summary>
        public TaskActivity(
                Guid id,
                ActivityDestination to,
                string title,
                string text,
                Account completedBy,
                DateTime? completedUtc,
                Importance importance,
                DateTime? dueDate,
                DateTime postedUtc,
                long sequence,
                Account postedBy,
                string sourceId,
                IEnumerable<HistoryActivity> histories,
                IEnumerable<CommentActivity> comments,
                IEnumerable<LikeActivity> likes,
                IEnumerable<ListSummary> lists,
                IEnumerable<ActivityAssignmentSummary> activityAssignments,
                IEnumerable<Account> followers,
                IEnumerable<Account> readLaterAccounts,
                IEnumerable<ShareActivity> shares )
            : base( to, "task", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares ) {
            this.Title = title;
            this.CompletedBy = completedBy;
            this.CompletedUtc = completedUtc;
            this.Importance = importance;
            this.DueUtc = dueDate;
            this.ActivityAssignments = activityAssignments;
            this.History = histories;
        }

        #endregion //Constructors


        #region Properties

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the completed by.
        /// </summary>
        /// <value>The completed by.</value>
        public Account CompletedBy {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the completed UTC.
        /// </summary>
        /// <value>The completed UTC.</value>
        public DateTime? CompletedUtc {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the importance.
        /// </summary>
        /// <value>The importance.</value>
        public Importance Importance {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the due UTC.
        /// </summary>
        /// <value>The due UTC.</value>
        public DateTime? DueUtc {
            get;
            set;
        }

        /// <summary>
        /// True only once the due time has already passed; a task with no due date is never due.
        /// </summary>
        public Boolean IsDue {
            get {
                if (this.DueUtc == null) {
                    return false;
                }
                TimeSpan timeUntilDue = this.DueUtc.Value - DateTime.UtcNow;
                return (timeUntilDue.TotalDays < 0);
            }
        }

        /// <summary>
        /// Gets or sets history.
        /// </summary>
        /// <value>History.</value>
        public IEnumerable<HistoryActivity> History { get; private set; }

        /// <summary>
        /// Gets the activity assignments.
        /// </summary>
        /// <value>The activity assignments.</value>
        public IEnumerable<ActivityAssignmentSummary> ActivityAssignments { get; private set; }

        #endregion //Properties

        /// <summary>
        /// Examples: 1.5 days late gives "1 Day Past Due", 3.2 days late gives "3 Days Past Due",
        /// 0.4 days late gives "0 Days Past Due", 0.5 days ahead gives "Today", and 4.9 days ahead
        /// gives "4 days".
        /// </summary>
        public string GetDueText() {
            if (this.DueUtc == null) {
                return ("");
            }

            TimeSpan timeUntilDue = this.DueUtc.Value - DateTime.UtcNow;

            if (timeUntilDue.TotalDays < 0) {
                string dueString = "s";
                // The singular form is used only for a whole day count of exactly one.
                if ((-timeUntilDue.TotalDays >= 1) && (-timeUntilDue.TotalDays < 2)) {
                    dueString = "";
                }
                return String.Format("{0} Day" + dueString + " Past Due", (int)-timeUntilDue.TotalDays);
            } else if (timeUntilDue.TotalDays < 1) {
                return ("Today");
            } else {
                return (((int)timeUntilDue.TotalDays).ToString() + " days");
            }
        }

        #region Utilities

        /// <summary>
        /// Creates the specified row.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="histories">The histories.</param>
        /// <param name="comments">The comments.</param>
        /// <param name="likes">The likes.</param>
        /// <param name="lists">The lists.</param>
        /// <param name="activityAssignments">The activity assignments.</param>
        /// <param name="followers">The followers.</param>
        /// <param name="readLaterAccounts">The read later accounts.</param>
        /// <param name="shares">The shares.</param>
        /// <returns>TaskActivity.</returns>
        public static TaskActivity CreateFrom(
            MessageQueryTaskActivityRow row,
            IEnumerable<HistoryActivity> histories,
            IEnumerable<CommentActivity> comments,
            IEnumerable<LikeActivity> likes,
            IEnumerable<ListSummary> lists,
            IEnumerable<ActivityAssignmentSummary> activityAssignments,
            IEnumerable<Account> followers,
            IEnumerable<Account> readLaterAccounts,
            IEnumerable<ShareActivity> shares ) {
            var to = new ActivityDestination( row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName );
            // CompletedBy is always null when built from a row. The row's description becomes the
            // activity text.
            return new TaskActivity( row.Id, to, row.Title, row.Description, null, row.CompletedUtc, row.Importance, row.DueDateUtc, row.PostedUtc, row.Sequence, Account.CreateFrom( row.CreatedByAccount ), row.SourceId, histories, comments, likes, lists, activityAssignments, followers, readLaterAccounts, shares );
        }

        #endregion //Utilities
    }
}
