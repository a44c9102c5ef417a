/*
 * Bundles one page of a message query result: the message rows, a separate row list for each
 * activity kind that goes with them, an index map, and paging state. The constructor only stores
 * what it is given, so every list and the dictionary are the caller's own references, and later
 * changes to them show through these properties. Nothing is validated, so a null argument stays
 * null in its property.
 */
using System.Collections.Generic;

namespace Pulse.Data {
    public class MessageQueryResults {

        /// <summary>
        /// Keys are typed as object and map to int positions; the key type is not fixed here, so
        /// whoever fills the map and whoever reads it must agree on it.
        /// </summary>
        public IDictionary<object, int> ActivityIndexes { get; private set; }
        public List<MessageQueryRow> Messages { get; private set; }
        public List<MessageQueryActivityCommentRow> Comments { get; private set; }
        public List<MessageQueryActivityHistoryRow> Histories { get; private set; }
        public List<MessageQueryTaskActivityRow> TaskActivities { get; private set; }
        public List<MessageQueryActivityLikeRow> Likes { get; private set; }
        public List<MessageQueryActivityQuestionRow> Questions { get; private set; }
        public List<MessageQueryActivityAnswerRow> Answers { get; private set; }
        public List<MessageQueryBadgeRelatedActivityRow> BadgeActivities { get; private set; }
        public List<MessageQueryAccountRelatedActivityRow> AccountActivities { get; private set; }
        public List<MessageQueryPageRelatedActivityRow> PageActivities { get; private set; }
        public List<MessageQueryListRelatedActivityRow> ListActivities { get; private set; }
        public List<MessageQueryCustomActivityRow> CustomActivities { get; private set; }
        /// <summary>
        /// Private setters fix each property after construction, but the lists themselves stay
        /// mutable.
        /// </summary>
        public bool IsFullPage { get; private set; }
        public long LastRowIndex { get; private set; }

        /// <summary>
        /// Parameter order differs from property order, with tasks and histories near the end; each
        /// list has its own element type, so swapping two list arguments does not compile.
        /// </summary>
        public MessageQueryResults(long lastRowIndex, IDictionary<object, int> activityIndexes, List<MessageQueryRow> messages, List<MessageQueryActivityCommentRow> comments, List<MessageQueryActivityLikeRow> likes,
            List<MessageQueryActivityQuestionRow> questions, List<MessageQueryActivityAnswerRow> answers, List<MessageQueryBadgeRelatedActivityRow> badgeActivities, List<MessageQueryAccountRelatedActivityRow> accountActivities,
            List<MessageQueryPageRelatedActivityRow> pageActivities, List<MessageQueryListRelatedActivityRow> listActivities, List<MessageQueryCustomActivityRow> customActivities, List<MessageQueryTaskActivityRow> tasks, List<MessageQueryActivityHistoryRow> histories, bool isFullPage) {
            LastRowIndex = lastRowIndex;
            Histories = histories;
            Messages = messages;
            Comments = comments;
            Likes = likes;
            Questions = questions;
            Answers = answers;
            BadgeActivities = badgeActivities;
            AccountActivities = accountActivities;
            PageActivities = pageActivities;
            ListActivities = listActivities;
            CustomActivities = customActivities;
            IsFullPage = isFullPage;
            ActivityIndexes = activityIndexes;
            TaskActivities = tasks;
        }
    }
}
