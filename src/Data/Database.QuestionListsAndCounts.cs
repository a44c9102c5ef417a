/*
 * Wraps stored procedures for listing, counting, searching, reading and deleting activities, with
 * the account making the request passed as @CurrentAccountId in most calls. The paired
 * Recent/Previous list methods only fill in parameters through a callback and hand the procedure
 * name and page size to getMessageQueryResults, which runs the command and builds the result. The
 * other methods open their own connection through getConnection, run one command, read scalars,
 * single rows or id lists, and dispose both objects through using blocks. In those methods a
 * SqlException is caught and rethrown through wrap, while other exceptions (casts,
 * ItemNotFoundException, DatabaseException) pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Nordetra.Data;

namespace Pulse.Data {
    public partial class Database : IDatabase {
        /// <summary>
        /// Sends only parameter values; the procedure name, the command setup and the use of
        /// pageSize all belong to getMessageQueryResults, which runs this callback against its
        /// command.
        /// </summary>
        public MessageQueryResults ListRecentQuestions(Guid currentAccountId, int pageSize, long? afterSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_After_Questions", command => {
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                // The cast to object lets ?? choose between a boxed long and DBNull.Value, which
                // have no common type otherwise. A parameter whose Value is null is not sent at
                // all in ADO.NET, so DBNull is what makes the procedure get an explicit SQL NULL.
                // Example: afterSequence 500 sends 500; null sends NULL.
                command.Parameters.AddWithValue("@AfterSequence", (object)afterSequence ?? DBNull.Value);
            }, pageSize);
        }

        public MessageQueryResults ListPreviousQuestions(Guid currentAccountId, int pageSize, long? beforeSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_Before_Questions", command => {
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@BeforeSequence", (object)beforeSequence ?? DBNull.Value);
            }, pageSize);
        }

        public MessageQueryResults ListRecentQuestionsByAccount(Guid accountId, Guid currentAccountId, int pageSize, long? afterSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_After_Questions_ByAccount", command => {
                command.Parameters.AddWithValue("@AccountId", accountId);
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@AfterSequence", (object)afterSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Backward-paging counterpart of ListRecentQuestionsByAccount, with the same two-id order
        /// and a nullable cursor sent as NULL when absent.
        /// </summary>
        public MessageQueryResults ListPreviousQuestionsByAccount(Guid accountId, Guid currentAccountId, int pageSize, long? beforeSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_Before_Questions_ByAccount", command => {
                command.Parameters.AddWithValue("@AccountId", accountId);
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@BeforeSequence", (object)beforeSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Same parameters as ListRecentQuestions; only the procedure differs, so any filtering on
        /// unanswered questions happens in the database.
        /// </summary>
        public MessageQueryResults ListRecentUnansweredQuestions(Guid currentAccountId, int pageSize, long? afterSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_After_UnansweredQuestions", command => {
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@AfterSequence", (object)afterSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Before-cursor counterpart of ListRecentUnansweredQuestions; null beforeSequence becomes
        /// SQL NULL.
        /// </summary>
        public MessageQueryResults ListPreviousUnansweredQuestions(Guid currentAccountId, int pageSize, long? beforeSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_Before_UnansweredQuestions", command => {
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@BeforeSequence", (object)beforeSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Same parameter set as the other current-account list calls, aimed at the
        /// uncategorized-questions After procedure.
        /// </summary>
        public MessageQueryResults ListRecentUncategorizedQuestions(Guid currentAccountId, int pageSize, long? afterSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_After_UncategorizedQuestions", command => {
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@AfterSequence", (object)afterSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Before-cursor counterpart of ListRecentUncategorizedQuestions.
        /// </summary>
        public MessageQueryResults ListPreviousUncategorizedQuestions(Guid currentAccountId, int pageSize, long? beforeSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_Before_UncategorizedQuestions", command => {
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@BeforeSequence", (object)beforeSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Same two-id, After-cursor shape as ListRecentQuestionsByAccount, using the
        /// followed-questions procedure.
        /// </summary>
        public MessageQueryResults ListRecentFollowedQuestionsByAccount(Guid accountId, Guid currentAccountId, int pageSize, long? afterSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_After_FollowedQuestions_ByAccount", command => {
                command.Parameters.AddWithValue("@AccountId", accountId);
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@AfterSequence", (object)afterSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Before-cursor counterpart of ListRecentFollowedQuestionsByAccount.
        /// </summary>
        public MessageQueryResults ListPreviousFollowedQuestionsByAccount(Guid accountId, Guid currentAccountId, int pageSize, long? beforeSequence = null) {
            return getMessageQueryResults("Activity_List_Deliveries_Before_FollowedQuestions_ByAccount", command => {
                command.Parameters.AddWithValue("@AccountId", accountId);
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                command.Parameters.AddWithValue("@BeforeSequence", (object)beforeSequence ?? DBNull.Value);
            }, pageSize);
        }

        /// <summary>
        /// Unlike the ByAccount list methods, this signature puts currentAccountId before
        /// accountId. The result is the first column of the first row, unboxed straight to long:
        /// the procedure must return a bigint there, since an int would throw InvalidCastException
        /// and no row (null) would throw NullReferenceException.
        /// </summary>
        public long CountNewMessagesForSubscriptions(Guid currentAccountId, Guid accountId, long lastSequence, ActivityFilter filter = ActivityFilter.All) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Count_New_Deliveries_BySubscriptions", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@AccountId", accountId);
                        command.Parameters.AddWithValue("@LastSequence", lastSequence);
                        // With ActivityFilter.All, @ActivityType is left out so the procedure uses
                        // its own default. Any other member is sent as its enum name string from
                        // ToString.
                        if (!filter.Equals(ActivityFilter.All)) {
                            command.Parameters.AddWithValue("@ActivityType", filter.ToString());
                        }

                        // Only SqlException is caught below, so a failed unboxing here reaches the
                        // caller unwrapped.
                        return (long)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e) {
                // wrap turns the SqlException into whatever the caller should see; throwing its
                // result is what ends the method on a database error.
                throw wrap(e);
            }
        }

        public long CountNewMessagesForFeedView(Guid currentAccountId, Guid feedViewId, long lastSequence, ActivityFilter filter = ActivityFilter.All) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Count_New_Deliveries_ByFeedView", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@FeedViewId", feedViewId);
                        command.Parameters.AddWithValue("@LastSequence", lastSequence);
                        if (!filter.Equals(ActivityFilter.All)) {
                            command.Parameters.AddWithValue("@ActivityType", filter.ToString());
                        }

                        return (long)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        public long CountNewMessagesForList(Guid currentAccountId, Guid listId, long lastSequence, ActivityFilter filter = ActivityFilter.All) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Count_New_Deliveries_ByList", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@ListId", listId);
                        command.Parameters.AddWithValue("@LastSequence", lastSequence);
                        if (!filter.Equals(ActivityFilter.All)) {
                            command.Parameters.AddWithValue("@ActivityType", filter.ToString());
                        }

                        return (long)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        public long CountNewMessagesForFeed(Guid currentAccountId, Guid feedId, long lastSequence, ActivityFilter filter = ActivityFilter.All) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Count_New_Deliveries_ByFeed", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@FeedId", feedId);
                        command.Parameters.AddWithValue("@LastSequence", lastSequence);
                        if (!filter.Equals(ActivityFilter.All)) {
                            command.Parameters.AddWithValue("@ActivityType", filter.ToString());
                        }

                        return (long)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        public long CountNewMessagesForFeedFilter(Guid currentAccountId, Guid feedFilterId, long lastSequence, ActivityFilter filter = ActivityFilter.All) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Count_New_Deliveries_ByFeedFilter", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                        command.Parameters.AddWithValue("@LastSequence", lastSequence);
                        if (!filter.Equals(ActivityFilter.All)) {
                            command.Parameters.AddWithValue("@ActivityType", filter.ToString());
                        }

                        return (long)command.ExecuteScalar();
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Passes null as the page size to getMessageQueryResults, whose handling of null decides
        /// what limit applies.
        /// </summary>
        public MessageQueryResults ListSingleMessageActivities(Guid activityId, Guid currentAccountId, bool? ignoreDeleted = null) {
            return getMessageQueryResults("Activity_List_Single", command => {
                command.Parameters.AddWithValue("@ActivityId", activityId);
                command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                // @IgnoreDeleted is sent only when the caller chose true or false; leaving it null
                // lets the procedure default apply.
                if (ignoreDeleted.HasValue) {
                    command.Parameters.AddWithValue("@IgnoreDeleted", ignoreDeleted.Value);
                }
            }, null);
        }

        /// <summary>
        /// Reads just the first row. No row gives null; a row gives its ActivityId.
        /// </summary>
        public Guid? GetActivityIdBySourceId(string sourceId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Get_ActivityId_BySourceId", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@SourceId", sourceId);
                        using (var reader = command.ExecuteReader()) {
                            if (reader.Read()) {
                                // The cast needs a non-null uniqueidentifier in ActivityId; a
                                // DBNull value would throw InvalidCastException, which is not
                                // wrapped.
                                return ((Guid)reader["ActivityId"]);
                            }
                            else {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        public List<Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, Guid? accountId, int pageSize, string[] words, Guid? feedFilterId = null) {
            var result = new List<Guid>();
            // The length check runs before any connection is opened, so an over-long search costs
            // no database round trip. A null words array fails here with NullReferenceException.
            if (words.Length <= 10) {
                try {
                    using (var connection = getConnection()) {
                        using (var command = new SqlCommand("Activity_List_Subscribed_ByWords", connection)) {
                            command.CommandType = System.Data.CommandType.StoredProcedure;
                            // Slots beyond the array are sent as NULL. Example: ["red", "car"]
                            // sends @Word1 = "red", @Word2 = "car" and @Word3–@Word10 = NULL; an
                            // empty array sends all ten as NULL.
                            command.Parameters.AddWithValue("@Word1",  words.Length > 0 ? (object)words[0] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word2",  words.Length > 1 ? (object)words[1] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word3",  words.Length > 2 ? (object)words[2] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word4",  words.Length > 3 ? (object)words[3] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word5",  words.Length > 4 ? (object)words[4] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word6",  words.Length > 5 ? (object)words[5] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word7",  words.Length > 6 ? (object)words[6] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word8",  words.Length > 7 ? (object)words[7] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word9",  words.Length > 8 ? (object)words[8] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word10", words.Length > 9 ? (object)words[9] : DBNull.Value);
                            command.Parameters.AddWithValue("@currentAccountId", currentAccountId);
                            // Optional filters are omitted rather than sent as NULL, so the
                            // procedure defaults apply when they are absent.
                            if (feedFilterId.HasValue) {
                                command.Parameters.AddWithValue("@FeedFilterId", feedFilterId.Value);
                            }
                            if (accountId.HasValue) {
                                command.Parameters.AddWithValue("@AccountId", accountId.Value);
                            }
                            // pageSize goes to the procedure unchanged; no trimming of the
                            // returned ids happens here.
                            command.Parameters.AddWithValue("@PageSize", pageSize);
                            using (var reader = command.ExecuteReader()) {
                                while (reader.Read()) {
                                    result.Add((Guid)reader["Id"]);
                                }
                            }
                        }
                    }
                }
                catch (SqlException e) {
                    throw wrap(e);
                }
            }
            else {
                // This is outside the try block, so the caller gets this DatabaseException
                // directly, not the output of wrap.
                throw new DatabaseException("Your search is too long");
            }
            return result;
        }

        public List<Guid> GetActivityIdsByWords(Guid? accountId, int pageSize, string[] words, Guid? feedFilterId = null) {
            var result = new List<Guid>();
            if (words.Length <= 10) {
                try {
                    using (var connection = getConnection()) {
                        using (var command = new SqlCommand(feedFilterId.HasValue ? "Activity_List_ByWordsAndFeedFilter" : "Activity_List_ByWords", connection)) {
                            command.CommandType = System.Data.CommandType.StoredProcedure;
                            if (feedFilterId.HasValue) {
                                // The nullable is passed as is; it has a value here, so it boxes
                                // to a plain Guid.
                                command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                            }
                            // Same ten-slot word mapping as in GetSubscribedActivityIdsByWords:
                            // unused slots become NULL.
                            command.Parameters.AddWithValue("@Word1",  words.Length > 0 ? (object)words[0] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word2",  words.Length > 1 ? (object)words[1] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word3",  words.Length > 2 ? (object)words[2] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word4",  words.Length > 3 ? (object)words[3] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word5",  words.Length > 4 ? (object)words[4] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word6",  words.Length > 5 ? (object)words[5] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word7",  words.Length > 6 ? (object)words[6] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word8",  words.Length > 7 ? (object)words[7] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word9",  words.Length > 8 ? (object)words[8] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word10", words.Length > 9 ? (object)words[9] : DBNull.Value);
                            // The cast to object lets ?? pick between the boxed Guid and
                            // DBNull.Value.
                            command.Parameters.AddWithValue("@CurrentAccountId", (object)accountId ?? DBNull.Value);
                            command.Parameters.AddWithValue("@PageSize", pageSize);
                            using (var reader = command.ExecuteReader()) {
                                while (reader.Read()) {
                                    // Ids are appended in the order the procedure returns them.
                                    result.Add((Guid)reader["Id"]);
                                }
                            }
                        }
                    }
                }
                catch (SqlException e) {
                    throw wrap(e);
                }
            }
            else {
                // Thrown outside the try, so it is not passed through wrap.
                throw new DatabaseException("Your search is too long");
            }
            return result;
        }

        public TimelineQueryResults ListTimeline(DateTime startDate, DateTime endDate, Guid currentAccountId) {
            try {
                var activity = new List<Guid>();
                var timeline = new List<TimelineDayRow>();
                // One offset in minutes for the whole range, taken from the server's local zone at
                // the present moment. Example: a zone at UTC−5 gives −300 and UTC+5:30 gives 330,
                // even if the range crosses a daylight-saving change.
                var localTzOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Timeline", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@StartUtc", startDate);
                        command.Parameters.AddWithValue("@EndUtc", endDate);
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@TimeZoneOffset", localTzOffset);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                timeline.Add(getTimelineDayRow(reader));
                            }
                            // If the procedure returns no second result set, the activity list
                            // stays empty instead of throwing.
                            if (reader.NextResult()) {
                                while (reader.Read()) {
                                    activity.Add((Guid)reader["ActivityId"]);
                                }
                            }
                        }
                    }
                }
                // Both lists are built before the connection is disposed, so the result does not
                // depend on an open reader.
                return new TimelineQueryResults(timeline, activity);
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Returns the Id column of each matching row in reader order; no match gives an empty
        /// list.
        /// </summary>
        public List<Guid> FindFilesByPhrase(Guid currentAccountId, string phrase) {
            try {
                List<Guid> result = new List<Guid>();
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("File_Find_ByPhrase", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@Phrase", phrase);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                result.Add((Guid)reader["Id"]);
                            }
                        }
                    }
                }
                return result;
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Keeps the first row seen for each activity and skips later rows with the same
        /// ActivityId. Example: rows for A, B, A give [A, B].
        /// </summary>
        public List<QuestionActivitySummaryRow> FindQuestionsByPhrase(Guid currentAccountId, string phrase) {
            try {
                List<QuestionActivitySummaryRow> result = new List<QuestionActivitySummaryRow>();
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_List_Deliveries_Questions_ByPhrase", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        command.Parameters.AddWithValue("@Phrase", phrase);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                // The check compares Id on rows already built with the ActivityId
                                // column of the current row, so it only removes duplicates if
                                // getQuestionActivitySummaryRow fills Id from that column. Any is
                                // a linear scan, so n rows cost about n²/2 comparisons.
                                if (!result.Any(x => x.Id == (Guid)reader["ActivityId"])) {
                                    result.Add(getQuestionActivitySummaryRow(reader));
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Only the first row is read. No row gives null; extra rows are ignored, so which id comes
        /// back depends on the procedure's ordering.
        /// </summary>
        public Guid? GetTopActivityIdForAccount(Guid accountId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Get_Top_Delivery_ActivityId_ByAccount", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@AccountId", accountId);
                        using (var reader = command.ExecuteReader()) {
                            if (reader.Read()) {
                                return ((Guid)reader["ActivityId"]);
                            }
                            else {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        public Guid? GetTopActivityIdForFeedFilter(Guid feedFilterId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Get_Top_Delivery_ActivityId_ByFeedFilterId", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                        using (var reader = command.ExecuteReader()) {
                            if (reader.Read()) {
                                return ((Guid)reader["ActivityId"]);
                            }
                            else {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        public TaskRow GetTask(Guid activityId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Task_Get", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@Id", activityId);
                        using (var reader = command.ExecuteReader()) {
                            if (reader.Read()) {
                                return getTaskRow(reader);
                            }
                            else {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Same lookup pattern as GetTask against the message procedure, with getMessageRow mapping
        /// the first row.
        /// </summary>
        public MessageRow GetMessage(Guid activityId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Message_Get", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@Id", activityId);
                        using (var reader = command.ExecuteReader()) {
                            if (reader.Read()) {
                                return getMessageRow(reader);
                            }
                            else {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Zero affected rows is reported as ItemNotFoundException, which is not a SqlException and
        /// so is not wrapped. If the procedure runs with SET NOCOUNT ON, ExecuteNonQuery returns −1
        /// rather than 0, and a missing like would go unreported.
        /// </summary>
        public void DeleteLike(Guid activityId, Guid accountId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Delete_Like", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@ActivityId", activityId);
                        command.Parameters.AddWithValue("@AccountId", accountId);
                        if (command.ExecuteNonQuery() == 0) {
                            throw new ItemNotFoundException();
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Same affected-rows rule as DeleteLike: 0 throws ItemNotFoundException, while a count of
        /// −1 under SET NOCOUNT ON does not.
        /// </summary>
        public void DeleteActivity(Guid activityId) {
            try {
                using (var connection = getConnection()) {
                    using (var command = new SqlCommand("Activity_Delete", connection)) {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@Id", activityId);
                        if (command.ExecuteNonQuery() == 0) {
                            throw new ItemNotFoundException();
                        }
                    }
                }
            }
            catch (SqlException e) {
                throw wrap(e);
            }
        }
    }
}
