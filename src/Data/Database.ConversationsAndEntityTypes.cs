/*
 * Data-access methods for conversations, stored files and videos, entity types, file sources and
 * feeds, each running one named SQL Server stored procedure. Every public method follows the same
 * path: take a connection from getConnection, fill a stored-procedure command, execute it, turn
 * the rows into row objects through the private reader helpers, and rethrow any SqlException
 * through wrap. Reading a conversation takes two queries: first the conversation row, then its
 * members through ListConversationMembers on a separate connection. Only CreateConversation uses a
 * transaction. The update and delete methods for entity types and file sources throw
 * ItemNotFoundException when the procedure reports zero affected rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using System.Web;

using Newtonsoft.Json.Linq;

using Nordetra.Data;
using System.Collections;
using System.Web.Security;
using System.Data;
using System.ServiceModel.Syndication;
using System.Security.Cryptography;
using System.IO;
namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        #region Conversation

        /// <summary>
        /// Creates a conversation and its member rows in one transaction, so a failure on any
        /// member insert leaves no partial conversation behind.
        /// </summary>
        public void CreateConversation(Guid id, Guid? pageId, Guid[] accountIds)
        {
            // Only SqlException is wrapped. A null accountIds makes Distinct throw
            // ArgumentNullException, which reaches the caller unwrapped, and it does so after the
            // conversation insert has already run inside the uncommitted transaction.
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    // If anything throws before Commit, disposing the uncommitted SqlTransaction
                    // rolls it back, so the conversation row and any member rows already inserted
                    // are discarded together.
                    using (SqlTransaction transaction = db.BeginTransaction())
                    {
                        using (SqlCommand cmd = new SqlCommand("Conversation_Create", db))
                        {
                            cmd.Parameters.AddWithValue("@Id", id);
                            // When pageId is null the @PageId parameter is left off the command
                            // entirely rather than sent as NULL, so the procedure's own handling
                            // of a missing argument applies.
                            if (pageId != null)
                            {
                                cmd.Parameters.AddWithValue("@PageId", pageId);
                            }
                            cmd.CommandType = CommandType.StoredProcedure;
                            // SqlClient refuses to run a command on a connection that has a
                            // pending local transaction unless the command's Transaction is set,
                            // so every command in this block must be assigned it.
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }

                        // Distinct drops repeated ids, so { A, B, A } inserts two member rows, not
                        // three. An empty array still creates the conversation, just with no
                        // members.
                        foreach (var accountId in accountIds.Distinct())
                        {
                            using (SqlCommand cmd = new SqlCommand("ConversationMember_Create", db))
                            {
                                // Each member row gets a freshly generated id. The caller's ids
                                // supply only the account and the conversation.
                                cmd.Parameters.AddWithValue("@Id", Guid.NewGuid());
                                cmd.Parameters.AddWithValue("@AccountId", accountId);
                                cmd.Parameters.AddWithValue("@ConversationId", id);
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.Transaction = transaction;
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // Nothing is persisted until this call. The conversation insert and every
                        // member insert become visible together.
                        transaction.Commit();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Adds one account to an existing conversation. It uses the same procedure as
        /// CreateConversation's member loop, but outside any transaction and without removing
        /// duplicates, so any duplicate handling is left to the procedure.
        /// </summary>
        public void CreateConversationMember(Guid conversationId, Guid accountId)
        {
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("ConversationMember_Create", db))
                    {
                        cmd.Parameters.AddWithValue("@Id", Guid.NewGuid());
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Removes the membership row matching both ids. The affected-row count is not checked, so
        /// deleting an account that is not a member raises nothing here.
        /// </summary>
        public void DeleteConversationMember(Guid conversationId, Guid accountId)
        {
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("ConversationMember_Delete", db))
                    {
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// After calling this method you should call
        /// <see cref="ListConversationMembers(Guid)"/> with the
        /// conversation row's <see cref="ConversationRow.Id">ID</see>.
        /// </summary>
        private ConversationRow getConversationRow(SqlDataReader reader)
        {
            // A database null in LastMessageSequence becomes 0, for a conversation with no
            // messages yet. TotalMessages and ReadMessages are cast directly, so a null in either
            // column throws InvalidCastException, which is not wrapped.
            var id = (Guid)reader["Id"];
            Guid? pageId = reader["PageId"] != DBNull.Value ? (Guid?)reader["PageId"] : null;
            var lastMessageSequence = reader["LastMessageSequence"] == DBNull.Value ? 0 : (long)reader["LastMessageSequence"];
            var totalMessages = (long)reader["TotalMessages"];
            var readMessages = (long)reader["ReadMessages"];
            // The "as" cast turns a DBNull into a null string instead of throwing.
            var lastMessageText = reader["LastMessageText"] as string;
            DateTime? lastMessagePostedUtc = null;
            if (reader["LastMessagePostedUtc"] != DBNull.Value)
            {
                // SqlClient returns datetime values with Kind Unspecified. Marking the value as
                // Utc keeps later conversions such as ToLocalTime from treating it as local time.
                lastMessagePostedUtc = DateTime.SpecifyKind((DateTime)reader["LastMessagePostedUtc"], DateTimeKind.Utc);
            }
            return new ConversationRow(id, pageId, lastMessageSequence, totalMessages, readMessages, lastMessageText, lastMessagePostedUtc);
        }

        /// <summary>
        /// Maps a row from File_GetCdnInfo. cdnId stays null when the column is null, while
        /// cdnContentKey comes from ToString, so it never comes back as null.
        /// </summary>
        private FileVersionRow GetFileVersionCdnInfoRow(SqlDataReader reader)
        {
            Guid fileVersionId = (Guid)reader["Id"];
            Guid? cdnId = null;
            if (reader["cdnId"] != DBNull.Value)
                cdnId = (Guid)reader["cdnId"];
            String cdnContentKey = reader["cdnContentKey"].ToString();

            return new FileVersionRow(fileVersionId, cdnId, cdnContentKey);
        }

        /// <summary>
        /// Maps one chunk from File_GetPart. A null data column becomes a null array, but a null
        /// ContentLength would make the long cast throw.
        /// </summary>
        private FileVersionRow getFileVersionPartRow(SqlDataReader reader)
        {
            return new FileVersionRow(
                reader["contentType"] as string,
                (long)reader["ContentLength"],
                reader["data"] == DBNull.Value ? null : (byte[])reader["data"]);
        }

        /// <summary>
        /// Returns null when the procedure yields no row for this conversation and current account.
        /// Otherwise it returns the first row, with its member list filled in.
        /// </summary>
        public ConversationRow GetConversation(Guid currentAccountId, Guid id)
        {
            try
            {
                ConversationRow conversation;
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Conversation_Get", db))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Only the first row is read. Any further rows the procedure
                                // returns are ignored.
                                conversation = getConversationRow(reader);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }

                // The members are loaded after the reader and connection above have been disposed,
                // so ListConversationMembers opens its own connection and the two are never open
                // at once.
                foreach (var item in ListConversationMembers(id))
                {
                    conversation.Members.Add(item);
                }

                return conversation;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns every member account of the conversation as getAccountRow produced it, typed as
        /// object. A conversation with no members, or an unknown id, gives an empty list rather
        /// than null.
        /// </summary>
        public List<object> ListConversationMembers(Guid conversationId)
        {
            List<object> accounts = new List<object>();
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("ConversationMember_List_ByConversationId", db))
                    {
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // getAccountRow is handed this reader positioned on the current
                                // row, and null as its second argument.
                                accounts.Add(getAccountRow(reader, null));
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }

            return accounts;
        }

        /// <summary>
        /// Stores the current account's hide sequence for the conversation. The value is passed
        /// through unchanged, and no row-count check is made, so a missing membership row goes
        /// unreported.
        /// </summary>
        public void UpdateConversationHideSequence(Guid conversationId, Guid currentAccountId, long sequence)
        {
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("ConversationMember_UpdateHideSequence", db))
                    {
                        cmd.Parameters.AddWithValue("@AccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.Parameters.AddWithValue("@HideSequence", sequence);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Stores the sequence of the last message the current account has read. The same
        /// pass-through rule applies, with no affected-row check, as in
        /// UpdateConversationHideSequence.
        /// </summary>
        public void UpdateConversationLastReadSequence(Guid conversationId, Guid currentAccountId, long sequence)
        {
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("ConversationMember_UpdateLastReadSequence", db))
                    {
                        cmd.Parameters.AddWithValue("@AccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.Parameters.AddWithValue("@LastReadSequence", sequence);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Looks up the conversation attached to a page. It returns null when none exists and
        /// otherwise loads the members the same way GetConversation(Guid, Guid) does.
        /// </summary>
        public ConversationRow GetConversationByPageId(Guid currentAccountId, Guid pageId)
        {
            try
            {
                ConversationRow conversation;
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Conversation_Get_ByPageId", db))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@PageId", pageId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                conversation = getConversationRow(reader);
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }

                // The members are keyed by the id read from the row, not by pageId, because the
                // page id is not the conversation id.
                foreach (var item in ListConversationMembers(conversation.Id))
                {
                    conversation.Members.Add(item);
                }

                return conversation;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        public ConversationRow GetConversation(Guid currentAccountId, IEnumerable<Guid> accountIds)
        {
            try
            {
                using (SqlConnection db = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Conversation_Get_ByAccounts", db))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

                        // The counter is incremented before use, so numbering starts at 1. Three
                        // ids produce @AccountId1, @AccountId2 and @AccountId3. Duplicates are not
                        // removed here, unlike in CreateConversation, and an empty sequence sends
                        // only @CurrentAccountId.
                        int counter = 0;
                        foreach (var accountId in accountIds)
                        {
                            counter++;
                            cmd.Parameters.AddWithValue("@AccountId" + counter, accountId);
                        }

                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var conversation = getConversationRow(reader);
                                // This runs while the reader and its connection are still open, so
                                // ListConversationMembers holds a second connection at the same
                                // time.
                                foreach (var item in ListConversationMembers(conversation.Id))
                                {
                                    conversation.Members.Add(item);
                                }
                                return conversation;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        #endregion

        #region File

        /// <summary>
        /// Reads one chunk of a stored file. Both range ends are raised by one before being sent,
        /// so a request for 0 through 99 reaches the procedure as 1 through 100. It returns null
        /// when no row comes back.
        /// </summary>
        public FileVersionRow GetFileVersionPart(Guid fileVersionId, long rangeStart, long rangeEnd)
        {
            rangeStart = rangeStart + 1;
            rangeEnd = rangeEnd + 1;
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("File_GetPart", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The version id is sent under the @FileDataId name, which is the
                        // parameter the procedure is called with.
                        cmd.Parameters.AddWithValue("@FileDataId", fileVersionId);
                        cmd.Parameters.AddWithValue("@RangeStart", rangeStart);
                        cmd.Parameters.AddWithValue("@RangeEnd", rangeEnd);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return this.getFileVersionPartRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists the file versions linked to an activity that File_List_VersionsToUploadToCdn
        /// reports. Each result carries only the id, content type and file name, through the
        /// three-argument FileVersionRow constructor.
        /// </summary>
        public List<FileVersionRow> ListFileVersionsToUploadToCdn(Guid activityId)
        {

            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("File_List_VersionsToUploadToCdn", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ActivityId", activityId);
                        List<FileVersionRow> results = new List<FileVersionRow>();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Both string columns use "as", so a null content type or file
                                // name becomes null instead of throwing.
                                results.Add(new FileVersionRow((Guid)reader["Id"], reader["contentType"] as string, reader["fileName"] as string));
                            }
                            return results;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        public FileVersionRow GetFileCdnInfo(Guid fileId, int? version = null)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("File_GetCdnInfo", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FileId", fileId);
                        if (version != null)
                            cmd.Parameters.AddWithValue("@Version", version);
                        
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return this.GetFileVersionCdnInfoRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Passes the type string to File_ScheduleCdnUploadForExistingFiles and returns nothing.
        /// The procedure decides which files are affected.
        /// </summary>
        public void ScheduleCdnUploadForExistingFiles(string type)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("File_ScheduleCdnUploadForExistingFiles", conn))
                    {
                        cmd.Parameters.AddWithValue("@Type", type);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Writes the binary content, file type and file name for a video row in a single procedure
        /// call.
        /// </summary>
        public void UpdateVideoData(Guid videoId, string fileType, string fileName, byte[] data)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Video_DataUpdate", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", videoId);
                        cmd.Parameters.AddWithValue("@Data", data);
                        cmd.Parameters.AddWithValue("@FileType", fileType);
                        cmd.Parameters.AddWithValue("@FileName", fileName);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Records which image id is the video's thumbnail.
        /// </summary>
        public void UpdateVideoThumbImageId(Guid videoId, Guid imageId)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Video_UpdateThumbImageId", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", videoId);
                        cmd.Parameters.AddWithValue("@imageId", imageId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns the id of the video attached to an activity.
        /// </summary>
        public Guid? GetVideoIdByActivityId(Guid activityId)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Video_GetIdByActivityId", conn))
                    {
                        cmd.Parameters.AddWithValue("@ActivityId", activityId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        // ExecuteScalar gives null when there is no row and DBNull when the first
                        // column is null. The "as Guid?" cast maps both to null, so callers only
                        // ever see a Guid or null.
                        return cmd.ExecuteScalar() as Guid?;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Collects the ActivityId column from every row returned for the given file id. No matches
        /// give an empty list.
        /// </summary>
        public List<Guid> GetActivityIdsByVideoId(Guid fileId)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("Activity_GetIdsByVideoId", conn))
                    {
                        cmd.Parameters.AddWithValue("@FileId", fileId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        List<Guid> results = new List<Guid>();
                        SqlDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            results.Add((Guid)reader["ActivityId"]);
                        }
                        return results;

                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        #endregion

        #region Entity Type

        /// <summary>
        /// Inserts an entity type with all five values supplied by the caller. Duplicate ids or
        /// codes are left for the database to reject, and any such SqlException goes through wrap.
        /// </summary>
        public void CreateEntityType(Guid id, string name, string pluralName, string code, bool isSystem)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("EntityType_Create", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@PluralName", pluralName);
                        cmd.Parameters.AddWithValue("@Code", code);
                        cmd.Parameters.AddWithValue("@IsSystem", isSystem);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Rewrites name, plural name and code for an existing entity type. isSystem is not part of
        /// the update, so it keeps the value it was created with.
        /// </summary>
        public void UpdateEntityType(Guid id, string name, string pluralName, string code)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("EntityType_Update", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@PluralName", pluralName);
                        cmd.Parameters.AddWithValue("@Code", code);
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Only an affected-row count of exactly zero raises ItemNotFoundException.
                        // That exception is not a SqlException, so it reaches the caller
                        // unwrapped.
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Deletes one entity type by id and throws ItemNotFoundException when nothing was deleted,
        /// following the same rule as UpdateEntityType.
        /// </summary>
        public void DeleteEntityType(Guid id)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("EntityType_Delete", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// The list is created before the try block, so an empty table gives an empty list, and a
        /// SqlException from the query still surfaces through wrap.
        /// </summary>
        public List<EntityTypeRow> ListEntityTypes()
        {
            List<EntityTypeRow> rows = new List<EntityTypeRow>();
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("EntityType_List", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(this.getEntityTypeRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
            return rows;
        }

        /// <summary>
        /// Returns the entity type with this id, or null when the procedure yields no row.
        /// </summary>
        public EntityTypeRow GetEntityType(Guid id)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("EntityType_Get", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return this.getEntityTypeRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Looks an entity type up by its code. It returns the first matching row, or null.
        /// </summary>
        public EntityTypeRow GetEntityTypeByCode(string code)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("EntityType_Get_ByCode", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Code", code);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return this.getEntityTypeRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        #endregion

        #region Feed

        /// <summary>
        /// Counts a feed's children grouped by entity type. Each result row carries the entity-type
        /// columns plus a Total, so getEntityTypeRow and the Total column are read from the same
        /// row.
        /// </summary>
        public Dictionary<EntityTypeRow, long> ListChildrenByEntityType(Guid feedId)
        {
            var types = new Dictionary<EntityTypeRow, long>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("EntityType_Count_Children_ByFeed", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FeedId", feedId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The indexer assignment, rather than Add, means a key already
                                // present is overwritten instead of throwing. Whether two rows
                                // count as the same key depends on EntityTypeRow's equality,
                                // because each row builds a new instance.
                                types[this.getEntityTypeRow(reader)] = (long)reader["Total"];
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
            return types;
        }

        /// <summary>
        /// Name, PluralName and Code are cast directly, so a null in any of them throws
        /// InvalidCastException. OwnerAppId is the only nullable column, and DBNull becomes a null
        /// Guid.
        /// </summary>
        private EntityTypeRow getEntityTypeRow(SqlDataReader reader)
        {
            var id =(Guid) reader["Id"];
            var name = (string)reader["Name"];
            var pluralName = (string)reader["PluralName"];
            var code = (string)reader["Code"];
            var isSystem = (bool)reader["IsSystem"];
            Guid? ownerAppId = reader["OwnerAppId"] != DBNull.Value ? (Guid?)reader["OwnerAppId"] : null;
            return new EntityTypeRow(id, name, pluralName, code, isSystem, ownerAppId);
        }

        #endregion

        #region FileSource

        /// <summary>
        /// Inserts a file source. A null entityTypes is sent as SQL NULL.
        /// </summary>
        public void CreateFileSource(Guid id, string name, string url, string entityTypes)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("FileSource_Create", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@Url", url);
                        // Passing a plain null to AddWithValue leaves the parameter without a
                        // value, so null is swapped for DBNull.Value. The object cast lets the ??
                        // operator combine a string with DBNull.
                        cmd.Parameters.AddWithValue("@EntityTypes", entityTypes ?? (object)DBNull.Value);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Updates the source's name, url and entity types. A null entityTypes again becomes SQL
        /// NULL, and zero affected rows throw ItemNotFoundException.
        /// </summary>
        public void UpdateFileSource(Guid id, string name, string url, string entityTypes)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("FileSource_Update", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@Name", name);
                        cmd.Parameters.AddWithValue("@Url", url);
                        cmd.Parameters.AddWithValue("@EntityTypes", entityTypes ?? (object)DBNull.Value);
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Deletes one file source and throws ItemNotFoundException when no row was removed.
        /// </summary>
        public void DeleteFileSource(Guid id)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("FileSource_Delete", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns every file source the procedure lists, or an empty list when there are none.
        /// </summary>
        public List<FileSourceRow> ListFileSources()
        {
            var rows = new List<FileSourceRow>();
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("FileSource_List", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(this.getFileSourceRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
            return rows;
        }

        /// <summary>
        /// Returns the file source with this id, or null when no row comes back.
        /// </summary>
        public FileSourceRow GetFileSource(Guid id)
        {
            try
            {
                using (SqlConnection conn = this.getConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("FileSource_Get", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return this.getFileSourceRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// EntityTypes is the only column that may be null, and it maps back to a null string. That
        /// mirrors how CreateFileSource and UpdateFileSource store a null argument.
        /// </summary>
        private FileSourceRow getFileSourceRow(SqlDataReader reader)
        {
            return new FileSourceRow(
                (Guid)reader["Id"],
                (string)reader["Name"],
                (string)reader["Url"],
                reader["EntityTypes"] == DBNull.Value ? null : (string)reader["EntityTypes"]);
        }

        #endregion

        #region Feed

        /// <summary>
        /// Lists the direct children of a feed as FeedRow objects built by getFeedRow. The list is
        /// empty when there are none.
        /// </summary>
        public List<FeedRow> ListFeedChildren(Guid feedId)
        {
            var rows = new List<FeedRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Feed_List_Children", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FeedId", feedId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(this.getFeedRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
            return rows;
        }

        /// <summary>
        /// Like ListFeedChildren, but the procedure also receives the account id, and its result
        /// set decides which children count as subscribed.
        /// </summary>
        public List<FeedRow> ListFeedSubscribedChildren(Guid feedId, Guid accountId)
        {
            var rows = new List<FeedRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Feed_List_SubscribedChildren", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FeedId", feedId);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(this.getFeedRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
            return rows;
        }

        /// <summary>
        /// Asks for at most count children of one entity type under the feed. The count is passed
        /// through unchanged, and any ordering or limiting happens in the procedure.
        /// </summary>
        public List<FeedRow> ListTopFeedChildren(Guid feedId, Guid entityTypeId, int count)
        {
            var rows = new List<FeedRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Feed_List_Top_Children", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FeedId", feedId);
                        cmd.Parameters.AddWithValue("@EntityTypeId", entityTypeId);
                        cmd.Parameters.AddWithValue("@Count", count);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add(this.getFeedRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
            return rows;
        }

        /// <summary>
        /// Returns the parent of the given feed, or null when the procedure yields no row. Only the
        /// first row is used.
        /// </summary>
        public FeedRow GetParentFeed(Guid feedId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Feed_Get_Parent", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", feedId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return this.getFeedRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        #endregion

    }
}
