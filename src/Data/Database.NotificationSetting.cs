/*
 * Reads and deletes notification setting rows through stored procedures, using a new connection
 * per call. A lookup maps at most one row through getNotificationSettingRow. Both methods swap a
 * SqlException for the result of wrap.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        public NotificationSettingRow GetNotificationSettingByAccountId(Guid accountId)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("NotificationSetting_Get_ByAccountId", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    using (var r = cmd.ExecuteReader())
                    {
                        // Only the first returned row is used; an account with no setting gives
                        // null rather than an exception.
                        if (r.Read())
                            return getNotificationSettingRow(r);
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

        public void DeleteNotificationSetting(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("NotificationSetting_Delete", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The affected count is ignored, so a missing id is not reported.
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
