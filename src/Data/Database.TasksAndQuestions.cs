/*
 * Database methods that write tasks, questions, answers, messages, custom activities, votes and
 * assignments, and read activity feeds, each through stored procedures on a connection from
 * getConnection. Writes that index words or deliver activity open one SqlTransaction, run the
 * create or update procedure, and pass the same connection and transaction to indexActivityWords
 * and deliverActivity. They commit only at the end, so a failure at any step undoes the whole
 * write. Feed reads let a caller add parameters to a stored-procedure command, then flatten the
 * joined result records into typed lists plus a map of each row's first-seen position. Methods
 * that open a connection catch SqlException and throw what wrap returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Nordetra.Data;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        /// <summary>
        /// Rewrites a task and replaces its word-index entries in one transaction. words goes to
        /// indexActivityWords unchanged, and the word ids it returns are not used here because no
        /// delivery step follows.
        /// </summary>
        public void UpdateTask(TaskRow task, string[] words)
        {
            try
            {
                // BeginTransaction is called straight after getConnection, so the connection must
                // already be open; SqlConnection.BeginTransaction throws on a closed one.
                // Disposing the transaction without Commit rolls the work back, which is how an
                // exception anywhere in the block undoes the update.
                using (SqlConnection connection = getConnection())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand("Task_Update", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Input parameters
                        command.Parameters.AddWithValue("@Id", task.Id);
                        // A null Title is sent as DBNull because AddWithValue with a plain null
                        // leaves the parameter unsent rather than passing SQL NULL. Text and
                        // Importance are passed as they are, with no such conversion.
                        command.Parameters.AddWithValue("@Title", task.Title ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@Text", task.Text);
                        command.Parameters.AddWithValue("@Importance", task.Importance);
                        // DueUtc is nullable, so a task with no due date reaches the procedure as
                        // SQL NULL by the same conversion.
                        command.Parameters.AddWithValue("@DueUtc", task.DueUtc ?? (object)DBNull.Value);

                        // SqlClient rejects a command on a connection with a pending local
                        // transaction unless the command is enlisted in it, so every command
                        // inside a transaction block sets Transaction before executing.
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }

                    // The index delete and word indexing run on the same connection and
                    // transaction as the update. A failure in either one rolls back the task
                    // change as well. The old entries go first, so the fresh ones stay.
                    DeleteActivityWordIndex(task.Id, connection, transaction);

                    indexActivityWords(task.Id, words, connection, transaction);

                    // Commit is the last step, so reaching it means the update, the index delete
                    // and the reindex all succeeded.
                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is translated; other exceptions, such as the
                // NullReferenceException from a null task, propagate unchanged.
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Returns one row per record the procedure yields for the activity, in reader order. An
        /// activity with no records gives an empty list, not null.
        /// </summary>
        public List<ActivityAssignmentRow> ListActivityAssignments(Guid activityId)
        {
            List<ActivityAssignmentRow> assignments = new List<ActivityAssignmentRow>();

            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivityAssignment_List_ByActivityId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Input parameters
                    command.Parameters.AddWithValue("@ActivityId", activityId);

                    // The reader is drained inside the using blocks, so the connection stays open
                    // while getActivityAssignmentRow maps each record.
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            assignments.Add(getActivityAssignmentRow(reader));
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return assignments;
        }

        public void CreateActivityAssignment(Guid id, Guid activityId, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivityAssignment_Create", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Input parameters
                    command.Parameters.AddWithValue("@Id", id);
                    command.Parameters.AddWithValue("@ActivityId", activityId);
                    command.Parameters.AddWithValue("@AssignedBy", assignedByAccountId);
                    command.Parameters.AddWithValue("@AssignedUtc", assignedUtc);
                    command.Parameters.AddWithValue("@AccountId", assignedToAccountId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Looks the assignment up by its own id and sends who assigned it, when, and to whom; the
        /// activity id is not sent.
        /// </summary>
        public void UpdateActivityAssignment(Guid id, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivityAssignment_Update", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Input parameters
                    command.Parameters.AddWithValue("@Id", id);
                    command.Parameters.AddWithValue("@AssignedBy", assignedByAccountId);
                    command.Parameters.AddWithValue("@AssignedUtc", assignedUtc);
                    command.Parameters.AddWithValue("@AccountId", assignedToAccountId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Overload keyed by the activity and account pair rather than by assignment id, and it
        /// sends only the accepted flag.
        /// </summary>
        public void UpdateActivityAssignment(Guid activityId, Guid accountId, bool accepted)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivityAssignment_Update_Accepted", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Input parameters
                    command.Parameters.AddWithValue("@ActivityId", activityId);
                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@Accepted", accepted);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletes by assignment id. Unlike DeleteActivityVote, it does not inspect the affected
        /// row count.
        /// </summary>
        public void DeleteActivityAssignment(Guid id)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivityAssignment_Delete", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Input parameters
                    command.Parameters.AddWithValue("@Id", id);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Creates a message, indexes its words and delivers it, all in one transaction. When
        /// deliverToSearchSubscriptions is false, deliverActivity gets an empty word-id array
        /// instead of the ids from indexing; the indexing itself runs either way.
        /// </summary>
        public void CreateMessage(MessageRow message, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand("Message_Create", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Input parameters
                        command.Parameters.AddWithValue("@Id", message.Id);
                        command.Parameters.AddWithValue("@Title", message.Title ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@Html", message.Html ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@Text", message.Text);
                        // The five attachment and link ids use the same null-to-DBNull conversion,
                        // so a plain text message sends SQL NULL for each of them.
                        command.Parameters.AddWithValue("@HyperlinkThumbnailId", message.HyperlinkThumbnailId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@HyperlinkId", message.HyperlinkId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@FileId", message.FileId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@ImageId", message.ImageId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@VideoId", message.VideoId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@CreatedBy", message.CreatedBy);
                        command.Parameters.AddWithValue("@SourceId", message.SourceId ?? (object)DBNull.Value);
                        // Only the first feed filter goes to Message_Create as @ToFeedFilterId. An
                        // empty array leaves that parameter out entirely, while the full array,
                        // empty or not, still goes to deliverActivity.
                        if (feedFilters.Length > 0)
                            command.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());

                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }

                    // Indexing must run before delivery because the word ids it returns are the
                    // input to the delivery call.
                    List<Guid> wordIDs = indexActivityWords(message.Id, words, connection, transaction);

                    deliverActivity(
                        message.Id,
                        feedFilters,
                        connection,
                        transaction,
                        deliverToSearchSubscriptions ? wordIDs.ToArray() : new Guid[0]
                    );

                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Follows the same create, index and deliver sequence as CreateMessage. Here
        /// feedFilters.First() is read unconditionally, so the array must hold at least one
        /// element; an empty one throws InvalidOperationException before Execute runs, and the
        /// uncommitted transaction is disposed.
        /// </summary>
        public void CreateCustomActivity(CustomActivityRow customActivity, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand("CustomActivity_Create", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Input parameters
                        command.Parameters.AddWithValue("@Id", customActivity.Id);
                        command.Parameters.AddWithValue("@Text", customActivity.Text);
                        command.Parameters.AddWithValue("@CreatedBy", customActivity.CreatedBy);
                        // A custom activity may reference an account; without one the column
                        // receives SQL NULL.
                        command.Parameters.AddWithValue("@ReferencedAccountId", customActivity.ReferencedAccountId ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                        command.Parameters.AddWithValue("@SourceId", customActivity.SourceId ?? (object)DBNull.Value);

                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }

                    // Words are indexed under the custom activity's own id, on the open
                    // transaction, so a failed index rolls back the insert above.
                    List<Guid> wordIDs = indexActivityWords(customActivity.Id, words, connection, transaction);

                    deliverActivity(
                        customActivity.Id,
                        feedFilters,
                        connection,
                        transaction,
                        deliverToSearchSubscriptions ? wordIDs.ToArray() : new Guid[0]
                    );

                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Creates a question with the same transaction shape as CreateCustomActivity, including
        /// the need for a non-empty feedFilters because of First().
        /// </summary>
        public void CreateQuestion(QuestionRow question, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand("Question_Create", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Input parameters
                        command.Parameters.AddWithValue("@Id", question.Id);
                        command.Parameters.AddWithValue("@Text", question.Text);
                        // Equivalent to the ?? form used elsewhere: a null Html becomes DBNull.
                        command.Parameters.AddWithValue("@Html", question.Html != null ? question.Html : (object)DBNull.Value);
                        command.Parameters.AddWithValue("@CreatedBy", question.CreatedBy);
                        command.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                        command.Parameters.AddWithValue("@SourceId", question.SourceId ?? (object)DBNull.Value);                        

                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }

                    List<Guid> wordIDs = indexActivityWords(question.Id, words, connection, transaction);

                    deliverActivity(
                        question.Id,
                        feedFilters,
                        connection,
                        transaction,
                        deliverToSearchSubscriptions ? wordIDs.ToArray() : new Guid[0]
                    );

                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Sends the new text and html, then indexes words and calls deliverActivity with an empty
        /// feed-filter array. Delivery therefore receives only the word ids, and only when
        /// deliverToSearchSubscriptions is true.
        /// </summary>
        public void UpdateQuestion(QuestionRow question, string[] words, bool deliverToSearchSubscriptions)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand("Question_Update", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Input parameters
                        command.Parameters.AddWithValue("@Id", question.Id);
                        command.Parameters.AddWithValue("@Text", question.Text);
                        command.Parameters.AddWithValue("@Html", question.Html != null ? question.Html : (object)DBNull.Value);

                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }

                    List<Guid> wordIDs = indexActivityWords(question.Id, words, connection, transaction);

                    deliverActivity(
                        question.Id,
                        new Guid[0],
                        connection,
                        transaction,
                        deliverToSearchSubscriptions ? wordIDs.ToArray() : new Guid[0]
                    );

                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Builds an ActivityRow of type Answer that links to its question through
        /// ReferencedActivityId and maps SourceId to Source. It hands the row, the words and the
        /// feed filters to CreateActivity. feedFilters[0] throws IndexOutOfRangeException on an
        /// empty array before CreateActivity runs.
        /// </summary>
        public void CreateAnswer(AnswerRow answer, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            CreateActivity(
                new ActivityRow
                {
                    Id = answer.Id,
                    ReferencedActivityId = answer.QuestionId,
                    CreatedBy = answer.CreatedBy,
                    Source = answer.SourceId,
                    Text = answer.Text,
                    ToFeedFilterId = feedFilters[0],
                    Type = ActivityType.Answer
                },
                words,
                feedFilters
            );
        }

        /// <summary>
        /// Records a vote and delivers it in one transaction, with no word indexing. feedFilters is
        /// passed through as given.
        /// </summary>
        public void CreateActivityVote(ActivityVoteRow vote, Guid[] feedFilters)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand("ActivityVote_Create", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Input parameters
                        command.Parameters.AddWithValue("@Id", vote.Id);
                        command.Parameters.AddWithValue("@ReferencedActivityId", vote.ReferencedActivityId);
                        command.Parameters.AddWithValue("@Vote", vote.Vote);
                        command.Parameters.AddWithValue("@CreatedBy", vote.CreatedBy);
                        command.Parameters.AddWithValue("@SourceId", vote.SourceId ?? (object)DBNull.Value);

                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }

                    // The word-id argument is null here rather than an empty array. Because
                    // delivery shares the transaction, a delivery failure also undoes the vote
                    // insert.
                    deliverActivity(
                        vote.Id,
                        feedFilters,
                        connection,
                        transaction,
                        null
                    );

                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Removes the vote that one account cast on one activity. ExecuteNonQuery returns the
        /// number of affected rows, and zero becomes ItemNotFoundException. That exception is not a
        /// SqlException, so it leaves the catch below unwrapped.
        /// </summary>
        public void DeleteActivityVote(Guid referencedActivityId, Guid createdBy)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivityVote_Delete", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Input parameters
                    command.Parameters.AddWithValue("@ReferencedActivityId", referencedActivityId);
                    command.Parameters.AddWithValue("@CreatedBy", createdBy);

                    if (command.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Reads every notification record from an already executed reader, then reports whether
        /// the unread total exceeds a full page. Only the first row's TotalUnreaderCount is read.
        /// Example: 15 unread with the default fullPageCount of 10 gives true, exactly 10 gives
        /// false, and no rows gives 0 and false.
        /// </summary>
        NotificationQueryResults getNotificationQueryResults(SqlDataReader reader, int fullPageCount = 10)
        {
            List<NotificationRow> notifications = new List<NotificationRow>();

            while (reader.Read())
            {
                notifications.Add(getNotificationRow(reader));
            }

            int clampedUnreadCount = 0;

            if(notifications.Count > 0)
            {
                clampedUnreadCount = notifications[0].TotalUnreaderCount;
            }

            return new NotificationQueryResults(notifications, clampedUnreadCount > fullPageCount);
        }

        /// <summary>
        /// Flattens a joined feed result into one list per activity kind. Each record can describe
        /// up to three activities: a top-level one in unprefixed columns, a child in C_ columns and
        /// a grandchild in C_C_ columns. A parent repeats on the record of each of its children, so
        /// most kinds are deduplicated by Id before adding.
        /// </summary>
        MessageQueryResults getMessageQueryResults(SqlDataReader reader, int? pageSize)
        {
            List<MessageQueryRow> messages = new List<MessageQueryRow>();
            List<MessageQueryActivityQuestionRow> questions = new List<MessageQueryActivityQuestionRow>();
            List<MessageQueryActivityAnswerRow> answers = new List<MessageQueryActivityAnswerRow>();
            List<MessageQueryActivityCommentRow> comments = new List<MessageQueryActivityCommentRow>();
            List<MessageQueryActivityLikeRow> likes = new List<MessageQueryActivityLikeRow>();
            List<MessageQueryAccountRelatedActivityRow> accounts = new List<MessageQueryAccountRelatedActivityRow>();
            List<MessageQueryBadgeRelatedActivityRow> badges = new List<MessageQueryBadgeRelatedActivityRow>();
            List<MessageQueryPageRelatedActivityRow> pages = new List<MessageQueryPageRelatedActivityRow>();
            List<MessageQueryListRelatedActivityRow> lists = new List<MessageQueryListRelatedActivityRow>();
            List<MessageQueryTaskActivityRow> tasks = new List<MessageQueryTaskActivityRow>();
            List<MessageQueryActivityHistoryRow> histories = new List<MessageQueryActivityHistoryRow>();
            List<MessageQueryCustomActivityRow> customActivities = new List<MessageQueryCustomActivityRow>();

            // Keys are the row objects themselves; values count up from 0 in the order rows were
            // first added, across every list, so the interleaved order survives the split into
            // typed lists.
            Dictionary<Object, int> rowIndexes = new Dictionary<Object, int>();
            
            bool hasMore = false;
            int index = 0;
            // Stays -1 if no record is read or the result has no RowIndex column. Reading a
            // missing column by name throws IndexOutOfRangeException, which the empty catch below
            // absorbs. Each record overwrites the value, so the last record's RowIndex is the one
            // returned.
            long totalUnreadCount = -1;

            while (reader.Read())
            {
                try 
                {
                    // The unboxing cast requires a bigint column; any other type throws
                    // InvalidCastException, which this catch does not handle.
                    totalUnreadCount = (long)reader["RowIndex"];
                }
                catch(IndexOutOfRangeException)
                {
                }

                // Example: record 1 carries message M with comment X in its C_ columns, and record
                // 2 carries M again with comment Y. Record 1 adds M at index 0 and X at 1. Record
                // 2 skips M as already present and adds Y at 2.
                if ((int)reader["Type"] == (int)ActivityType.Message)
                {
                    Guid activityId = (Guid)reader["ActivityId"];

                    // Any is a linear scan of the list, so deduplication work grows with the
                    // square of the number of rows of that kind.
                    if (!messages.Any(x => x.Id == activityId))
                    {
                        MessageQueryRow row = getMessageQueryRow(reader);

                        messages.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
                else if ((int)reader["Type"] == (int)ActivityType.Question)
                {
                    Guid activityId = (Guid)reader["ActivityId"];

                    if (!questions.Any(x => x.Id == activityId))
                    {
                        MessageQueryActivityQuestionRow row = getMessageQueryQuestionRow(reader);

                        questions.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
                else if ((int)reader["Type"] == (int)ActivityType.AccountAssigned)
                {
                    // Account, badge, page and list rows are added for every record of their type
                    // with no Id check, so a repeated record yields a second row object and a
                    // second index.
                    MessageQueryAccountRelatedActivityRow row = getMessageQueryAccountRelatedActivityRow(reader);

                    accounts.Add(row);
                    rowIndexes.Add(row, index++);
                }
                else if ((int)reader["Type"] == (int)ActivityType.Badge)
                {
                    MessageQueryBadgeRelatedActivityRow row = getMessageQueryBadgeRelatedActivityRow(reader);

                    badges.Add(row);
                    rowIndexes.Add(row, index++);
                }
                else if ((int)reader["Type"] == (int)ActivityType.Page)
                {
                    MessageQueryPageRelatedActivityRow row = getMessageQueryPageRelatedActivityRow(reader);

                    pages.Add(row);
                    rowIndexes.Add(row, index++);
                }
                else if ((int)reader["Type"] == (int)ActivityType.List)
                {
                    MessageQueryListRelatedActivityRow row = getMessageQueryListRelatedActivityRow(reader);

                    lists.Add(row);
                    rowIndexes.Add(row, index++);
                }
                else if ((int)reader["Type"] == (int)ActivityType.Task)
                {
                    Guid activityId = (Guid)reader["ActivityId"];

                    if (!tasks.Any(x => x.Id == activityId))
                    {
						// Tasks are deduplicated by ActivityId like messages and questions, since
						// a task repeats once per child record.
						MessageQueryTaskActivityRow row = getMessageQueryTaskRelatedActivityRow(reader);

						tasks.Add(row);
						rowIndexes.Add(row, index++);
                    }
                }
                else if ((int)reader["Type"] == (int)ActivityType.CustomActivity)
                {
                    Guid activityId = (Guid)reader["ActivityId"];

                    if (!customActivities.Any(x => x.Id == activityId))
                    {
                        MessageQueryCustomActivityRow row = getMessageQueryCustomActivityRow(reader);

                        customActivities.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }

                // C_ columns are null when the record has no child, so each test checks for DBNull
                // before casting; unboxing DBNull to int would throw InvalidCastException. A child
                // of any type other than Answer, Comment, Historical or Vote is ignored.
                if (reader["C_Type"] != DBNull.Value && (int)reader["C_Type"] == (int)ActivityType.Answer)
                {
                    Guid activityId = (Guid)reader["C_ActivityId"];

                    if (!answers.Any(x => x.Id == activityId))
                    {
                        // The prefix tells the row builder to read the C_ copies of the columns
                        // instead of the top-level ones.
                        MessageQueryActivityAnswerRow row = getMessageQueryAnswerRow(reader, "C_");

                        answers.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
                else if (reader["C_Type"] != DBNull.Value && (int)reader["C_Type"] == (int)ActivityType.Comment)
                {
                    Guid activityId = (Guid)reader["C_ActivityId"];

                    if (!comments.Any(x => x.Id == activityId))
                    {
                        MessageQueryActivityCommentRow row = getMessageQueryActivityCommentRow(reader, "C_");

                        comments.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
                else if (reader["C_Type"] != DBNull.Value && (int)reader["C_Type"] == (int)ActivityType.Historical)
                {
                    Guid activityId = (Guid)reader["C_ActivityId"];

                    if (!histories.Any(x => x.Id == activityId))
                    {
                        MessageQueryActivityHistoryRow row = getMessageQueryActivityHistoryRow(reader, "C_");

                        histories.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
                else if (reader["C_Type"] != DBNull.Value && (int)reader["C_Type"] == (int)ActivityType.Vote)
                {
                    Guid activityId = (Guid)reader["C_ActivityId"];

                    if (!likes.Any(x => x.Id == activityId))
                    {
                        MessageQueryActivityLikeRow row = getMessageQueryActivityLikeRow(reader, "C_");

                        likes.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }

                // Grandchild comments and votes go into the same comments and likes lists as
                // children. An activity seen at both levels is therefore added once, under
                // whichever level reached it first.
                if (reader["C_C_Type"] != DBNull.Value && (int)reader["C_C_Type"] == (int)ActivityType.Comment)
                {
                    Guid activityId = (Guid)reader["C_C_ActivityId"];

                    if (!comments.Any(x => x.Id == activityId))
                    {
                        MessageQueryActivityCommentRow row = getMessageQueryActivityCommentRow(reader, "C_C_");

                        comments.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
                else if (reader["C_C_Type"] != DBNull.Value && (int)reader["C_C_Type"] == (int)ActivityType.Vote)
                {
                    Guid activityId = (Guid)reader["C_C_ActivityId"];

                    if (!likes.Any(x => x.Id == activityId))
                    {
                        MessageQueryActivityLikeRow row = getMessageQueryActivityLikeRow(reader, "C_C_");

                        likes.Add(row);
                        rowIndexes.Add(row, index++);
                    }
                }
            }

            hasMore = false;

            // The last RowIndex value and the position map travel with the typed lists in the
            // result.
            return new MessageQueryResults(totalUnreadCount, rowIndexes, messages, comments, likes, questions, answers, badges, accounts, pages, lists, customActivities, tasks, histories, hasMore);
        }

        Guid[] getActivityIds(string cmdText, Action<SqlCommand> prepareCmd, int? pageSize)
        {
            List<Guid> ids = new List<Guid>();

            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand(cmdText, connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    prepareCmd(command);

                    if (pageSize.HasValue)
                        command.Parameters.AddWithValue("@PageSize", pageSize);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            ids.Add((Guid)reader["ActivityId"]);
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return ids.Distinct().ToArray();
        }

        /// <summary>
        /// Uses the same command setup as getActivityIds, but hands the reader to the flattening
        /// overload. The return sits inside the using blocks, so the reader, command and connection
        /// are disposed only after parsing ends. A SqlException during execution or reading is
        /// wrapped.
        /// </summary>
        MessageQueryResults getMessageQueryResults(string cmdText, Action<SqlCommand> prepareCmd, int? pageSize)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand(cmdText, connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    prepareCmd(command);

                    if (pageSize.HasValue)
                        command.Parameters.AddWithValue("@PageSize", pageSize);

                    using (SqlDataReader reader = command.ExecuteReader())
                        return getMessageQueryResults(reader, pageSize);
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        [Obsolete("Calls Activity_List_Due_Tasks, which calls Activity_List, which is obsolete and needs to be removed.")]
        public Guid[] ListDueTasks(DateTime date)
        {
            return getActivityIds(
                "Activity_List_Due_Tasks",
                delegate(SqlCommand command)
                {
                    command.Parameters.AddWithValue("@DueUtc", date);
                },
                null
            );
        }

        /// <summary>
        /// Reads the feed for one account. The view enum is converted by getFeedViewFilter, while
        /// order is sent as the enum value itself. taskFilter and tagIds default to empty strings,
        /// which are sent as strings rather than as NULL.
        /// </summary>
        [Obsolete("Calls Activity_List, which is obsolete and needs to be removed.")]
        public MessageQueryResults ListSubscribedMessagesForAccount(Guid accountId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All, string taskFilter = "", string tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            return getMessageQueryResults(
                "Activity_List_Deliveries_ByAccount",
                delegate(SqlCommand command)
                {
                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                    // Boxing a null long? gives null, so ?? then picks DBNull; a value such as 40
                    // is sent as 40.
                    command.Parameters.AddWithValue("@AfterRowIndex", (object)afterRowIndex ?? DBNull.Value);
                    command.Parameters.AddWithValue("@View", getFeedViewFilter(view));
                    command.Parameters.AddWithValue("@TaskFilter", taskFilter);
                    command.Parameters.AddWithValue("@TagIds", tagIds);
                    command.Parameters.AddWithValue("@ActivityOrder", order);
                },
                pageSize
            );
        }

        /// <summary>
        /// Uses the same parameters and paging as ListSubscribedMessagesForAccount, but selects the
        /// feed by a feed filter id.
        /// </summary>
        [Obsolete("Calls Activity_List, which is obsolete and needs to be removed.")]
        public MessageQueryResults ListMessagesForFeedFilter(Guid feedFilterId, Guid currentAccountId, int pageSize, long? afterRowIndex = null, FeedViewFilter view = FeedViewFilter.All, string taskFilter = "", string tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            return getMessageQueryResults(
                "Activity_List_Deliveries_ByFeedFilterId",
                delegate(SqlCommand command)
                {
                    command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                    command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                    command.Parameters.AddWithValue("@AfterRowIndex", (object)afterRowIndex ?? DBNull.Value);
                    command.Parameters.AddWithValue("@View", getFeedViewFilter(view));
                    command.Parameters.AddWithValue("@TaskFilter", taskFilter);
                    command.Parameters.AddWithValue("@TagIds", tagIds);
                    command.Parameters.AddWithValue("@ActivityOrder", order);
                },
                pageSize
            );
        }
    }
}
