/*
 * Reads one owner's notifications in three ways: within a creation-time window, backward from a
 * sequence cursor, or forward from a cursor with an optional type filter. Each query starts with
 * an owner clause and adds optional read-state and sequence clauses. Every method passes the
 * resulting cursor to one shared converter. That converter maps each document to a row and derives
 * an extra flag from the first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        public NotificationQueryResults ListNotificationsByOwnerIdInTimeRange(Guid ownerAccountId, DateTime beforeDate, DateTime afterDate)
        {
            // Both bounds are inclusive, with afterDate as the lower bound and beforeDate as the
            // upper; no sort or limit is applied, so every match in the window is returned.
            var docs = Notifications.Find((IMongoQuery)Query.And(Query.EQ("ownerAccountId", ownerAccountId),
                                                                                            Query.LTE("createdUtc", beforeDate),
                                                                                            Query.GTE("createdUtc", afterDate)));

            return getNotificationQueryResults(docs);
        }

        public NotificationQueryResults ListPreviousNotificationsByOwnerId(Guid ownerAccountId, NotificationFilter filter, Int32 pageSize, Boolean? isRead, Int64? beforeSequence = null)
        {
            var queries = new List<QueryComplete>();

            queries.Add(Query.EQ("ownerAccountId", ownerAccountId));

            // A null isRead adds no clause, so read and unread notifications are both returned.
            if (isRead != null) queries.Add(Query.EQ("isRead", isRead.Value));

            if (beforeSequence != null)
            {
                // Strictly less than, so the notification at beforeSequence itself is left out of
                // the backward page.
                queries.Add((QueryComplete)Query.LT("sequence", beforeSequence.Value));
            }

            var docs = Notifications.Find(Query.And(queries.ToArray()));

            return getNotificationQueryResults(docs);
        }

        /// <summary>
        /// The notification types each filter shows; All shows every type.
        /// </summary>
        private static readonly Dictionary<NotificationFilter, NotificationType[]> filterTypes = new Dictionary<NotificationFilter, NotificationType[]>
        {
            { NotificationFilter.Mentions, new[] { NotificationType.MentionNotification, NotificationType.CommentMentionNotification, NotificationType.AnswerMentionNotification } },
            { NotificationFilter.Tasks, new[] { NotificationType.TaskAssignedNotification, NotificationType.TaskAcceptedNotification, NotificationType.TaskDeclinedNotification, NotificationType.TaskCompletedNotification,
                NotificationType.TaskFieldChangedNotification, NotificationType.TaskCreatedNotification, NotificationType.TaskUnassignedNotification, NotificationType.TaskReopenedNotification,
                NotificationType.TaskReminderNotification, NotificationType.TaskPostNotification } },
            { NotificationFilter.Answers, new[] { NotificationType.AnswerNotification, NotificationType.AskToAnswerNotification } },
            { NotificationFilter.Comments, new[] { NotificationType.CommentNotification } },
            { NotificationFilter.Invites, new[] { NotificationType.PageInviteNotification, NotificationType.AccountInviteNotification, NotificationType.ListInviteNotification } },
            { NotificationFilter.Follows, new[] { NotificationType.GainedFollower, NotificationType.SubscribeNotification, NotificationType.FeedSubscriptionNotification } },
        };

        public NotificationQueryResults ListRecentNotificationsByOwnerId(Guid ownerAccountId, NotificationFilter filter, Int32 pageSize, Boolean? isRead, Int64? afterSequence = null)
        {
            var queries = new List<QueryComplete>();

            queries.Add(Query.EQ("ownerAccountId", ownerAccountId));

            if (isRead != null) queries.Add(Query.EQ("isRead", isRead.Value));

            if (afterSequence != null)
            {
                // Strictly greater than, so the notification at afterSequence is not returned a
                // second time.
                queries.Add((QueryComplete)Query.GT("sequence", afterSequence.Value));
            }

            // Types are matched as integers, so each enum value is cast first; a filter other than
            // All that has no entry in filterTypes makes the dictionary indexer throw
            // KeyNotFoundException.
            if (filter != NotificationFilter.All)
                queries.Add(Query.In("notificationType", BsonArray.Create(filterTypes[filter].Select(x => (int)x).ToArray())));

            // The newest pageSize notifications.
            var docs = Notifications.Find(Query.And(queries.ToArray())).SetSortOrder(SortBy.Descending("sequence")).SetLimit(pageSize);

            return getNotificationQueryResults(docs);
        }

        private NotificationQueryResults getNotificationQueryResults(MongoCursor<BsonDocument> documents, Int32 fullPageCount = 10)
        {
            // ToList runs the query once here, so the cursor is not enumerated again by the lines
            // below.
            var results = documents.Select(x => getNotificationRow(x)).ToList();
            var regularCount = 0;
            // Only the first row's TotalUnreaderCount is read; an empty result leaves the count at
            // 0.
            if (results.Count > 0) regularCount = results[0].TotalUnreaderCount;
            // The second argument is true only when that count exceeds fullPageCount: with the
            // default of 10, a count of 11 gives true and a count of exactly 10 gives false.
            return new NotificationQueryResults(results, (regularCount > fullPageCount));
        }
    }
}
