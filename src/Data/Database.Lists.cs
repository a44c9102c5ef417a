/*
 * Wraps SQL Server stored procedures for lists and followers, account statistics, notifications
 * and notification settings, as one part of the partial Database class. Each method gets its own
 * connection from getConnection and builds a StoredProcedure SqlCommand whose parameters are bound
 * with AddWithValue. Connection, command and reader are disposed by nested using blocks, so no
 * state carries from one call to the next. Rows are mapped by helpers such as getListRow,
 * getAccountRow and getNotificationQueryResults while the reader is still open. Any SqlException
 * is replaced by whatever wrap returns, and two update methods also throw ItemNotFoundException
 * when no row is affected.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Data;

using Pulse;

using Nordetra.Data;

namespace Pulse.Data
{
	public partial class Database
	{
        #region Lists

        /// <summary>
        /// Runs User_List_Followers_ByAccountId and maps each row with getAccountRow. The list is
        /// typed as object, so callers must cast the elements. No matching rows give an empty list,
        /// never null.
        /// </summary>
        public List<object> ListUserFollowersByAccountId(Guid accountId) 
        {
            try
            {
                var results = new List<object>();

                // Open is never called here, and ExecuteReader throws on a closed connection, so
                // getConnection must hand back a connection that is already open.
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("User_List_Followers_ByAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // Every row the procedure returns is mapped in the order the reader
                            // yields it; nothing is filtered or deduplicated on this side.
                            while (reader.Read())
                                results.Add(getAccountRow(reader));
                        }
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught. What wrap returns is thrown in its place, and any
                // other exception type leaves the method unchanged.
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same pattern as the account-based lookup, but rows go through getUserRow into a typed
        /// UserRow list, so callers need no cast.
        /// </summary>
        public List<UserRow> ListUserFollowersByActivityId(Guid activityId)
        {
            try
            {
                var results = new List<UserRow>();

                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("User_List_Followers_ByActivityId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@ActivityId", activityId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                results.Add(getUserRow(reader));
                        }
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
		
		/// <summary>
		/// The affected-row count is ignored, so clearing a list that has no children finishes
		/// quietly without an exception.
		/// </summary>
		public void ClearListChildren(Guid listId)
		{
			try
			{
				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("List_Clear_Children", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@ListId", listId);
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
		/// Re-parents a list. A null listParentId is sent as SQL NULL, which detaches the list from
		/// any parent.
		/// </summary>
		public void SetListParent(Guid listId, Guid? listParentId)
		{
			try
			{
				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("List_SetParent", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@ListId", listId);
						// The cast to object gives both branches of the conditional a common type,
						// because Guid and DBNull have no common type otherwise. For example, null
						// gives DBNull.Value and a value gives the boxed Guid.
						cmd.Parameters.AddWithValue("@ParentListId", listParentId.HasValue ? listParentId.Value : (object)DBNull.Value);

						// ExecuteNonQuery returns the number of rows affected, so 0 means no row
						// was updated. ItemNotFoundException is not a SqlException, so it passes
						// the catch below without being wrapped. A result of -1, which SQL Server
						// reports when row counts are suppressed, is not treated as zero.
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
		/// Returns the parent as a ListRow, or null when the procedure yields no row. Only the
		/// first row is read, even if the procedure yields more.
		/// </summary>
		public ListRow GetListParent(Guid listId)
		{
			try
			{
				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("List_GetParent", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@ListId", listId);

						using (var reader = cmd.ExecuteReader())
						{
                            if (reader.Read())
								return getListRow(reader);
							// Returning from inside the using blocks still disposes the reader,
							// the command and the connection, in that order.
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
		/// Unlike its neighbours, results is created before the try and returned after it. The
		/// outcome is the same, because the catch always throws and so the return is reached only
		/// on success.
		/// </summary>
		public List<ListRow> ListListChildren(Guid listId)
		{
			var results = new List<ListRow>();

			try
			{
				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("List_List_Children", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@ListId", listId);

						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								results.Add(getListRow(reader));
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}

			return results;
		}

        /// <summary>
        /// Lists followed by the given account, each row mapped with getListRow. An empty result
        /// gives an empty list.
        /// </summary>
        public List<ListRow> ListListFollowersByAccountId(Guid accountId)
        {
            try
            {
                var results = new List<ListRow>();

                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("List_List_Followers_ByAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                results.Add(getListRow(reader));
                        }
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

		/// <summary>
		/// Looks up lists by a feed filter id and maps each row with getListRow, the same way as
		/// the account-based variant.
		/// </summary>
		public List<ListRow> ListListFollowersByFeedFilterId(Guid feedFilterId)
		{
			try
			{
				var results = new List<ListRow>();

				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("List_List_Followers_ByFeedFilterId", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								results.Add(getListRow(reader));
						}
					}
				}

				return results;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Turns the words into indexes first, then passes at most ten of them as separate
		/// positional parameters to List_List_Followers_ByWords.
		/// </summary>
		public List<ListRow> ListListFollowersByWords(string[] words)
		{
			try
			{
				var results = new List<ListRow>();

				using (var conn = getConnection())
				{
					// The indexes are computed before the command is built. Entries past the tenth
					// are never sent, so they have no effect on the query.
					var indexes = getWordIndexes(words);

					using (var cmd = new SqlCommand("List_List_Followers_ByWords", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						// Each slot gets the index at its position or SQL NULL. For example, with
						// three indexes, @Word1 to @Word3 carry indexes[0] to indexes[2], and
						// @Word4 to @Word10 are DBNull.
						cmd.Parameters.AddWithValue("@Word1", indexes.Count > 0 ? indexes[0] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word2", indexes.Count > 1 ? indexes[1] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word3", indexes.Count > 2 ? indexes[2] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word4", indexes.Count > 3 ? indexes[3] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word5", indexes.Count > 4 ? indexes[4] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word6", indexes.Count > 5 ? indexes[5] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word7", indexes.Count > 6 ? indexes[6] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word8", indexes.Count > 7 ? indexes[7] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word9", indexes.Count > 8 ? indexes[8] : (object)DBNull.Value);
						cmd.Parameters.AddWithValue("@Word10", indexes.Count > 9 ? indexes[9] : (object)DBNull.Value);

						// The reader is opened only after all ten parameters are bound, because
						// the procedure is called with the full set every time.
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								results.Add(getListRow(reader));
						}
					}
				}

				return results;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

        /// <summary>
        /// Maps each row with getSystemFollowingRow into SystemFollowingRow objects. No rows give
        /// an empty list.
        /// </summary>
        public List<SystemFollowingRow> ListSystemFollowersByAccountId(Guid accountId)
        {
            try
            {
                var results = new List<SystemFollowingRow>();

                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("System_List_Followers_ByAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                results.Add(getSystemFollowingRow(reader));
                        }
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        
        /// <summary>
        /// The same account and ownFeed parameters go to one of two procedures. Which one is used
        /// depends only on systemPages.
        /// </summary>
        public List<PageRow> ListPageFollowingByAccountId(Guid accountId, bool ownFeed, bool? systemPages = null)
        {
            try
            {
                var results = new List<PageRow>();

                using (var conn = getConnection())
                {
                    // A null or false systemPages selects Page_List_Following_ByAccountId, and
                    // only an explicit true selects SystemPage_List_Following_ByAccountId. The
                    // default argument therefore behaves like false.
                    using (var cmd = new SqlCommand((!systemPages.HasValue || systemPages.Value == false) ? "Page_List_Following_ByAccountId" : "SystemPage_List_Following_ByAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);
                        // ownFeed is forwarded unchanged as a boolean parameter. Any filtering it
                        // causes happens inside the procedure.
                        cmd.Parameters.AddWithValue("@OwnFeed", ownFeed);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                results.Add(getPageRow(reader));
                        }
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        /// <summary>
        /// Same mapping as the following query, through getPageRow, but against
        /// Page_List_Followers_ByAccountId with only the account id.
        /// </summary>
        public List<PageRow> ListPageFollowersByAccountId(Guid accountId)
        {
            try
            {
                var results = new List<PageRow>();

                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Page_List_Followers_ByAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                results.Add(getPageRow(reader));
                        }
                    }
                }

                return results;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

		/// <summary>
		/// Returns account rows from getAccountRow in a list typed as object, like the other
		/// user-follower lookups, so callers cast each element.
		/// </summary>
		public List<object> ListUserFollowersByPageId(Guid pageId)
		{
			try
			{
				var results = new List<object>();

				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("User_List_Followers_ByPageId", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@PageId", pageId);

						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								results.Add(getAccountRow(reader));
						}
					}
				}

				return results;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Maps each row returned for the page with getListRow. No rows give an empty list.
		/// </summary>
		public List<ListRow> ListListFollowersByPageId(Guid pageId)
		{
			try
			{
				var results = new List<ListRow>();

				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("List_List_Followers_ByPageId", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@PageId", pageId);

						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								results.Add(getListRow(reader));
						}
					}
				}

				return results;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		public List<object> ListUserFollowersByListId(Guid listId)
		{
			try
			{
				var results = new List<object>();

				using (var conn = getConnection())
				{
					using (var cmd = new SqlCommand("User_List_Followers_ByList", conn))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@ListId", listId);

						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
								results.Add(getAccountRow(reader));
						}
					}
				}

				return results;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}
                
        #endregion

        #region AccountStats

        /// <summary>
        /// The caller supplies both the new stats id and the owning account id. Nothing is read
        /// back, and the affected-row count is not checked.
        /// </summary>
        public void CreateAccountStats(Guid id, Guid accountId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("AccountStats_Create", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@AccountId", accountId);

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
        /// Sends every counter of the row to AccountStats_Add and returns the row the procedure
        /// yields, rebuilt by AccountStatsRow.CreateFrom. It returns null when the procedure yields
        /// no row.
        /// </summary>
        public AccountStatsRow AccountStatsAdd(AccountStatsRow row)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("AccountStats_Add", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Only AccountId identifies the target: the row's own Id is not sent, so
                        // two rows with the same AccountId reach the procedure the same way.
                        cmd.Parameters.AddWithValue("@AccountId", row.AccountId);

                        cmd.Parameters.AddWithValue("@TotalComments", row.TotalComments);
                        cmd.Parameters.AddWithValue("@TotalCommented", row.TotalCommented);
                        cmd.Parameters.AddWithValue("@TotalFirstFollows", row.TotalFirstFollows);
                        cmd.Parameters.AddWithValue("@TotalFollows", row.TotalFollows);
                        cmd.Parameters.AddWithValue("@TotalFollowed", row.TotalFollowed);
                        cmd.Parameters.AddWithValue("@TotalLikes", row.TotalLikes);
                        cmd.Parameters.AddWithValue("@TotalLiked", row.TotalLiked);
                        cmd.Parameters.AddWithValue("@TotalPosts", row.TotalPosts);
                        cmd.Parameters.AddWithValue("@TotalUnfollows", row.TotalUnfollows);
                        cmd.Parameters.AddWithValue("@TotalUnfollowed", row.TotalUnfollowed);
                        cmd.Parameters.AddWithValue("@TotalWords", row.TotalWords);
                        cmd.Parameters.AddWithValue("@TotalQuestions", row.TotalQuestions);
                        cmd.Parameters.AddWithValue("@TotalAnswers", row.TotalAnswers);
                        cmd.Parameters.AddWithValue("@TotalVotes", row.TotalVotes);
                        cmd.Parameters.AddWithValue("@TotalVoted", row.TotalVoted);

                        // ExecuteReader is used, not ExecuteNonQuery, because the result row is
                        // read back. Only the first row is turned into an AccountStatsRow.
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                                return AccountStatsRow.CreateFrom(reader);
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
        /// Returns the first stats row for the account, or null when there is none.
        /// </summary>
        public AccountStatsRow GetAccountStatsByAccountId(Guid accountId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("AccountStats_Get_ByAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@AccountId", accountId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                                return AccountStatsRow.CreateFrom(reader);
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

        #endregion

        #region Notifications

        /// <summary>
        /// Adds the notification to the database.
        /// </summary>
        /// <param name="row">containes all the information for the notifications (see NotificationRow)</param>
        public void CreateNotification(NotificationRow row)
        {
            // The caller must set Id, because no id is generated here and nothing is read back
            // after the insert.
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Create", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@id", row.Id);
                        cmd.Parameters.AddWithValue("@isRead", row.IsRead);
                        cmd.Parameters.AddWithValue("@ownerAccountId", row.OwnerAccountId);
                        cmd.Parameters.AddWithValue("@notificationType", row.NotificationType);
                        // When a nullable Guid has a value, boxing it stores the plain Guid, so
                        // the parameter gets a Guid. When it has no value, DBNull makes the column
                        // SQL NULL. The same rule applies to the next three referenced ids.
                        cmd.Parameters.AddWithValue("@referencedActivityId", row.ReferencedActivityId.HasValue ? row.ReferencedActivityId : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@referencedAccountId", row.ReferencedAccountId.HasValue ? row.ReferencedAccountId : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@referencedPageId", row.ReferencedPageId.HasValue ? row.ReferencedPageId : (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@referencedListId", row.ReferencedListId.HasValue ? row.ReferencedListId : (object)DBNull.Value);
                        // CreatedByAccountId and ClientId are sent as they are, with no null
                        // handling, unlike the referenced ids above.
                        cmd.Parameters.AddWithValue("@CreatedByAccountId", row.CreatedByAccountId);
                        cmd.Parameters.AddWithValue("@ClientId", row.ClientId);
                        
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
        /// Reads one notification through getNotificationRow. A missing id gives null, not an
        /// exception.
        /// </summary>
        public NotificationRow GetNotification(Guid notificationId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Get", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        cmd.Parameters.AddWithValue("@id", notificationId);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                                return getNotificationRow(reader);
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
        /// Clears all notifications for the specified user.
        /// </summary>
        /// <param name="ownerAccountId">Account id used as notification owner</param>
        public void ClearNotificationsByUser(Guid ownerAccountId, bool isRead = true)
        {
            // Sends isRead, which defaults to true, along with the owner id. The affected-row
            // count is ignored, so an owner with no notifications does not cause an error.
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Clear_ByOwnerId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerAccountId);
                        cmd.Parameters.AddWithValue("@IsRead", isRead);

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
        /// Works on a single notification and checks the owner id too, so an id that belongs to
        /// another owner affects no row.
        /// </summary>
        public void ClearNotification(Guid ownerAccountId, Guid id, bool isRead = true)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Clear_ById", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerAccountId);
                        cmd.Parameters.AddWithValue("@Id", id);
                        cmd.Parameters.AddWithValue("@IsRead", isRead);

                        // Zero affected rows becomes ItemNotFoundException. That exception escapes
                        // the SqlException catch unwrapped, unlike the bulk clear above, which
                        // never throws for a missing row.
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
        /// Reads the single value returned by Notification_Count_By_OwnerAccountId.
        /// </summary>
        public int GetUnreadNotificationCount(Guid ownerAccountId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Count_By_OwnerAccountId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerAccountId);

                        // The scalar is unboxed directly as int, so the procedure's first column
                        // must be an int. A bigint or a missing row would make the cast throw
                        // instead of returning a number.
                        return (int)cmd.ExecuteScalar();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Passes the owner and both date bounds, and hands the reader to
        /// getNotificationQueryResults.
        /// </summary>
        public NotificationQueryResults ListNotificationsByOwnerIdInTimeRange(Guid ownerAccountId, DateTime beforeDate, DateTime afterDate)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_List_All_AfterDate_BeforeDate_ByOwnerId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerAccountId);
                        // With CommandType.StoredProcedure, SqlClient binds parameters by name, so
                        // the order these are added in does not matter.
                        cmd.Parameters.AddWithValue("@BeforeDate", beforeDate);
                        cmd.Parameters.AddWithValue("@AfterDate", afterDate);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // The helper consumes the reader before the using blocks dispose it
                            // and the connection. Any lazy enumeration of the reader after this
                            // return would find it closed.
                            return getNotificationQueryResults(reader, 10);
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
        /// Pages forward through an owner's notifications. The procedure name is chosen from the
        /// filter, and afterSequence marks where the page starts.
        /// </summary>
        public NotificationQueryResults ListRecentNotificationsByOwnerId(Guid ownerAccountId, NotificationFilter filter, int pageSize, bool? isRead, long? afterSequence = null)
        {
            try
            {
                using (var conn = getConnection())
                {
                    // The filter's enum member name is spliced into the procedure name. For a
                    // member named X, this calls Notification_List_X_After_ByOwnerId, so each
                    // filter value needs a matching stored procedure.
                    using (var cmd = new SqlCommand("Notification_List_" + filter.ToString() + "_After_ByOwnerId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerAccountId);
                        // A null afterSequence is sent as DBNull, because ADO.NET treats a null
                        // Value as no value supplied rather than as SQL NULL.
                        cmd.Parameters.AddWithValue("@AfterSequence", afterSequence ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@pageSize", pageSize);

                        // When isRead is null, @IsRead is left off entirely rather than sent as
                        // NULL. Whatever the procedure declares for a missing @IsRead then
                        // applies.
                        if(isRead.HasValue)
                        {
                            cmd.Parameters.AddWithValue("@IsRead", isRead.Value);
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            // The helper reads the results while the connection is still open;
                            // pageSize is passed only to the procedure.
                            return getNotificationQueryResults(reader, 10);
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
        /// Mirror of the forward query: it builds the _Before_ procedure name from the filter and
        /// takes a beforeSequence cursor.
        /// </summary>
        public NotificationQueryResults ListPreviousNotificationsByOwnerId(Guid ownerAccountId, NotificationFilter filter, int pageSize, bool? isRead, long? beforeSequence = null)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_List_" + filter.ToString() + "_Before_ByOwnerId", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@OwnerAccountId", ownerAccountId);
                        // A null beforeSequence becomes SQL NULL; what NULL means for the starting
                        // point is decided by the procedure.
                        cmd.Parameters.AddWithValue("@BeforeSequence", beforeSequence ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@pageSize", pageSize);

                        // As in the forward query, a null isRead removes the parameter instead of
                        // sending NULL.
                        if (isRead.HasValue)
                        {
                            cmd.Parameters.AddWithValue("@IsRead", isRead.Value);
                        }

                        using (var reader = cmd.ExecuteReader())
                        {
                            return getNotificationQueryResults(reader, 10);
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
        /// Deletes by id without checking the affected-row count, so deleting a missing
        /// notification does not throw.
        /// </summary>
        public void DeleteNotification(Guid notificationId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_Delete", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@id", notificationId);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public void MarkSuggestedFeedAsRead(Guid SuggestedFeedId, Guid AccountId)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("SuggestedFeed_MarkAsRead", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@id", SuggestedFeedId);
                        cmd.Parameters.AddWithValue("@AccountId", AccountId);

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
        /// Despite the method's name, isRead is forwarded as given, so passing false sets the
        /// notification back to unread. A missing id does not throw.
        /// </summary>
        public void MarkNotificationAsRead(Guid notificationId, bool isRead)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("Notification_MarkAsRead", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@id", notificationId);
                        cmd.Parameters.AddWithValue("@isRead", isRead);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
         
        #endregion

        #region NotificationSettings

        /// <summary>
        /// Binds the id, the account id and all thirteen Disabled flags. Each flag is a separate
        /// column value, and nothing is read back.
        /// </summary>
        public void CreateNotificationSetting(NotificationSettingRow row)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("NotificationSetting_Create", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", row.Id);
                        cmd.Parameters.AddWithValue("@AccountId", row.AccountId);
                        // The flags are sent independently, so this code never relates Disabled to
                        // the per-type flags; any combined meaning is decided elsewhere.
                        cmd.Parameters.AddWithValue("@Disabled", row.Disabled);
                        cmd.Parameters.AddWithValue("@AnswerDisabled", row.AnswerDisabled);
                        cmd.Parameters.AddWithValue("@CommentDisabled", row.CommentDisabled);
                        cmd.Parameters.AddWithValue("@LikeDisabled", row.LikeDisabled);
                        cmd.Parameters.AddWithValue("@SubscribeDisabled", row.SubscribeDisabled);
                        cmd.Parameters.AddWithValue("@PostDisabled", row.PostDisabled);
                        cmd.Parameters.AddWithValue("@MentionDisabled", row.MentionDisabled);
                        cmd.Parameters.AddWithValue("@AskDisabled", row.AskDisabled);
                        cmd.Parameters.AddWithValue("@InviteDisabled", row.InviteDisabled);
                        cmd.Parameters.AddWithValue("@DailyDigestDisabled", row.DailyDigestDisabled);
                        cmd.Parameters.AddWithValue("@TaskDisabled", row.TaskDisabled);
                        cmd.Parameters.AddWithValue("@DirectMessageDisabled", row.DirectMessageDisabled);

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
        /// Sends the same fourteen values as the create method, this time to
        /// NotificationSetting_Update, so the whole row is written each time. A missing id is not
        /// reported, because the affected-row count is ignored.
        /// </summary>
        public void UpdateNotificationSetting(NotificationSettingRow row)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("NotificationSetting_Update", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", row.Id);
                        cmd.Parameters.AddWithValue("@AccountId", row.AccountId);
                        cmd.Parameters.AddWithValue("@Disabled", row.Disabled);
                        cmd.Parameters.AddWithValue("@AnswerDisabled", row.AnswerDisabled);
                        cmd.Parameters.AddWithValue("@CommentDisabled", row.CommentDisabled);
                        cmd.Parameters.AddWithValue("@LikeDisabled", row.LikeDisabled);
                        cmd.Parameters.AddWithValue("@SubscribeDisabled", row.SubscribeDisabled);
                        cmd.Parameters.AddWithValue("@PostDisabled", row.PostDisabled);
                        cmd.Parameters.AddWithValue("@MentionDisabled", row.MentionDisabled);
                        cmd.Parameters.AddWithValue("@AskDisabled", row.AskDisabled);
                        cmd.Parameters.AddWithValue("@InviteDisabled", row.InviteDisabled);
                        cmd.Parameters.AddWithValue("@DailyDigestDisabled", row.DailyDigestDisabled);
                        cmd.Parameters.AddWithValue("@TaskDisabled", row.TaskDisabled);
                        cmd.Parameters.AddWithValue("@DirectMessageDisabled", row.DirectMessageDisabled);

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
        /// Looks the setting up by its own Id, not by account id. It returns the first row mapped
        /// by getNotificationSettingRow, or null when none exists.
        /// </summary>
        public NotificationSettingRow GetNotificationSetting(Guid id)
        {
            try
            {
                using (var conn = getConnection())
                {
                    using (var cmd = new SqlCommand("NotificationSetting_Get", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                                return getNotificationSettingRow(reader);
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

        #endregion
	}
}
