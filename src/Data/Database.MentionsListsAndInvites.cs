/*
 * Maps calls onto stored procedures for relationships, account mentions, the activity archive,
 * lists and their members, expertise lists and several kinds of invites, as one part of the
 * partial Database class. Each method gets its own connection from getConnection and builds a
 * StoredProcedure command with named parameters. It then runs the command for effect, maps one
 * row, or maps every row through shared row mappers such as getListRow. No state is kept between
 * calls. SqlExceptions are replaced with the result of wrap(ex), except in ListListsByActivityId,
 * and the paged list queries read a total count from a second result set.
 */
namespace Pulse.Data {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Cryptography;
    using Nordetra.Data;

    public partial class Database : IDatabase {

        // #Relationship CRUD

#region Relationships

        public List<RelationshipRow> ListRelationshipsByParentAccountId(Guid parentAccountId) {
            // The result list is created before the try so it can be returned after every using
            // block has closed; when the procedure yields no rows, an empty list is returned, not
            // null.
            List<RelationshipRow> idDatas = new List<RelationshipRow>();
            try {
                // The connection, command and reader are each disposed at the end of their using
                // block, in reverse order, whether the loop finishes or an exception escapes.
                using (SqlConnection conn = this.getConnection()) {
                    // The first argument is a stored procedure name, not SQL text;
                    // CommandType.StoredProcedure on the next line makes SqlClient call it by name
                    // and bind parameters by their @ names.
                    using (SqlCommand cmd = new SqlCommand("Relationship_List_ByParentAccountId", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ParentAccountId", parentAccountId);
                        // getRelationshipRow reads from the reader's current row, so it is called
                        // only after Read has returned true.
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                idDatas.Add(this.getRelationshipRow(reader));
                            }
                        }
                    }
                }
                // The return sits after the using blocks, so the connection is already disposed
                // when the list reaches the caller.
                return idDatas;
            } catch (SqlException ex) {
                // Only SqlException is caught, and the exception built by wrap is thrown in its
                // place; any other exception type, such as one raised while mapping a row, leaves
                // the method unchanged.
                throw wrap(ex);
            }
        }

        public List<RelationshipRow> ListRelationshipsByChildAccountId(Guid childAccountId) {
            List<RelationshipRow> idDatas = new List<RelationshipRow>();
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("Relationship_List_ByChildAccountId", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // AddWithValue infers the SQL type from the CLR type, so the Guid is sent
                        // as a uniqueidentifier.
                        cmd.Parameters.AddWithValue("@ChildAccountId", childAccountId);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                idDatas.Add(this.getRelationshipRow(reader));
                            }
                        }
                    }
                }
                return idDatas;
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

#endregion
        // #AccountMention CRUD

