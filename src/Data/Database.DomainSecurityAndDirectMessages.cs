/*
 * Runs data access for domain security groups and accounts, logins, activity tasks, file versions,
 * notifications and direct messages, each public method calling stored procedures by name over a
 * connection from getConnection. Arguments go in as named parameters, and reader rows become row
 * objects through shared private mappers such as getDirectMessageRow, getDirectMessageDeliveryRow
 * and getFileRows, plus mappers defined elsewhere in the class. Most methods catch only
 * SqlException and rethrow what wrap returns, so an ItemNotFoundException thrown for an unmatched
 * update or delete reaches the caller unchanged. Each call gets and disposes its own connection
 * and command, and only CreateDirectMessage runs several commands, inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using Nordetra.Data;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        /// <summary>
        ///     UpdateDomainSecurityAccount
        /// </summary>
        /// <param name="id">Database Id</param>
        /// <param name="accountId">Account Id</param>
        /// <param name="accessLevel">AccessLevel</param>
        /// <param name="domainSecurityId">Domain Security Id</param>
        public void UpdateDomainSecurityAccount(Guid id, Guid accountId, int accessLevel, Guid domainSecurityId)
        {
            // Only SqlException is caught; the ItemNotFoundException thrown below is not a
            // SqlException, so it leaves this method as it is rather than going through wrap.
            try
            {
                // No Open call appears in this file, so the connection returned by getConnection
                // must already be open for the command to execute.
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityAccount_Update",conn))
                    {
                        // Parameter names must match the names the procedure declares;
                        // AddWithValue infers each SQL type from the .NET value, so a Guid goes as
                        // uniqueidentifier and an int as int.
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.Parameters.AddWithValue("@AccessLevel", accessLevel);
                        cmd.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);

                        cmd.CommandType = CommandType.StoredProcedure;
                        // A row count of zero means no DomainSecurityAccount row matched id, and
                        // that is reported as ItemNotFoundException instead of passing silently.
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException ex)
            {
                // The exception returned by wrap is what the caller sees, in place of the
                // provider's SqlException.
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     DeleteDomainSecurityGroup
        /// </summary>
        /// <param name="id">Database Id</param>
        public void DeleteDomainSecurityGroup(Guid id)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityGroup_Delete", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);

                        cmd.CommandType = CommandType.StoredProcedure;
                        // Zero affected rows, as for an unknown id or a group already removed,
                        // becomes ItemNotFoundException.
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     DeleteDomainSecurityAccount
        /// </summary>
        /// <param name="id">Database Id</param>
        public void DeleteDomainSecurityAccount(Guid id)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityAccount_Delete", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);

                        cmd.CommandType = CommandType.StoredProcedure;
                        // The same zero-row rule as the group delete: deleting one id twice makes
                        // the second call throw ItemNotFoundException.
                        if (cmd.ExecuteNonQuery() == 0) throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     DomainSecurityDeniedAssociations_Delete
        /// </summary>
        /// <param name="domainSecurityId">domainSecurityId</param>
        public void DeleteDeniedDomainSecurityAssociations(Guid domainSecurityId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityDeniedAssociations_Delete", conn))
                    {
                        cmd.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The row count is not checked, so a domainSecurityId with no denied
                        // associations completes without an exception, unlike the deletes above.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     GetDomainSecurityGroup
        /// </summary>
        /// <param name="id">Database Id</param>
        /// <returns>DomainSecurityGroupRow</returns>
        public DomainSecurityGroupRow GetDomainSecurityGroup(Guid id)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityGroup_Get", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Only the first row is read; when there is no row the result is null
                            // rather than an exception, so callers must check for null.
                            return reader.Read() ? getDomainSecurityGroupRow(reader) : null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     GetDomainSecurityAccount
        /// </summary>
        /// <param name="id">Database Id</param>
        /// <returns>DomainSecurityAccountRow</returns>
        public DomainSecurityAccountRow GetDomainSecurityAccount(Guid id)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityAccount_Get", conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Same as the group lookup: first row only, and null when the id
                            // matches nothing.
                            return reader.Read() ? getDomainSecurityAccountRow(reader) : null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     ListDomainSecurityGroups
        /// </summary>
        /// <param name="domainSecurityId">domainSecurityId</param>
        /// <returns>List of DomainSecurityGroupRow</returns>
        public List<DomainSecurityGroupRow> ListDomainSecurityGroups(Guid domainSecurityId)
        {
            // The list exists before the query runs, so a domainSecurityId with no groups gives an
            // empty list, never null.
            var result = new List<DomainSecurityGroupRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityGroup_List_ByDomainSecurityId", conn))
                    {
                        cmd.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // getDomainSecurityGroupRow maps the reader's current row, the
                                // same mapping GetDomainSecurityGroup uses, so listed and single
                                // groups come out alike.
                                result.Add(getDomainSecurityGroupRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return result;
        }

        /// <summary>
        ///     ListDomainSecurityAccounts
        /// </summary>
        /// <param name="domainSecurityId">domainSecurityId</param>
        /// <returns>List of DomainSecurityAccountRow</returns>
        public List<DomainSecurityAccountRow> ListDomainSecurityAccounts(Guid domainSecurityId)
        {
            // Created up front for the same reason as in ListDomainSecurityGroups: no matching
            // accounts gives an empty list.
            var result = new List<DomainSecurityAccountRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DomainSecurityAccount_List_ByDomainSecurityId", conn))
                    {
                        cmd.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Uses the same mapper as GetDomainSecurityAccount for each row.
                                result.Add(getDomainSecurityAccountRow(reader));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return result;
        }

        /// <summary>
        ///     Get the username linked to an account.
        ///     If the account is linked to multiple usernames, the first one is returned.
        /// </summary>
        /// <param name="accountId">Account id</param>
        /// <returns>The username</returns>
        public string GetUserNameByAccountId(Guid accountId)
        {
            // Unlike most methods in this file this one has no SqlException handler, so database
            // errors reach the caller without going through wrap.
            using (var conn = getConnection())
            {
                using (var cmd = new SqlCommand("UserName_GetByAccountId", conn))
                {
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    cmd.CommandType = CommandType.StoredProcedure;
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The value is the ExternalSystemKey column of the first row. A DBNull
                        // there makes the string cast throw InvalidCastException, while no row at
                        // all gives null.
                        return reader.Read() ? (string) reader["ExternalSystemKey"] : null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first login row for the account as a LoginRow built from its Id and UserName
        /// columns, or null when the procedure returns no row; like GetUserNameByAccountId it lets
        /// a SqlException through without wrap.
        /// </summary>
        public LoginRow GetLoginByAccountId(Guid accountId)
        {
            // The two using statements share one block, so the command is disposed before the
            // connection.
            using(var conn = getConnection())
            using (var cmd = new SqlCommand("Login_GetByAccountId", conn))
            {
                cmd.Parameters.AddWithValue("@AccountId", accountId);
                cmd.CommandType = CommandType.StoredProcedure;
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? new LoginRow((Guid)reader["Id"], (string)reader["UserName"]) : null;
                }
            }
        }

        /// <summary>
        ///     UpdateActivityTask
        /// </summary>
        /// <param name="activityId">activityId</param>
        /// <param name="accountId">accountId</param>
        /// <param name="completed">boolean parameter true or false</param>
        public void UpdateActivityTask(Guid activityId, Guid accountId, bool completed)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Activity_Task_UpdateStatus", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // accountId is sent as @CompletedBy, and the affected row count is not
                        // checked, so an unknown activityId raises nothing here.
                        cmd.Parameters.AddWithValue("@activityId", activityId);
                        cmd.Parameters.AddWithValue("@CompletedBy", accountId);
                        cmd.Parameters.AddWithValue("@completed", completed);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Returns the share of completed tasks as a whole-number percentage, computed here from
        /// the completedTasks and totalTasks columns of the first row Task_Get_Count returns.
        /// </summary>
        public int GetTaskCompletionPercentage(Guid currentAccountId, Guid? accountId = null, Guid? listId = null,
            Guid? feedFilterId = null, string taskFilter = "", string tagIds = "")
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Task_Get_Count", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        // A null filter is left out of the parameter list instead of being sent as
                        // NULL, so the procedure uses its declared default for it. taskFilter and
                        // tagIds are always sent, as empty strings when not given.
                        if (accountId != null) cmd.Parameters.AddWithValue("@accountId", accountId.Value);
                        if (listId != null) cmd.Parameters.AddWithValue("@listId", listId.Value);
                        if (feedFilterId != null) cmd.Parameters.AddWithValue("@feedFilterId", feedFilterId);
                        cmd.Parameters.AddWithValue("@taskFilter", taskFilter);
                        cmd.Parameters.AddWithValue("@tagIds", tagIds);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // No row at all is treated like zero tasks and gives 0.
                            if (reader.Read()){

                                // A NULL or zero totalTasks returns 0 before dividing, so there is
                                // no division by zero. Otherwise completedTasks is turned into
                                // text and parsed as a double, which makes the division floating
                                // point: 3 of 8 gives 3.0 / 8 * 100 = 37.5, and Math.Round with
                                // its default round-to-even rule makes that 38, while 1 of 8 gives
                                // 12.5, which rounds to 12.
                                if (reader["totalTasks"] == System.DBNull.Value || (int)reader["totalTasks"] == 0)
                                    return 0; //nothing to calculate so zero percent
                                else
                                    return (int)Math.Round(double.Parse(reader["completedTasks"].ToString()) / 
                                        (int)reader["totalTasks"] * 100, 0);
                            }
                            else
                            {
                                return 0;
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        ///     UpdateFile
        /// </summary>
        /// <param name="fileId">fileId</param>
        /// <param name="fileVersionId">fileVersionId</param>
        /// <param name="fileName">fileName</param>
        /// <param name="contentType">contentType</param>
        /// <param name="data">data</param>
        /// <param name="postedBy">postedBy</param>
        public void UpdateFile(Guid fileId, Guid fileVersionId, string fileName, string contentType, byte[] data,
            Guid postedBy)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("File_Update", conn))
                    {
                        // The file id, the new version id and the bytes all go to File_Update in
                        // one call, with postedBy stored as @CreatedBy.
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", fileId);
                        cmd.Parameters.AddWithValue("@FileVersionId", fileVersionId);
                        cmd.Parameters.AddWithValue("@CreatedBy", postedBy);
                        // data is a byte array, which AddWithValue sends as varbinary.
                        cmd.Parameters.AddWithValue("@Data", data);
                        cmd.Parameters.AddWithValue("@FileName", fileName);
                        cmd.Parameters.AddWithValue("@ContentType", contentType);
                        // The test is < 1 rather than == 0, so the -1 that ExecuteNonQuery returns
                        // when the procedure reports no row count is also treated as not found.
                        if (cmd.ExecuteNonQuery() < 1)
                            throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        ///     UpdateFileDataCdnInfo
        /// </summary>
        /// <param name="fileVersionId">fileVersionId</param>
        /// <param name="cdnId">cdnId</param>
        /// <param name="cdnContentKey">cdnContentKey</param>
        public void UpdateFileDataCdnInfo(Guid fileVersionId, Guid cdnId, string cdnContentKey)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("FileData_Update_CdnInfo", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The CDN id and content key are stored on the row whose @Id is
                        // fileVersionId; zero affected rows throws ItemNotFoundException.
                        cmd.Parameters.AddWithValue("@Id", fileVersionId);
                        cmd.Parameters.AddWithValue("@CdnId", cdnId);
                        cmd.Parameters.AddWithValue("@CdnContentKey", cdnContentKey);
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// UpdateFileProcessingStatus
        /// </summary>
        /// <param name="fileId">fileId</param>
        /// <param name="fileVersionId">fileVersionId</param>
        /// <param name="processingStatus">processingStatus</param>
        /// <param name="processingStatusText">processingStatusText</param>
        public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus,
            string processingStatusText)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("File_Update_ProcessingStatus", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Each id is sent only when it has a value, so a caller can pass the file
                        // id, the version id or both. Zero affected rows still ends in
                        // ItemNotFoundException.
                        if (fileId != null)
                        {
                            cmd.Parameters.AddWithValue("@fileId", fileId);
                        }
                        if (fileVersionId != null)
                        {
                            cmd.Parameters.AddWithValue("@fileVersionId", fileVersionId);
                        }
                        cmd.Parameters.AddWithValue("@ProcessingStatus", processingStatus);
                        cmd.Parameters.AddWithValue("@ProcessingStatusText", processingStatusText);
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new ItemNotFoundException();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Lists the versions File_List_Versions returns for fileId, without their bytes and each
        /// with its creator account attached; an unknown fileId gives an empty list.
        /// </summary>
        public List<FileVersionRow> ListFileVersions(Guid fileId)
        {
            var result = new List<FileVersionRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("File_List_Versions", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", fileId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // false is the flag GetFileVersion passes as includeData, so
                                // listed versions are mapped without their data.
                                FileVersionRow row = getFileVersionRow(reader, false);
                                // The creator account is read from the same reader row by
                                // getAccountRow with "Version", the same call GetFileVersion
                                // makes, so listed and single versions map alike.
                                row.CreatedByAccount = getAccountRow(reader, "Version");
                                result.Add(row);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns one numbered version of a file, or null when none matches; includeData both
        /// picks the procedure and tells getFileVersionRow whether to read the bytes, so the two
        /// always agree.
        /// </summary>
        public FileVersionRow GetFileVersion(Guid fileId, int version, bool includeData)
        {
            try
            {
                using (var conn = getConnection())
                {
                    // The flag chooses between the two procedures, and getFileVersionRow below
                    // gets the same flag, so the bytes are only read when File_Get_Version was
                    // called.
                    using (
                        var cmd = new SqlCommand((includeData) ? "File_Get_Version" : "File_Get_Version_Without_Data",
                            conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", fileId);
                        cmd.Parameters.AddWithValue("@Version", version);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                FileVersionRow row = getFileVersionRow(reader, includeData);
                                row.CreatedByAccount = getAccountRow(reader, "Version");
                                return row;
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Answers whether the owner has notifications after since, and reports true when the
        /// procedure returns no count row.
        /// </summary>
        public bool HasNewNotificationsByOwnerId(Guid ownerId, long? since)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Get_Count_ByOwnerId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerId);
                        // A null since becomes DBNull, so @After is sent as SQL NULL rather than
                        // left out; otherwise the value is boxed as a long.
                        cmd.Parameters.AddWithValue("@After", since.HasValue ? (object) since.GetValueOrDefault() : DBNull.Value);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Count must come back as bigint, because unboxing an int column
                                // to long throws InvalidCastException. A count of 0 gives false
                                // and anything above 0 gives true.
                                return (long)reader["Count"] > 0;
                            }
                            // With no row the answer is true, so a caller cannot tell an empty
                            // reply from new notifications.
                            return true;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Builds the account's conversations from two result sets. The first has one row per
        /// conversation and the second has member rows keyed by ConversationId, which are attached
        /// to the matching conversations.
        /// </summary>
        public List<ConversationRow> ListConversations(Guid accountId, bool unread)
        {
            var result = new List<ConversationRow>();
            try
            {
                using (var conn = getConnection())
                {
                    // unread only changes the procedure name; both procedures are read the same
                    // way, so both must return the same two result sets.
                    using (var cmd = new SqlCommand(unread ? "Conversation_List_Unread" : "Conversation_List", conn))
                    {
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(getConversationRow(reader));
                            }

                            // NextResult moves on to the member result set. All conversation rows
                            // must be read first because the reader only moves forward.
                            reader.NextResult();
                            while (reader.Read())
                            {
                                var conversationId = (Guid) reader["ConversationId"];
                                // The member is built once per member row; getAccountRow is given
                                // null as its second argument, as in getDirectMessageRow.
                                object memberRow = getAccountRow(reader, null);
                                // Each member row scans every conversation, so the work grows as
                                // conversations times members: 20 conversations and 100 member
                                // rows make 2,000 comparisons. A member whose ConversationId
                                // matches no conversation from the first set is not added
                                // anywhere.
                                foreach (var conversationRow in result)
                                {
                                    if (conversationRow.Id == conversationId)
                                        conversationRow.Members.Add(memberRow);
                                }
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the accounts the procedure reports for the message as dynamic values built by
        /// getAccountRow, or an empty list when there are none.
        /// </summary>
        public IEnumerable<dynamic> ListUndeliveredConversationMembers(Guid directMessageId)
        {
            var list = new List<dynamic>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessageDelivery_List_Undelivered_Accounts",conn))
                    {
                        cmd.Parameters.AddWithValue("@DirectMessageId", directMessageId);
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // getAccountRow gets null as its second argument here, as in
                                // ListConversations.
                                list.Add(getAccountRow(reader,null));
                            }
                        }
                    }
                }
                // Returning inside the try still disposes the reader, command and connection
                // first, because the using blocks close before control leaves.
                return list;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Looks up the delivery record for one message and one account, or returns null when there
        /// is none; only the first row counts.
        /// </summary>
        public DirectMessageDeliveryRow GetDirectMessageDelivery(Guid directMessageId, Guid accountId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessageDelivery_Get_ByDirectMessageIdAndAccountId",conn))
                    {
                        cmd.Parameters.AddWithValue("@DirectMessageId", directMessageId);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return getDirectMessageDeliveryRow(reader);
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Inserts one delivery record from row. The delivery time is not taken from row but set
        /// from DateTime.UtcNow when the call is made.
        /// </summary>
        public void CreateDirectMessageDelivery(DirectMessageDeliveryRow row)
        {
            try
            {
                using (var conn = getConnection())
                using (var cmd = new SqlCommand("DirectMessageDelivery_Create",conn))
                {
                    cmd.Parameters.AddWithValue("@Id", row.Id);
                    cmd.Parameters.AddWithValue("@DirectMessageId", row.DirectMessageId);
                    cmd.Parameters.AddWithValue("@AccountId", row.AccountId);
                    cmd.Parameters.AddWithValue("@Via", row.Via);
                    // UtcNow is read from this process's clock, so the stored time is the
                    // application machine's UTC time, not the database server's.
                    cmd.Parameters.AddWithValue("@DeliveredUtc", DateTime.UtcNow);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Maps the current reader row to a delivery. Via is read with as string, so a DBNull there
        /// becomes null, while a DBNull in any of the three Guid columns makes its cast throw.
        /// </summary>
        private DirectMessageDeliveryRow getDirectMessageDeliveryRow(SqlDataReader reader)
        {
            return new DirectMessageDeliveryRow((Guid)reader["Id"], (Guid)reader["DirectMessageId"], reader["Via"] as string, (Guid)reader["AccountId"]);
        }

        /// <summary>
        /// Lists the deliveries of one message in the order the procedure sends them, using the
        /// same mapper as GetDirectMessageDelivery; an empty list when none exist.
        /// </summary>
        public List<DirectMessageDeliveryRow> ListDirectMessageDeliveries(Guid directMessageId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessageDelivery_List_ByDirectMessageId",conn))
                    {
                        cmd.Parameters.AddWithValue("@DirectMessageId", directMessageId);
                        cmd.CommandType = CommandType.StoredProcedure;

                        var list = new List<DirectMessageDeliveryRow>();
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(getDirectMessageDeliveryRow(reader));
                            }
                        }
                        // The list is returned after the reader's using block has closed, and the
                        // command and connection are still disposed on the way out.
                        return list;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Lists the messages the procedure reports as undelivered, each with its sender from
        /// getDirectMessageRow; getFileRows is not called here, so attachments are not read.
        /// </summary>
        public List<DirectMessageRow> ListUndeliveredDirectMessages()
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessage_List_Undelivered", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        var list = new List<DirectMessageRow>();
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(getDirectMessageRow(reader));
                            }
                        }
                        return list;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Saves a message and its attachment links in one transaction, so either the message row
        /// and every attachment link are written or none of them are.
        /// </summary>
        public void CreateDirectMessage(DirectMessageRow row)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessage_Create",conn))
                    {
                        // The transaction begins after the command was created; the command only
                        // joins it once Transaction is assigned below.
                        using (var mainTran = conn.BeginTransaction())
                        {
                            cmd.Parameters.AddWithValue("@Id", row.Id);
                            // row.Id comes from the caller and is reused as @DirectMessageId for
                            // every attachment, so it must be set before this call.
                            cmd.Parameters.AddWithValue("@Text", row.Text);
                            cmd.Parameters.AddWithValue("@ConversationId", row.ConversationId);
                            cmd.Parameters.AddWithValue("@FromAccountId", row.FromAccountId);
                            cmd.Parameters.AddWithValue("@Via", row.Via);
                            cmd.CommandType = CommandType.StoredProcedure;
                            // SqlClient refuses to execute a command on a connection that has a
                            // pending local transaction unless the command carries that
                            // transaction, so this assignment is required.
                            cmd.Transaction = mainTran;
                            cmd.ExecuteNonQuery();

                            // A null Files means no attachments, and an empty array also writes
                            // none.
                            if (row.Files!=null)
                            {
                                foreach (FileRow file in row.Files)
                                {
                                    using (var command2 = new SqlCommand("DirectMessage_Create_Attachment",conn))
                                    {
                                        command2.CommandType = CommandType.StoredProcedure;
                                        // Each attachment link gets a fresh Guid as its own id;
                                        // the file is referenced through file.Id.
                                        command2.Parameters.AddWithValue("@Id", Guid.NewGuid());
                                        command2.Parameters.AddWithValue("@FileId", file.Id);
                                        command2.Parameters.AddWithValue("@DirectMessageId", row.Id);
                                        // Each attachment command joins the same transaction for
                                        // the same reason as the message command.
                                        command2.Transaction = mainTran;
                                        command2.ExecuteNonQuery();
                                        
                                    }
                                }
                            }

                            // Commit runs only after every insert succeeded. If any
                            // ExecuteNonQuery throws, this line is skipped and disposing mainTran
                            // rolls the uncommitted work back.
                            mainTran.Commit();
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Turns a message's attachment XML into FileRow objects, one for each File element in
        /// document order; a null string gives an empty array, so Files set from it is never null.
        /// </summary>
        private FileRow[] getFileRows(string xml)
        {
            if (xml == null)
                return new FileRow[0];

            var list = new List<FileRow>();
            var reader = new XmlTextReader(new StringReader(xml));
            // A DOCTYPE in the string is skipped rather than processed, and with no XmlResolver no
            // external entity or schema is fetched while reading.
            reader.DtdProcessing = DtdProcessing.Ignore;
            reader.XmlResolver = null;
            while (reader.Read())
            {
                // Only start tags named File count; closing tags and other elements are passed
                // over, and how deeply a File element is nested makes no difference.
                if (reader.Name == "File" && reader.NodeType == XmlNodeType.Element)
                {
                    // Id and CreatedBy must be valid Guids and PostedUtc a date the current
                    // culture can parse, or Guid.Parse or DateTime.Parse throws an exception that
                    // is not a SqlException and so does not go through wrap in the callers.
                    // SpecifyKind marks the parsed time as UTC without shifting it. Url comes from
                    // the reader's attribute indexer, which gives null when the attribute is
                    // missing, and only a Deleted value of exactly "1" gives true.
                    var row = new FileRow(Guid.Parse(reader.GetAttribute("Id")), reader.GetAttribute("FileName"),
                        reader.GetAttribute("ContentType"), Guid.Parse(reader.GetAttribute("CreatedBy")),
                        DateTime.SpecifyKind(DateTime.Parse(reader.GetAttribute("PostedUtc")), DateTimeKind.Utc), null,
                        reader["Url"], reader.GetAttribute("Deleted") == "1");
                    list.Add(row);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Fetches one message as seen by currentAccountId, with its attachments parsed from the
        /// Attachments column, or returns null when no row comes back.
        /// </summary>
        public DirectMessageRow GetDirectMessage(Guid currentAccountId, Guid id)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessage_Get",conn))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var row = getDirectMessageRow(reader);
                                // as string turns a DBNull Attachments value into null, which
                                // getFileRows turns into an empty array.
                                row.Files = getFileRows(reader["Attachments"] as string);
                                return row;
                            }
                            return null;
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Maps the current reader row to a DirectMessageRow. PostedUtc is marked as UTC without
        /// conversion, Text and Via become null when DBNull, and Sequence must be bigint for the
        /// long unbox to succeed.
        /// </summary>
        private DirectMessageRow getDirectMessageRow(SqlDataReader reader)
        {
            return new DirectMessageRow((Guid) reader["Id"], (Guid) reader["ConversationId"], reader["Text"] as string, (bool) reader["IsRead"], (Guid)reader["FromAccountId"], DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc), reader["Via"] as string, (long)reader["Sequence"])
            {
                // From is filled from the same row, so each procedure whose rows pass through here
                // must also return the account columns getAccountRow reads.
                From = getAccountRow(reader, null)
            };
        }

        /// <summary>
        /// Searches messages across conversations for phrase as seen by currentAccountId, paged by
        /// before and after, and returns them in the reverse of the order the procedure sends.
        /// </summary>
        public List<DirectMessageRow> FindDirectMessages(Guid currentAccountId, string phrase, long? before, long? after,
            int pageSize)
        {
            var result = new List<DirectMessageRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessage_Find_DirectMessages", conn))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@Phrase", phrase);
                        // before and after are optional long bounds, the same type as the Sequence
                        // column; null becomes SQL NULL rather than being left out.
                        cmd.Parameters.AddWithValue("@Before", !before.HasValue ? DBNull.Value : (object) before);
                        cmd.Parameters.AddWithValue("@After", !after.HasValue ? DBNull.Value : (object) after);
                        cmd.Parameters.AddWithValue("@PageSize", pageSize);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var row = getDirectMessageRow(reader);
                                // Attachment XML is parsed while the reader is still on this row,
                                // before Read moves to the next one.
                                row.Files = getFileRows(reader["Attachments"] as string);
                                result.Add(row);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
            // Reversing flips the procedure's order. If it sends newest first, say Sequence 30,
            // 29, 28 for a page size of 3, the caller gets 28, 29, 30. This only runs after a
            // successful read, since a wrapped exception leaves the method before it.
            result.Reverse();
            return result;
        }


        /// <summary>
        /// Runs the same search narrowed to one conversation, with the same paging, attachment
        /// parsing and reversed order as the overload above.
        /// </summary>
        public List<DirectMessageRow> FindDirectMessages(Guid currentAccountId, Guid conversationId, string phrase,
            long? before, long? after, int pageSize)
        {
            var result = new List<DirectMessageRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessage_Find_DirectMessages_ByConversation", conn))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.Parameters.AddWithValue("@Phrase", phrase);
                        cmd.Parameters.AddWithValue("@Before", !before.HasValue ? DBNull.Value : (object)before);
                        cmd.Parameters.AddWithValue("@After", !after.HasValue ? DBNull.Value : (object)after);
                        cmd.Parameters.AddWithValue("@PageSize", pageSize);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                DirectMessageRow row = getDirectMessageRow(reader);
                                row.Files = getFileRows(reader["Attachments"] as string);
                                result.Add(row);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            // Reversed as in the overload above, so both searches return pages in the same order.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Lists a page of messages in one conversation without a search phrase, using before and
        /// after bounds as the searches do and parsing attachments for each row.
        /// </summary>
        public List<DirectMessageRow> ListDirectMessages(Guid currentAccountId, Guid conversationId, long? before, long? after,
            int pageSize)
        {
            var result = new List<DirectMessageRow>();
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("DirectMessage_List_DirectMessages", conn))
                    {
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        cmd.Parameters.AddWithValue("@ConversationId", conversationId);
                        cmd.Parameters.AddWithValue("@Before", !before.HasValue ? DBNull.Value : (object)before);
                        cmd.Parameters.AddWithValue("@After", !after.HasValue ? DBNull.Value : (object)after);
                        cmd.Parameters.AddWithValue("@PageSize", pageSize);
                        cmd.CommandType = CommandType.StoredProcedure;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                DirectMessageRow row = getDirectMessageRow(reader);
                                // Each row's attachment string gets its own XmlTextReader inside
                                // getFileRows.
                                row.Files = getFileRows(reader["Attachments"] as string);
                                result.Add(row);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            // The page is reversed like the search results, so listing and searching one
            // conversation give rows in the same order.
            result.Reverse();
            return result;
        }
    }
}
