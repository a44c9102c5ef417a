/*
 * Reads and writes group setting rows through named stored procedures, using a fresh connection
 * and command for each call. Each method binds the row's fields or a single lookup key as
 * parameters. It then either executes the procedure for its side effect or reads back at most one
 * row through getGroupSettingRow. A SqlException from any step is caught and replaced by whatever
 * wrap returns, while other exceptions pass through unchanged. No state is kept between calls, so
 * the methods can be called in any order.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        /// <summary>
        /// Inserts through GroupSetting_Create. Id is taken from the row and sent, not read back,
        /// so the caller must set it before the call.
        /// </summary>
        public void CreateGroupSetting(GroupSettingRow row)
        {
            try
            {
                // Both using blocks dispose the command and connection when the block ends, even
                // if ExecuteNonQuery throws, so no connection outlives the call.
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("GroupSetting_Create", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", row.Id);
                    cmd.Parameters.AddWithValue("@GroupId", row.GroupId);
                    // A null HostSiteUrl is sent as DBNull.Value because ADO.NET treats a
                    // parameter whose Value is null as not supplied rather than as SQL NULL.
                    cmd.Parameters.AddWithValue("@HostSiteUrl", (object)row.HostSiteUrl ?? DBNull.Value);
                    // The affected-row count is discarded, so success here only means the
                    // procedure raised no error.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Sends all three fields, so every column the procedure sets is overwritten from the row,
        /// including HostSiteUrl going to NULL when it is null.
        /// </summary>
        public void UpdateGroupSetting(GroupSettingRow row)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("GroupSetting_Update", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", row.Id);
                    cmd.Parameters.AddWithValue("@GroupId", row.GroupId);
                    cmd.Parameters.AddWithValue("@HostSiteUrl", (object)row.HostSiteUrl ?? DBNull.Value);
                    // The row count is ignored, so updating an Id that has no row returns normally
                    // instead of throwing.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public GroupSettingRow GetGroupSetting(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("GroupSetting_Get", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (var r = cmd.ExecuteReader())
                    {
                        // Only the first row is mapped and any further rows are ignored; no row
                        // gives null, so callers must check for null rather than catch.
                        if (r.Read())
                            return getGroupSettingRow(r);
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Looks up by the owning group instead of by Id and follows the same first-row-or-null
        /// rule as GetGroupSetting.
        /// </summary>
        public GroupSettingRow GetGroupSettingByGroupId(Guid groupId)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("GroupSetting_Get_ByGroupId", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@GroupId", groupId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                            return getGroupSettingRow(r);
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Resolves a setting from an account id in a single round trip, with the same
        /// first-row-or-null result.
        /// </summary>
        public GroupSettingRow GetGroupSettingByAccountId(Guid accountId)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("GroupSetting_Get_ByAccountId", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                            return getGroupSettingRow(r);
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public void DeleteGroupSetting(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("GroupSetting_Delete", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // Unlike DeleteRelationship, the affected count is not checked, so deleting an
                    // id that does not exist completes silently.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
    }
}
