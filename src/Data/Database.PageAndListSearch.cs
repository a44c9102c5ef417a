/*
 * Searches pages and lists by phrase, returning one page of rows plus a total match count. Every
 * method takes the same path: a connection from getConnection, one stored procedure, and a reader.
 * Rows of the first result set are mapped through getPageRow or getListRow, and the first column
 * of an optional second result set becomes rowsTotal. The page searches pick between two
 * procedures depending on whether an entity type filter is given. A SqlException is passed through
 * wrap and the returned exception is thrown; other exceptions propagate unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Pulse.Text;

namespace Pulse.Data
{
	public partial class Database : IDatabase
	{
		#region PAGE

		/// <summary>
		/// The phrase goes to the procedure unchanged, with no wildcards added, unlike FindLists. A
		/// null phrase or accountId is sent as DBNull.Value. rowsTotal is set to 0 first so it has
		/// a value even when no count comes back.
		/// </summary>
		public List<PageRow> FindPages(Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId = null, int? pagingSize = null, int? currentPage = null, Guid? entityTypeId = null)
		{
			rowsTotal = 0;
			var list = new List<PageRow>();

			try
			{
				using (var connection = getConnection())
				{
					//NOTE: Here we differ from other calls by calling a different Stored Procedure
					// to allow for filtering by EntityTypeId (when not null)
					using (var command = new SqlCommand(entityTypeId == null ? "Page_Find" : "Page_Find_ByEntityType", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						//Required Parameters
						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
						command.Parameters.AddWithValue("@Phrase", phrase ?? (object) DBNull.Value);
						command.Parameters.AddWithValue("@AccountId", accountId ?? (object) DBNull.Value);
						// pagingSize and currentPage are passed as boxed nullables rather than
						// DBNull.Value. A null one leaves the parameter with a null Value, which
						// SqlClient treats as not supplied, so the procedure's own default, if it
						// has one, applies.
						command.Parameters.AddWithValue("@pagingSize", pagingSize);
						command.Parameters.AddWithValue("@CurrentPage", currentPage);

						//Technically this isn't required
						if(entityTypeId != null)
							command.Parameters.AddWithValue("@EntityTypeId", entityTypeId ?? (object) DBNull.Value);

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageRow(reader));

							// The count is the first column of the second result set; if that set
							// is absent or empty, rowsTotal stays 0. The cast needs an int column,
							// since a bigint count would throw InvalidCastException, which is not
							// a SqlException and is not wrapped.
							if (reader.NextResult() && reader.Read())
								rowsTotal = (int) reader[0];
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
		/// Same flow as FindPages, but against the System_ procedures; parameters, paging and the
		/// rowsTotal read are identical.
		/// </summary>
		public List<PageRow> FindSystemPages(Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId = null, int? pagingSize = null, int? currentPage = null, Guid? entityTypeId = null)
		{
			rowsTotal = 0;
			var list = new List<PageRow>();

			try
			{
				using (var connection = getConnection())
				{
					//NOTE: Here we differ from other calls by calling a different Stored Procedure
					// to allow for filtering by EntityTypeId (when not null)
					using (var command = new SqlCommand(entityTypeId == null ? "System_Page_Find" : "System_Page_Find_ByEntityType", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						//Required Parameters
						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
						command.Parameters.AddWithValue("@Phrase", phrase ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@AccountId", accountId ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@pagingSize", pagingSize);
						command.Parameters.AddWithValue("@CurrentPage", currentPage);

						//Technically this isn't required
						if (entityTypeId != null)
							command.Parameters.AddWithValue("@EntityTypeId", entityTypeId ?? (object)DBNull.Value);

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageRow(reader));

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
		public List<PageRow> FindChildPages(Guid feedId, Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId = null, int? pagingSize = null, int? currentPage = null, Guid? entityTypeId = null)
		{
			rowsTotal = 0;
			var list = new List<PageRow>();

			try
			{
				using (var connection = getConnection())
				{
					//NOTE: Here we differ from other calls by calling a different Stored Procedure
					// to allow for filtering by EntityTypeId (when not null)
					using (var command = new SqlCommand(entityTypeId == null ? "Page_Find_ByParentFeed" : "Page_Find_ByParentFeedAndEntityType", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						//Required Parameters
						command.Parameters.AddWithValue("@FeedId", feedId);
						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
						command.Parameters.AddWithValue("@Phrase", phrase ?? (object) DBNull.Value);
						command.Parameters.AddWithValue("@AccountId", accountId ?? (object) DBNull.Value);
						command.Parameters.AddWithValue("@pagingSize", pagingSize);
						command.Parameters.AddWithValue("@CurrentPage", currentPage);

						//Technically this isn't required
						if(entityTypeId != null)
							command.Parameters.AddWithValue("@EntityTypeId", entityTypeId ?? (object) DBNull.Value);

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getPageRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int) reader[0];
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

		#endregion

		#region LIST

		/// <summary>
		/// Unlike the page searches, accountId has no default, and paging parameters are added only
		/// when pagingSize has a value.
		/// </summary>
		public List<ListRow> FindLists(Guid currentAccountId, string phrase, out int rowsTotal, Guid? accountId, int? pagingSize = null, int? currentPage = null)
		{
			// A non-empty phrase is escaped by Literalize.Search and given a % on each side, so
			// abc reaches @Phrase as % + Literalize.Search(abc) + %. An empty string skips this
			// and is still sent as an empty string, because only null becomes DBNull.Value below.
			if (!string.IsNullOrEmpty(phrase))
				phrase = "%" + Literalize.Search(phrase) + "%";

			rowsTotal = 0;
			var list = new List<ListRow>();

			try
			{
				using (var connection = getConnection())
				{
					using (var command = new SqlCommand("List_Find", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
						command.Parameters.AddWithValue("@Phrase", phrase ?? (object)DBNull.Value);
						command.Parameters.AddWithValue("@AccountId", accountId ?? (object)DBNull.Value);

						// When pagingSize is set, currentPage must be set too. currentPage.Value
						// on a null throws InvalidOperationException, which is not a SqlException
						// and escapes unwrapped.
						if (pagingSize.HasValue)
						{
							command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
							command.Parameters.AddWithValue("@currentPage", currentPage.Value);
						}

						using (var reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getListRow(reader));

							if (reader.NextResult() && reader.Read())
								rowsTotal = (int)reader[0];
						}
					}
				}
			}
			catch (SqlException ex)
			{
				throw wrap(ex);
			}

			return list;
		}

		#endregion
	}
}
