/*
 * Runs reporting stored procedures and maps each result row into a typed object, returning a list
 * in the order the reader yields rows. Most methods compute the server's current UTC offset in
 * minutes and pass start and end dates only when they have values. The time-series reports also
 * turn ReportPeriod into a lowercase bucket name. The shared helper getActivitiesForReport does
 * the same for the eight like and comment rankings, which differ only in procedure name. Every
 * public method throws what wrap returns in place of a SqlException, and each call opens and
 * disposes its own connection, so no state is shared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        /// <summary>
        /// Returns one entry per row of the overall activity series; no rows gives an empty list,
        /// never null.
        /// </summary>
        public List<SystemActivityRow> ListSystemActivity(DateTime? startDate = null, DateTime? endDate = null, ReportPeriod period = ReportPeriod.Day)
        {
            try
            {
                // The empty start value is always replaced by one of the three branches below
                // before it is used.
                var period_s = string.Empty;
                var rows = new List<SystemActivityRow>();
                // The offset is for the current instant, not for the report range, and truncated
                // to whole minutes: a server at UTC-5 sends -300 and one at UTC+5:30 sends 330. A
                // range crossing a daylight-saving change still gets a single value.
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
                
                // Month gives "month" and Week gives "week"; Day and any other value, including an
                // undefined number cast to ReportPeriod, fall through to "day".
                if (period == ReportPeriod.Month) period_s = "month";
                else if (period == ReportPeriod.Week) period_s = "week";
                else period_s = "day";

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Overall_System_Activity", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A null date leaves the parameter out rather than sending NULL, so the
                    // procedure uses whatever default it declares. If it declares none, SQL Server
                    // rejects the call and the SqlException is wrapped.
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);
                    cmd.Parameters.AddWithValue("@period", period_s);
                    
                    using (var r = cmd.ExecuteReader())
                    {
                        // Rows are mapped inside the reader's using block because the reader is
                        // closed once it is disposed.
                        while (r.Read())
                            rows.Add(getSystemActivityRow(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same flow as ListSystemActivity, but the account id is always sent; Guid cannot be null,
        /// so Guid.Empty would be passed as is.
        /// </summary>
        public List<AccountActivityRow> ListAccountActivity(Guid accountId, DateTime? startDate = null, DateTime? endDate = null, ReportPeriod period = ReportPeriod.Day)
        {
            try
            {
                var period_s = string.Empty;
                var rows = new List<AccountActivityRow>();
                // Offset and period are worked out exactly as in ListSystemActivity, so both
                // series use the same buckets for the same arguments.
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                if (period == ReportPeriod.Month) period_s = "month";
                else if (period == ReportPeriod.Week) period_s = "week";
                else period_s = "day";

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Activity_By_Account", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@accountId", accountId);
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);
                    cmd.Parameters.AddWithValue("@period", period_s);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getAccountActivityRow(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// A ranking with no period bucket, so rows go through getAccountActivityRowWithoutPeriod
        /// instead of getAccountActivityRow.
        /// </summary>
        public List<AccountActivityRow> ListMostActiveAccounts(DateTime? startDate = null, DateTime? endDate = null)
        {
            try
            {
                var rows = new List<AccountActivityRow>();
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Most_Active_Accounts", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    // Sent even when both dates are null, so the offset always reaches the
                    // procedure.
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getAccountActivityRowWithoutPeriod(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same date and offset handling as the account rankings, but each row is mapped with
        /// getPageActivity.
        /// </summary>
        public List<PageActivityRow> ListMostActivePages(DateTime? startDate = null, DateTime? endDate = null)
        {
            try
            {
                var rows = new List<PageActivityRow>();
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;;

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Most_Active_Pages", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getPageActivity(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Takes no range and sends no parameters at all, not even the offset, so the result does
        /// not depend on the server's time zone.
        /// </summary>
        public List<AccountActivityRow> ListMostFollowedAccounts()
        {
            
            try
            {
                var rows = new List<AccountActivityRow>();

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Most_Followed_Accounts", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (var r = cmd.ExecuteReader())
                    {
                        // Uses the same row mapper as the other account rankings, so every such
                        // list has the same shape.
                        while (r.Read())
                            rows.Add(getAccountActivityRowWithoutPeriod(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// The dates have no defaults, so callers must pass both explicitly, though null is still
        /// allowed and drops that parameter.
        /// </summary>
        public List<AccountActivityRow> ListMostLikedAccounts(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                var rows = new List<AccountActivityRow>();
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Most_Liked_Accounts", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getAccountActivityRowWithoutPeriod(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Identical to ListMostLikedAccounts except for the procedure name.
        /// </summary>
        public List<AccountActivityRow> ListMostCommentedAccounts(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                var rows = new List<AccountActivityRow>();
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Most_Commented_Accounts", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getAccountActivityRowWithoutPeriod(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Delegates to getActivitiesForReport. The catch is here because the helper has none, so a
        /// SqlException only reaches wrap through this frame.
        /// </summary>
        public List<MessageQueryRow> ListMostLikedActivities(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                return getActivitiesForReport("Report_Most_Liked_Activities", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public List<MessageQueryRow> ListMostCommentedActivities(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // Same helper and row shape as the liked ranking; only the procedure differs.
                return getActivitiesForReport("Report_Most_Commented_Activities", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// File share rankings reuse the activity helper and its mapper, so they return
        /// MessageQueryRow like the activity rankings.
        /// </summary>
        public List<MessageQueryRow> ListMostLikedFileShares(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                return getActivitiesForReport("Report_Most_Liked_File_Shares", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public List<MessageQueryRow> ListMostCommentedFileShares(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // Commented file shares: same helper, different procedure.
                return getActivitiesForReport("Report_Most_Commented_File_Shares", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public List<MessageQueryRow> ListMostLikedImageShares(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // Image share ranking, built like the file share ones.
                return getActivitiesForReport("Report_Most_Liked_Image_Shares", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public List<MessageQueryRow> ListMostCommentedImageShares(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // Commented image shares: same helper, different procedure.
                return getActivitiesForReport("Report_Most_Commented_Image_Shares", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public List<MessageQueryRow> ListMostLikedLinkShares(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // Link share ranking, built like the other shares.
                return getActivitiesForReport("Report_Most_Liked_Link_Shares", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public List<MessageQueryRow> ListMostCommentedLinkShares(DateTime? startDate, DateTime? endDate)
        {
            try
            {
                // Last of the eight rankings that go through the shared helper.
                return getActivitiesForReport("Report_Most_Commented_Link_Shares", startDate, endDate);
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Runs any report procedure that takes the optional dates and the offset and yields
        /// MessageQueryRow rows. It catches nothing, so calling it without an enclosing
        /// SqlException catch exposes the raw provider exception.
        /// </summary>
        private List<MessageQueryRow> getActivitiesForReport(string reportStoredProcedureName, DateTime? startDate, DateTime? endDate)
        {
            var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
            var rows = new List<MessageQueryRow>();

            using (var connection = getConnection())
            using (var cmd = new SqlCommand(reportStoredProcedureName, connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Dates follow the same rule as elsewhere: a null value omits the parameter
                // instead of sending NULL.
                if (startDate != null)
                    cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                if (endDate != null)
                    cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                using (var r = cmd.ExecuteReader())
                {
                    // Each row goes through getReportMessageQueryRow, the mapper shared by all
                    // eight rankings.
                    while (r.Read())
                        rows.Add(getReportMessageQueryRow(r));
                }
            }

            return rows;
        }

        /// <summary>
        /// Both dates are required values here and are always sent, unlike the nullable ranges of
        /// the other reports.
        /// </summary>
        public List<WordStatisticRow> ListTrendingWords(DateTime startDate, DateTime endDate)
        {
            try
            {
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
                var rows = new List<WordStatisticRow>();

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Trending_Words", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Sent as date values, including the time of day, as in the other reports.
                    cmd.Parameters.AddWithValue("@startDate", startDate);
                    cmd.Parameters.AddWithValue("@endDate", endDate);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getWordStatisticRow(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Active-user series per bucket, built with the same offset and period mapping as
        /// ListSystemActivity.
        /// </summary>
        public List<UserCountStatisticRow> ListUserCount(DateTime? startDate = null, DateTime? endDate = null, ReportPeriod period = ReportPeriod.Day)
        {
            try
            {
                var period_s = string.Empty;
                var rows = new List<UserCountStatisticRow>();
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                // Month, Week and every other value map to "month", "week" and "day" as in the
                // other time-series reports.
                if (period == ReportPeriod.Month) period_s = "month";
                else if (period == ReportPeriod.Week) period_s = "week";
                else period_s = "day";

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Active_Users", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);
                    cmd.Parameters.AddWithValue("@period", period_s);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            rows.Add(getUserCountStatisticRow(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Range-only report with no period bucket; omitted dates are left to the procedure's
        /// defaults.
        /// </summary>
        public List<StorageUsageRow> ListStorageUsage(DateTime? startDate = null, DateTime? endDate = null)
        {
            try
            {
                var rows = new List<StorageUsageRow>();
                var timeZoneOffset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;

                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Report_Storage_Usage", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (startDate != null)
                        cmd.Parameters.AddWithValue("@startDate", startDate.Value);
                    if (endDate != null)
                        cmd.Parameters.AddWithValue("@endDate", endDate.Value);
                    cmd.Parameters.AddWithValue("@timeZoneOffset", timeZoneOffset);

                    using (var r = cmd.ExecuteReader())
                    {
                        // Rows are read until the reader is exhausted, so an empty result returns
                        // an empty list.
                        while (r.Read())
                            rows.Add(getStorageUsageRow(r));
                    }
                }

                return rows;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
    }
}