#region AccountMentions

        public void CreateAccountMention(AccountMentionRow mention){
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("AccountMention_Create", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The caller supplies the mention's Id, so the key is chosen in code
                        // before the insert, and nothing is read back from the database.
                        cmd.Parameters.AddWithValue("@Id", mention.Id);
                        cmd.Parameters.AddWithValue("@ActivityId", mention.ActivityId);
                        cmd.Parameters.AddWithValue("@AccountId", mention.AccountId);
                        // The affected-row count from ExecuteNonQuery is ignored, so a procedure
                        // call that inserts nothing still returns normally.
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch(SqlException ex){
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletes by id alone; the row count is not checked, so an id that does not exist raises
        /// no error.
        /// </summary>
        public void DeleteAccountMention(Guid id) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("AccountMention_Delete", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        public AccountMentionRow GetAccountMention(Guid id) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("AccountMention_Get", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            // Only the first row is mapped, and any further rows are ignored; no
                            // row yields null rather than an exception, so callers must check for
                            // null.
                            if (reader.Read()) {
                                // Returning from inside the using blocks still disposes the
                                // reader, command and connection before control reaches the
                                // caller.
                                return this.getAccountMentionRow(reader);
                            }
                            return null;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Runs the archive procedure.
        /// </summary>
        /// <param name="maxMessageAgeInSeconds">Indicates the number of seconds ago that a message must have been posted 
        /// before being eligible for archive.</param>
        public void RunArchive(int maxMessageAgeInSeconds) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("Archive_All_Activity", conn)) {
                        // Raises the timeout for this one command:
                        // TimeSpan.FromMinutes(5).TotalSeconds is 300.0, cast to 300 seconds,
                        // against SqlCommand's default of 30. The archive call may therefore run
                        // up to five minutes before SqlClient aborts it, and the resulting
                        // SqlException is wrapped below.
                        cmd.CommandTimeout = (int)TimeSpan.FromMinutes(5).TotalSeconds;
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The threshold is passed as a plain int in seconds; for example, 86400
                        // asks for activity posted at least one day ago.
                        cmd.Parameters.AddWithValue("@secondsOld", maxMessageAgeInSeconds);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #List CRUD

#region Lists

        public void CreateList(ListRow list) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using(SqlCommand cmd = new SqlCommand("List_Create", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The list's own Id travels as @ListId and its feed as @FeedId; both come
                        // from the caller, so the ListRow must already carry its new Id.
                        cmd.Parameters.AddWithValue("@FeedId", list.FeedId);
                        cmd.Parameters.AddWithValue("@ListId", list.Id);
                        cmd.Parameters.AddWithValue("@Name", list.Name);
                        // A parameter whose value is null is not sent, and SQL Server then rejects
                        // the call for a missing parameter, so a null Description becomes
                        // DBNull.Value. The (object) cast gives the ?? operator a common type for
                        // string and DBNull.
                        cmd.Parameters.AddWithValue("@Description", (object)list.Description ?? DBNull.Value);

                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Sends only Id, Name and Description; FeedId is not passed, so changing it on the ListRow
        /// has no effect through this call.
        /// </summary>
        public void UpdateList(ListRow list) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using(SqlCommand cmd = new SqlCommand("List_Update", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", list.Id);
                        cmd.Parameters.AddWithValue("@Name", list.Name);
                        // Same null-to-DBNull substitution as in CreateList, so a null Description
                        // reaches the procedure as SQL NULL.
                        cmd.Parameters.AddWithValue("@Description", (object)list.Description ?? DBNull.Value);

                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Only list.Id is read from the row, so a ListRow holding just the id is enough for a
        /// delete.
        /// </summary>
        public void DeleteList(ListRow list) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Delete", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", list.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #List Filter

#region Lists Filters
        public void AddListFeedFilterMember(ListFeedFilterMemberRow member) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Add_FeedFilter", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The membership row's own Id is sent as @MemberId, alongside the list and
                        // feed filter it links.
                        cmd.Parameters.AddWithValue("@MemberId", member.Id);
                        cmd.Parameters.AddWithValue("@ListId", member.ListId);
                        cmd.Parameters.AddWithValue("@FeedFilterId", member.FeedFilterId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Uses the list id and the filter's FeedFilterId; nothing else on the SearchFeedFilterRow
        /// is read.
        /// </summary>
        public void DeleteListFeedFilterMember(Guid listId, SearchFeedFilterRow member) {
            this.deleteListFeedFilterMember(listId, member.FeedFilterId);
        }

        /// <summary>
        /// The member's own Id is not sent, so the delete is keyed by the (ListId, FeedFilterId)
        /// pair rather than by the membership row's identity.
        /// </summary>
        public void DeleteListFeedFilterMember(ListFeedFilterMemberRow member) {
            this.deleteListFeedFilterMember(member.ListId, member.FeedFilterId);
        }

        /// <summary>
        /// Shared body for both public overloads, so both reach List_Delete_FeedFilter with the
        /// same two parameters.
        /// </summary>
        private void deleteListFeedFilterMember(Guid listId, Guid feedFilterId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Delete_FeedFilter", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", listId);
                        cmd.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Only the feed filter id is sent, with no list id, so the delete is keyed on the filter
        /// alone rather than on one list-filter pair.
        /// </summary>
        public void DeleteAllListFeedFilterMember(Guid feedFilterId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Delete_FeedFilter_All", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #List Activity
#region Lists Activities
        public bool ContainsListActivityMember(Guid listId, Guid activityId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Contains_Activity", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", listId);
                        cmd.Parameters.AddWithValue("@ActivityId", activityId);
                        // ExecuteScalar returns the first column of the first row as object, and
                        // the unboxing cast needs that value to be a non-null int. Any positive
                        // value counts as contained, so 0 gives false and 2 gives true.
                        return (int)cmd.ExecuteScalar() > 0;
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Maps every list linked to the activity through getListRow and returns an empty list when
        /// none match.
        /// </summary>
        public List<ListRow> ListListsByActivityId(Guid activityId) {
            // There is no try/catch in this method, so a SqlException raised here reaches the
            // caller as it is rather than through wrap.
            using (SqlConnection conn = this.getConnection()) {
                using (SqlCommand cmd = new SqlCommand("List_List_By_ActivityId", conn)) {
                    // The list is created inside the command block and returned from within the
                    // reader block; the disposals still run on the way out.
                    List<ListRow> lists = new List<ListRow>();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ActivityId", activityId);
                    using (SqlDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            lists.Add(this.getListRow(reader));
                        }
                        return lists;
                    }
                }
            }
        }

        public bool ContainsListActivityMember(string listName, Guid activityId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Contains_Activity_ByListName", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListName", listName);
                        cmd.Parameters.AddWithValue("@ActivityId", activityId);
                        return (int)cmd.ExecuteScalar() > 0;
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        public void AddListActivityMember(ListActivityMemberRow member) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Add_Activity", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The membership gets the caller-chosen member.Id, whereas
                        // DeleteListActivityMember deletes by ListId and ActivityId without
                        // sending that id.
                        cmd.Parameters.AddWithValue("@MemberId", member.Id);
                        cmd.Parameters.AddWithValue("@ListId", member.ListId);
                        cmd.Parameters.AddWithValue("@ActivityId", member.ActivityId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletion is keyed by the (ListId, ActivityId) pair; member.Id is not sent.
        /// </summary>
        public void DeleteListActivityMember(ListActivityMemberRow member) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Delete_Activity", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", member.ListId);
                        cmd.Parameters.AddWithValue("@ActivityId", member.ActivityId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #List Get
#region Lists Get

        public List<ListRow> ListLists(Guid currentAccountId, out int rowsTotal, 
            string view = "all", int? pagingSize = null, int? currentPage = null) {
            try {
                // An out parameter must be assigned before every normal return; setting it to 0
                // first also makes 0 the result when no count comes back.
                rowsTotal = 0;
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        // view defaults to "all" and is passed through unchecked; the procedure
                        // decides which values it accepts.
                        cmd.Parameters.AddWithValue("@view", view);
                        // Paging is all or nothing. Both parameters are added only when pagingSize
                        // has a value, and then currentPage must have one too, because
                        // currentPage.Value throws InvalidOperationException on null, which the
                        // SqlException catch does not handle. With pagingSize null, neither
                        // parameter is sent.
                        if (pagingSize != null) {
                            cmd.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                            cmd.Parameters.AddWithValue("@currentPage", currentPage.Value);
                        }
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListRow> lists = new List<ListRow>();
                            while (reader.Read()) {
                                lists.Add(this.getListRow(reader));
                            }
                            // The count arrives as a second result set after the list rows; with
                            // no second set, or no row in it, rowsTotal stays 0. The cast needs
                            // the first column to be an int. For example, a page might hold 20
                            // lists while rowsTotal reports 57.
                            if (reader.NextResult()) {
                                if (reader.Read()) {
                                    rowsTotal = (int)reader[0];
                                }
                            }
                            return lists;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same flow as ListLists with no account or view filter; only the paging parameters may be
        /// sent.
        /// </summary>
        public List<ListRow> ListListsAll(out int rowsTotal, int? pagingSize = null,
            int? currentPage = null) {
            try {
                rowsTotal = 0;
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List_All", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // As in ListLists, a non-null pagingSize with a null currentPage throws
                        // before the query runs.
                        if (pagingSize != null) {
                            cmd.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                            cmd.Parameters.AddWithValue("@currentPage", currentPage.Value);
                        }
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListRow> lists = new List<ListRow>();
                            while (reader.Read()) {
                                lists.Add(this.getListRow(reader));
                            }
                            // Same count-from-second-result-set step as ListLists, with rowsTotal
                            // left at 0 when the count is absent.
                            if (reader.NextResult()) {
                                if (reader.Read()) {
                                    rowsTotal = (int)reader[0];
                                }
                            }
                            return lists;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
    
        /// <summary>
        /// Like ListLists, but the account filter is fixed by the List_List_ByFollowedByMe
        /// procedure instead of being chosen with a view string.
        /// </summary>
        public List<ListRow> ListListsByFollowedByMe(Guid currentAccountId, out int rowsTotal, 
            int? pagingSize = null, int? currentPage = null) {
            try {
                rowsTotal = 0;
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List_ByFollowedByMe", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                        if (pagingSize != null) {
                            cmd.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                            cmd.Parameters.AddWithValue("@currentPage", currentPage.Value);
                        }
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListRow> lists = new List<ListRow>();
                            while (reader.Read()) {
                                lists.Add(this.getListRow(reader));
                            }
                            if (reader.NextResult()) {
                                if (reader.Read()) {
                                    rowsTotal = (int)reader[0];
                                }
                            }
                            return lists;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// One of three unfiltered sort variants, with ListListsByMostFollowed and ListListsByNew;
        /// they differ from ListListsAll only in the procedure called, and the ordering lives in
        /// that procedure.
        /// </summary>
        public List<ListRow> ListListsByMostActive(out int rowsTotal, 
            int? pagingSize = null, int? currentPage = null) {
            try {
                rowsTotal = 0;
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List_ByMostActive", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (pagingSize != null) {
                            cmd.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                            cmd.Parameters.AddWithValue("@currentPage", currentPage.Value);
                        }
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListRow> lists = new List<ListRow>();
                            while (reader.Read()) {
                                lists.Add(this.getListRow(reader));
                            }
                            if (reader.NextResult()) {
                                if (reader.Read()) {
                                    rowsTotal = (int)reader[0];
                                }
                            }
                            return lists;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same shape as ListListsByMostActive, calling List_List_ByMostFollowed.
        /// </summary>
        public List<ListRow> ListListsByMostFollowed(out int rowsTotal, 
            int? pagingSize = null, int? currentPage = null) {
            try {
                rowsTotal = 0;
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List_ByMostFollowed", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (pagingSize != null) {
                            cmd.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                            cmd.Parameters.AddWithValue("@currentPage", currentPage.Value);
                        }
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListRow> lists = new List<ListRow>();
                            while (reader.Read()) {
                                lists.Add(this.getListRow(reader));
                            }
                            if (reader.NextResult()) {
                                if (reader.Read()) {
                                    rowsTotal = (int)reader[0];
                                }
                            }
                            return lists;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same shape again, calling List_List_ByNew; paging and the total count behave as in
        /// ListLists.
        /// </summary>
        public List<ListRow> ListListsByNew(out int rowsTotal, 
            int? pagingSize = null, int? currentPage = null) {
            try {
                rowsTotal = 0;
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List_ByNew", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (pagingSize != null) {
                            cmd.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                            cmd.Parameters.AddWithValue("@currentPage", currentPage.Value);
                        }
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListRow> lists = new List<ListRow>();
                            while (reader.Read()) {
                                lists.Add(this.getListRow(reader));
                            }
                            if (reader.NextResult()) {
                                if (reader.Read()) {
                                    rowsTotal = (int)reader[0];
                                }
                            }
                            return lists;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Single-row lookup by id: the first row is mapped through getListRow, and null is
        /// returned when the procedure yields nothing.
        /// </summary>
        public ListRow GetList(Guid listId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using(SqlCommand cmd = new SqlCommand("List_Get", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", listId);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                return this.getListRow(reader);
                            }
                            return null;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Looks a list up by name; if several rows come back, only the first is mapped, and no row
        /// gives null.
        /// </summary>
        public ListRow GetListByName(string name) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Get_ByName", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Name", name);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                return this.getListRow(reader);
                            }
                            return null;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // # Expertise

#region Expertise

        public ListRow GetListExpertiseByAccount(Guid accountId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_Get_Expertise_ByAccount", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                // Mapped with the general getListRow, not the getListExpertiseRow
                                // mapper used by ListListExpertiseByAccount, so the result is a
                                // plain ListRow.
                                var list = this.getListRow(reader);

                                return list;
                            }
                            return null;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Returns every expertise row for the account through getListExpertiseRow, or an empty
        /// list, not null, when there are none.
        /// </summary>
        public List<ListExpertiseRow> ListListExpertiseByAccount(Guid accountId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_List_Expertise_ByAccount", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            List<ListExpertiseRow> experts = new List<ListExpertiseRow>();
                            while (reader.Read()) {
                                experts.Add(this.getListExpertiseRow(reader));
                            }
                            return experts;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

#endregion

#region List Sub Entities
        /// <summary>
        /// Only listRow.Id is read from the argument.
        /// </summary>
        public List<object> GetListMembers(ListRow listRow) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("List_GetMembers", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ListId", listRow.Id);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            // The result mixes three row kinds in one List<object>: feed filter
                            // memberships first, then activity memberships, then rows from
                            // getSearchFeedFilterRow, each block in result-set order. Callers must
                            // test each element's type to tell them apart.
                            List<object> members = new List<object>();
                            while (reader.Read()) {
                                members.Add(this.getListFeedFilterMemberRow(reader));
                            }
                            // Each NextResult moves to the next result set; the loops must keep
                            // this order because result sets are read strictly forward and each
                            // mapper expects the columns of its own set.
                            reader.NextResult();
                            while (reader.Read()) {
                                members.Add(this.getListActivityMemberRow(reader));
                            }
                            reader.NextResult();
                            while (reader.Read()) {
                                members.Add(this.getSearchFeedFilterRow(reader));
                            }
                            return members;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #Activity Invite CRUD

#region ActivityInvites

        public void CreateActivityInvite(Guid id, Guid activityId, Guid createdByAccountId, Guid accountId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("ActivityInvite_Create", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // All four ids, the invite's own Id among them, come from the caller and
                        // are sent unchanged.
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@ActivityId", activityId);
                        cmd.Parameters.AddWithValue("@CreatedByAccountId", createdByAccountId);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        public void AcceptActivityInvite(Guid id) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("ActivityInvite_Accept", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        // ExecuteNonQuery returns the number of rows the procedure affected, and
                        // anything other than exactly 1 throws ItemNotFoundException. An unknown
                        // id (0 rows) fails, as would a count of 2 or the -1 produced under SET
                        // NOCOUNT ON. ItemNotFoundException is not a SqlException, so the catch
                        // below lets it through unwrapped.
                        if (cmd.ExecuteNonQuery() != 1) {
                            throw new ItemNotFoundException();
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Calls the Invite_Delete procedure by id alone; unlike AcceptActivityInvite, the
        /// affected-row count is not checked, so an unknown id returns normally.
        /// </summary>
        public void DeleteActivityInvite(Guid id) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("Invite_Delete", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        public ActivityInviteRow GetActivityInvite(Guid id) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("ActivityInvite_Get", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                // First row only, mapped with getActivityInviteRow; null is
                                // returned when no row matches the id.
                                return this.getActivityInviteRow(reader);
                            }
                            return null;
                        }
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }

        public List<ActivityInviteRow> ListActivityInvitesByAccountId(Guid accountId) {
            // Created before the try, as in the relationship lists, so an account with no invites
            // gets an empty list.
            List<ActivityInviteRow> idDatas = new List<ActivityInviteRow>();
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("ActivityInvite_List_ByAccountId", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                idDatas.Add(this.getActivityInviteRow(reader));
                            }
                        }
                    }
                }
                return idDatas;
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }


        public List<ActivityInviteRow> ListActivityInvitesByActivityId(Guid ActivityId) {
            List<ActivityInviteRow> idDatas = new List<ActivityInviteRow>();
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("ActivityInvite_List_ByActivityId", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ActivityId", ActivityId);
                        using (SqlDataReader reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                idDatas.Add(this.getActivityInviteRow(reader));
                            }
                        }
                    }
                }
                return idDatas;
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #List Invite CRUD

#region ListInvites
        public void CreateListInvite(Guid id, Guid referencedListId, Guid createdByAccountId, Guid accountId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("ListInvite_Create", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Same four-id shape as CreateActivityInvite, with the referenced list's
                        // id in place of the activity id.
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@ReferencedListId", referencedListId);
                        cmd.Parameters.AddWithValue("@CreatedByAccountId", createdByAccountId);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #Account Invite CRUD

#region AccountInvite
        public void CreateAccountInvite(Guid id, Guid referencedAccountId, Guid createdByAccountId, Guid accountId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("AccountInvite_Create", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        // Parameters are added in a different order from the method's arguments;
                        // for a stored procedure SqlClient binds them by name, so the order here
                        // does not matter.
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.Parameters.AddWithValue("@CreatedByAccountId", createdByAccountId);
                        cmd.Parameters.AddWithValue("@ReferencedAccountId", referencedAccountId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion

        // #Page Invite CRUD

#region PageInvites
        public void CreatePageInvite(Guid id, Guid pageId, Guid createdByAccountId, Guid accountId) {
            try {
                using (SqlConnection conn = this.getConnection()) {
                    using (SqlCommand cmd = new SqlCommand("PageInvite_Create", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        // Same four-id shape as the other invite creators, with the page id as the
                        // referenced item; the row count is not checked.
                        cmd.Parameters.AddWithValue("@PageId", pageId);
                        cmd.Parameters.AddWithValue("@CreatedByAccountId", createdByAccountId);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        cmd.ExecuteNonQuery();
                    }
                }
            } catch (SqlException ex) {
                throw wrap(ex);
            }
        }
#endregion
    }
}
