/*
 * Runs single stored procedures for page lookups and deletes, list deletes, a browsable page
 * count, paged page listings, access and activity checks, and unread notification counts per
 * client. Each method gets its own connection from getConnection and sets up one command. Reader,
 * command and connection are disposed by using blocks, including on early returns from inside
 * them. Lookups map the first row through getPageRow or return null; paged listings read rows from
 * the first result set and a total from the second; checks read one scalar. Every SqlException is
 * passed through wrap and the result thrown, while other exceptions propagate as they are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Nordetra.Data;
using Pulse.Text;

namespace Pulse.Data
{
	public partial class Database : IDatabase
	{
		#region PAGE

		/// <summary>
		/// ExecuteNonQuery returns the affected row count, and only an exact 0 is taken as a
		/// missing page. The resulting ItemNotFoundException is thrown inside the try but, not
		/// being a SqlException, is not wrapped.
		/// </summary>
		public void DeletePage(Guid pageId)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", pageId);

						if (command.ExecuteNonQuery() == 0)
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
		/// Returns the first row the procedure yields, mapped through getPageRow, or null when it
		/// yields none; any further rows are ignored. Returning from inside the using blocks still
		/// disposes the reader, command and connection.
		/// </summary>
		public PageRow GetPageByUrl(string url)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Get_ByUrl", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Url", url);

						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getPageRow(reader);
						}
					}
				}

				return null;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}
		/// <summary>
		/// Same single-row lookup as GetPageByUrl, keyed by name; null when no row comes back.
		/// </summary>
		public PageRow GetPageByName(string name)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Get_ByName", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Name", name);

						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getPageRow(reader);
						}
					}
				}

				return null;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}
		/// <summary>
		/// Same single-row lookup, keyed by email address; null when no row comes back.
		/// </summary>
		public PageRow GetPageByEmailAddress(string emailAddress)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Get_ByEmailAddress", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@EmailAddress", emailAddress);

						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getPageRow(reader);
						}
					}
				}

				return null;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}
		/// <summary>
		/// Same single-row lookup, keyed by external key.
		/// </summary>
		public PageRow GetPageByExternalKey(string externalKey)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Get_ByExternalKey", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ExternalKey", externalKey);

						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getPageRow(reader);
						}
					}
				}

				return null;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		#endregion

		#region LISTS

		/// <summary>
		/// Same rule as DeletePage: zero affected rows throws ItemNotFoundException, unwrapped.
		/// </summary>
		public void DeleteList(Guid listId)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("List_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ListId", listId);

						if (command.ExecuteNonQuery() == 0)
							throw new ItemNotFoundException();
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		#endregion

		public int GetTotalBrowsablePageCount(Guid? accountId = null, string phrase = "")
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Get_TotalBrowsablePageCount", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						if (accountId.HasValue)
							command.Parameters.AddWithValue("@AccountId", accountId.Value);

						if (phrase.Trim() != "")
						{
							command.Parameters.AddWithValue("@Phrase", phrase);
						}

						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
							{
								// The count is the first column of the first row and must be an
								// int for GetInt32; when no row comes back the method returns 0.
								return reader.GetInt32(0);
							}
						}
					}
				}
				return 0;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		public PageRow GetPage(Guid pageId, bool? ignoreDeleted = null)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", pageId);
						if (ignoreDeleted != null)
						{
							command.Parameters.AddWithValue("@IgnoreDeleted", ignoreDeleted.Value);
						}
						using (var reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getPageRow(reader);
						}
					}
				}

				return null;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Returns a list of Pages the account has access to, with their follower and update counts.
		/// </summary>
		/// <param name="accountId">Attempts to list all Pages this account has access to</param>
		/// <returns>A list of pages</returns>
		public List<PageQueryRow> ListPagesWithPermission(Guid accountId)
		{
			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_With_Permission", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@AccountId", accountId);

						using (var reader = command.ExecuteReader())
						{
							// Each PageQueryRow is built by hand from getPageRow plus the
							// Followers and Updates columns read by name, rather than through
							// getPageQueryRow. Both columns must hold non-null ints or the casts
							// throw.
							while (reader.Read())
								list.Add(new PageQueryRow(getPageRow(reader), (int)reader["Followers"], (int)reader["Updates"]));
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Paging parameters are sent only when pagingSize has a value, and then currentPage must
		/// be non-null or currentPage.Value throws InvalidOperationException. view is sent only
		/// when non-blank, and a null view throws NullReferenceException at Trim. Adding parameters
		/// before setting CommandType is harmless, because the type only matters when the command
		/// executes.
		/// </summary>
		public List<PageQueryRow> ListPages(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null, string view = "")
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

						if (view.Trim() != "")
						{
							command.Parameters.AddWithValue("@view", view);
						}

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							// The total, if any, is the first column of a second result set;
							// otherwise rowsTotal keeps the 0 set at the start.
							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Unfiltered listing with the same paging rule as ListPages: both paging parameters are
		/// sent together or not at all, and no account is passed.
		/// </summary>
		public List<PageQueryRow> ListPagesAll(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_All", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Identical to ListPagesAll except for the procedure name.
		/// </summary>
		public List<PageQueryRow> ListPagesByNew(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_ByNew", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Identical to ListPagesAll except for the procedure name.
		/// </summary>
		public List<PageQueryRow> ListPagesByMostFollowed(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_ByMostFollowed", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Identical to ListPagesAll except for the procedure name.
		/// </summary>
		public List<PageQueryRow> ListPagesByMostActive(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_ByMostActive", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		public List<PageQueryRow> ListPagesByFollowedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_ByFollowedByMe", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		public List<PageQueryRow> ListPagesByOwnedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
		{
			rowsTotal = 0;

			try
			{
				var list = new List<PageQueryRow>();

				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Page_List_ByOwnedByMe", connection))
					{
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@PagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@CurrentPage", currentPage.Value);
						}

						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageQueryRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}

				return list;
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}


		#region ACCESS RIGHTS

		/// <summary>
		/// ExecuteScalar returns the first column of the first row, or null when there are no rows.
		/// Convert.ToInt32 turns null into 0, so no row gives false, and any value above zero, such
		/// as 2, gives true. A DBNull result would instead throw InvalidCastException, unwrapped.
		/// </summary>
		public bool CanAccessFeedFilter(Guid feedFilterId, Guid accountId, int accessLevel)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("FeedFilter_Can_Account_Access", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
						command.Parameters.AddWithValue("@AccountId", accountId);
						command.Parameters.AddWithValue("@AccessLevel", accessLevel);

						return Convert.ToInt32(command.ExecuteScalar()) > 0;
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Same scalar-to-bool rule as CanAccessFeedFilter, keyed by feed instead of feed filter.
		/// </summary>
		public bool CanAccessFeed(Guid feedId, Guid accountId, int accessLevel)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Feed_Can_Account_Access", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@FeedId", feedId);
						command.Parameters.AddWithValue("@AccountId", accountId);
						command.Parameters.AddWithValue("@AccessLevel", accessLevel);

						return Convert.ToInt32(command.ExecuteScalar()) > 0;
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Returns the scalar as an int with no comparison. With no row, Convert.ToInt32(null)
		/// yields 0, so an empty result and a returned level of 0 look the same to callers.
		/// </summary>
		public int GetFeedAccountAccessLevel(Guid feedId, Guid accountId)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Feed_Get_Account_AccessLevel", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@FeedId", feedId);
						command.Parameters.AddWithValue("@AccountId", accountId);

						return Convert.ToInt32(command.ExecuteScalar());
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Same scalar rule: true only for a value above zero.
		/// </summary>
		public bool AccountIsInGroup(Guid accountId, Guid groupId)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Account_Is_In_Group", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@AccountId", accountId);
						command.Parameters.AddWithValue("@GroupId", groupId);

						return Convert.ToInt32(command.ExecuteScalar()) > 0;
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		/// <summary>
		/// Same scalar rule: true only for a value above zero.
		/// </summary>
		public bool AccountLikesActivity(Guid accountId, Guid activityId)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Account_Likes_Activity", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@AccountId", accountId);
						command.Parameters.AddWithValue("@ActivityId", activityId);

						return Convert.ToInt32(command.ExecuteScalar()) > 0;
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		public bool AccountVotedOnActivity(Guid accountId, Guid activityId, bool isUp)
		{
			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Account_VotedOn_Activity", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@AccountId", accountId);
						command.Parameters.AddWithValue("@ActivityId", activityId);
						command.Parameters.AddWithValue("@IsUp", isUp);

						return Convert.ToInt32(command.ExecuteScalar()) > 0;
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}
		}

		#endregion

		/// <summary>
		/// Maps ClientId to TotalUnread for each row returned; no rows give an empty dictionary.
		/// Dictionary.Add throws ArgumentException if a ClientId repeats. That exception, like a
		/// failed cast on a null column, is not a SqlException and escapes unwrapped.
		/// </summary>
		public IDictionary<Guid, int> ListUnreadNotificationsByClient()
		{
			var dictionary = new Dictionary<Guid, int>();

			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("Notification_List_Unread_ByClient", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								dictionary.Add((Guid)reader["ClientId"], (int)reader["TotalUnread"]);
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}

			return dictionary;
		}
	}	// END CLASS
}	// END NAMESPACE
