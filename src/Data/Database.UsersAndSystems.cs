/*
 * Runs Pulse's stored-procedure reads for videos, images, accounts, users and systems, turning
 * each result row into a row object. Every public method opens its own connection from
 * getConnection, sets up one named stored procedure, and reads the results through shared mappers:
 * getVideoRow, getImageSummary, getAccountRow and getSystemRow. A SqlException is passed through
 * wrap and the result is thrown. No state is kept between calls. The paged list methods read a
 * second result set holding the total row count into the out rowsTotal. ListUsers hands one view
 * off to ListUserByLocationByAccountId, and FindUsers falls back to User_List when there is no
 * search phrase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Pulse.Data;

using SystemRow = Pulse.Data.SystemRow;

namespace Pulse.Data
{
    /// <summary>
    /// Provides service methods for accessing and manipulating Pulse data.
    /// </summary>
    public partial class Database : IDatabase
    {
        #region Public Methods



        /// <summary>
        /// Looks up one video by id through Video_Get and returns null when the procedure gives
        /// back no row. The optional range bounds and file type go to the procedure as parameters.
        /// After the row is mapped, the creator's account is loaded with a second lookup,
        /// GetAccount, and attached to the result.
        /// </summary>
        public VideoRow GetVideo(Guid videoId, long? rangeStart, long? rangeEnd, string fileType = null)
        {
            // Each bound that is supplied is raised by one before it is sent, so a caller's 0 and
            // 499 reach the procedure as 1 and 500. A null bound is left as null and sent as
            // DBNull below.
            if (rangeStart != null) rangeStart++;
            if (rangeEnd != null) rangeEnd++;

            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Video_Get", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@Id", videoId);
                    // The cast to object lets ?? join a long? and DBNull.Value, so a missing bound
                    // reaches the procedure as SQL NULL rather than being left out.
                    command.Parameters.AddWithValue("@RangeStart", rangeStart ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@RangeEnd", rangeEnd ?? (object)DBNull.Value);

                    // @FileType is added only when a type is given, so a null file type lets the
                    // procedure use its own default for that parameter.
                    if (fileType != null)
                    {
                        command.Parameters.AddWithValue("@FileType", fileType);
                    }
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read. Any further rows from Video_Get are ignored.
                        if (reader.Read())
                        {
                            var video = getVideoRow(reader);
                            // GetAccount is called while this reader and connection are still
                            // open. The creator account therefore comes from a separate call keyed
                            // on the CreatedBy value that was just mapped.
                            video.CreatedByAccount = GetAccount(video.CreatedBy);
                            return video;
                        }
                        return null;
                    }
                }
            }
            catch (SqlException exception)
            {
                // This catch only handles SqlException, and the using blocks have already disposed
                // the command and connection by the time it runs. Any other exception type passes
                // through without being wrapped.
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns every row from ImageSummary_List, each mapped by getImageSummary. The procedure
        /// takes no parameters. An empty result gives an empty list, not null.
        /// </summary>
        public List<ImageSummary> ListImages()
        {
            try
            {
                List<ImageSummary> results = new List<ImageSummary>();
                using (SqlConnection connection = getConnection())
                {
                    using (SqlCommand command = new SqlCommand("ImageSummary_List", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Rows are added in the order the procedure returns them. No sorting
                            // or filtering happens on this side.
                            while (reader.Read())
                            {
                                results.Add(getImageSummary(reader));
                            }
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Finds an account by certificate thumbprint through Account_Get_ByX509Thumbprint. It
        /// returns the first row mapped by getAccountRow, typed as object, or null when there is no
        /// match. The thumbprint string is sent exactly as the caller passes it.
        /// </summary>
        public object GetAccountByX509Thumbprint(string x509Thumbprint)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                {
                    using (SqlCommand command = new SqlCommand("Account_Get_ByX509Thumbprint", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@X509Thumbprint", x509Thumbprint);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Only the first matching row is used, so if several accounts share a
                            // thumbprint, the procedure's row order decides which one comes back.
                            if (reader.Read())
                            {
                                return getAccountRow(reader);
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


        #endregion Public Methods

        #region SystemRow Methods

        /// <summary>
        /// Looks up one system by name through System_Get_ByName and maps the first row with
        /// getSystemRow. It returns null when nothing matches.
        /// </summary>
        public SystemRow GetSystemByName(string name)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                {
                    using (SqlCommand command = new SqlCommand("System_Get_ByName", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@Name", name);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return getSystemRow(reader);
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
        /// Gets a list of the systems matching the specified phrase.
        /// </summary>
        public List<SystemRow> FindSystems(Guid currentAccountId, string phrase, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            // An out parameter has to be assigned on every path. Zero is also what the caller sees
            // when the procedure returns no count result set.
            rowsTotal = 0;

            // A non-empty phrase is passed through Text.Literalize.Search and then placed between
            // two % signs, the SQL LIKE wildcard. A phrase X is therefore sent as %X%, after that
            // conversion.
            if (!string.IsNullOrEmpty(phrase))
                phrase = "%" + Text.Literalize.Search(phrase) + "%";

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_Find", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // Only a null phrase becomes DBNull. An empty string skips the wrapping above,
                    // is not null, and so is sent as an empty string.
                    command.Parameters.AddWithValue("@Phrase", phrase ?? (object)DBNull.Value);
                    command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

                    // Paging parameters are sent only when pagingSize has a value. In that case
                    // currentPage must also have a value, because its Value is read directly, and
                    // here it defaults to null.
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add(getSystemRow(reader));
                        }

                        // The procedure is expected to return the page rows first and then a
                        // second result set whose first column of the first row is the total
                        // number of matches. If that set is missing or empty, rowsTotal stays 0.
                        if (reader.NextResult() && reader.Read())
                        {
                            // A direct cast is used, so the count column must come back as a SQL
                            // int. Any other type, or NULL, throws InvalidCastException, which the
                            // SqlException catch does not handle.
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Returns the single number produced by User_Get_ActiveCountTotal, or 0 when the procedure
        /// returns no row at all.
        /// </summary>
        public int GetActiveUserCountTotal()
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_Get_ActiveCountTotal", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // GetInt32 requires a non-null int in column 0. Any other value throws
                            // instead of being converted.
                            return reader.GetInt32(0);
                        }
                        return 0;
                    }
                }
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists the users tied to the given account through User_List_ByLocation_ByAccountId, with
        /// the same optional filters and paging as the other user lists. The total match count goes
        /// to rowsTotal. ListUsers calls this method for its "people-near-you" view.
        /// </summary>
        public List<UserRow> ListUserByLocationByAccountId(Guid accountId, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List_ByLocation_ByAccountId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@accountId", accountId);
                    // Each optional flag is added only when the caller sets it, so a null flag
                    // leaves that parameter to the procedure's default instead of sending false.
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows are mapped by the shared account mapper and then cast. Each
                            // mapped object must really be a UserRow, or the cast throws
                            // InvalidCastException.
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Runs User_List for the named view, which defaults to "all". The one exception is
        /// "people-near-you", which is redirected to the location-based list. The current account
        /// id may be null here, and in that case it is sent as SQL NULL.
        /// </summary>
        public List<UserRow> ListUsers(Guid? currentAccountId, out int rowsTotal, string view = "all", bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
        {
            rowsTotal = 0;

            // The match ignores case, so "People-Near-You" is redirected too. view must not be
            // null, since Equals is called on it. The redirect uses the account in
            // PulseContext.Current.SecurityContext, not the currentAccountId argument.
            if (view.Equals("people-near-you", StringComparison.OrdinalIgnoreCase))
                return ListUserByLocationByAccountId(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@view", view);
                    // Casting the Guid? to Object lets ?? join it with DBNull.Value, so a null id
                    // reaches the procedure as SQL NULL instead of the parameter being left out.
                    command.Parameters.AddWithValue("@CurrentAccountId", (Object)currentAccountId ?? DBNull.Value);
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists users through User_List_All with no account or view parameter, only the optional
        /// filters and paging. The total match count goes to rowsTotal.
        /// </summary>
        public List<UserRow> ListUsersAll(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List_All", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    // currentPage defaults to 0 in this method, so a caller can pass just
                    // pagingSize and get the page the procedure treats as 0. An explicit null with
                    // a page size still throws when Value is read.
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists users through User_List_ByNew, with the same optional filters, paging defaults and
        /// count result set as ListUsersAll. The procedure decides what counts as new and the
        /// order.
        /// </summary>
        public List<UserRow> ListUsersByNew(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List_ByNew", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists users through User_List_ByMostActive. It builds parameters and reads the row and
        /// count result sets the same way as the other unscoped user lists.
        /// </summary>
        public List<UserRow> ListUsersByMostActive(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List_ByMostActive", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists users through User_List_ByMostFollowed, with the same filter, paging and
        /// total-count handling as ListUsersAll.
        /// </summary>
        public List<UserRow> ListUsersByMostFollowed(out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List_ByMostFollowed", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists users through User_List_ByFollowedByMe for the given account, with the same
        /// optional filters and paging as the other user lists. The total match count goes to
        /// rowsTotal.
        /// </summary>
        public List<UserRow> ListUsersByFollowedByMe(Guid currentAccountId, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = 0)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("User_List_ByFollowedByMe", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }
                    // This parameter is added after the paging ones. Because the command is a
                    // stored procedure call, SqlClient passes parameters by name, so their order
                    // in the collection makes no difference.
                    command.Parameters.AddWithValue("@currentAccountId", currentAccountId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists systems through System_List for the current account, optionally narrowed by a view
        /// name. The paged rows are returned and the total count goes to rowsTotal. Here
        /// currentPage defaults to null, so it must be given whenever pagingSize is.
        /// </summary>
        public List<SystemRow> ListSystems(Guid currentAccountId, out int rowsTotal, string view = "", int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

                    // @view is sent only when the name has something besides whitespace. An empty
                    // or blank view lets the procedure use its own default. view must not be null,
                    // since Trim is called on it.
                    if (view.Trim() != "") command.Parameters.AddWithValue("@view", view);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // These rows go through getAccountRow and are cast to SystemRow, while
                            // GetSystemByName and FindSystems use getSystemRow. The cast only
                            // works if the shared mapper returns a SystemRow for these rows.
                            results.Add((SystemRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists the systems tied to the current account through System_List_ByFollowedByMe. It
        /// uses the same paging, count result set and getAccountRow-to-SystemRow cast as
        /// ListSystems.
        /// </summary>
        public List<SystemRow> ListSystemsByFollowedByMe(Guid currentAccountId, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List_ByFollowedByMe", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);

                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((SystemRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists systems through System_List_ByNew with paging only, no account or view. The total
        /// count from the second result set goes to rowsTotal.
        /// </summary>
        public List<SystemRow> ListSystemsByNew(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List_ByNew", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((SystemRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists systems through System_List_ByMostActive, with the same paging rule and
        /// total-count handling as ListSystemsByNew.
        /// </summary>
        public List<SystemRow> ListSystemsByMostActive(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List_ByMostActive", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((SystemRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists systems through System_List_ByMostFollowed. The parameters and result reading
        /// match the other unscoped system lists.
        /// </summary>
        public List<SystemRow> ListSystemsByMostFollowed(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List_ByMostFollowed", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((SystemRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Lists systems through System_List_All with paging only. When pagingSize is null, no
        /// paging parameters are sent and the procedure's own defaults apply.
        /// </summary>
        public List<SystemRow> ListSystemsAll(out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<SystemRow> results = new List<SystemRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List_All", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add((SystemRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        /// <summary>
        /// Searches users by phrase through User_Find, or runs User_List when the phrase is null or
        /// empty. The optional filters, paging and total-count handling are shared with the other
        /// user lists. Unlike FindSystems, the phrase is sent as given, with no wildcards added
        /// here.
        /// </summary>
        public List<UserRow> FindUsers(Guid currentAccountId, string phrase, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
        {
            rowsTotal = 0;

            List<UserRow> results = new List<UserRow>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand(String.IsNullOrEmpty(phrase) ? "User_List" : "User_Find", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@CurrentAccountId", currentAccountId);
                    // @Phrase is added only in the User_Find case, so User_List never gets a
                    // parameter it does not take. Inside this check the phrase is never null, so
                    // the DBNull alternative is never used.
                    if (!String.IsNullOrEmpty(phrase)) command.Parameters.AddWithValue("@Phrase", phrase ?? (object)DBNull.Value);
                    if (excludeUnregistered != null) command.Parameters.AddWithValue("@ExcludeUnregistered", excludeUnregistered);
                    if (includeCustomers != null) command.Parameters.AddWithValue("@IncludeCustomers", includeCustomers);
                    if (includeDisabledUser != null) command.Parameters.AddWithValue("@IncludeDisabledUser", includeDisabledUser);
                    if (pagingSize.HasValue)
                    {
                        command.Parameters.AddWithValue("@pagingSize", pagingSize.Value);
                        command.Parameters.AddWithValue("@currentPage", currentPage.Value);
                    }

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row from either procedure goes through the shared account
                            // mapper and must come back as a UserRow for the cast to work.
                            results.Add((UserRow)getAccountRow(reader));
                        }

                        if (reader.NextResult() && reader.Read())
                        {
                            rowsTotal = (int)reader[0];
                        }
                    }
                }
                return results;
            }
            catch (SqlException exception)
            {
                throw wrap(exception);
            }
        }

        #endregion SystemRow Methods
    }
}
