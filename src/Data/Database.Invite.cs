/*
 * Creates, deletes, accepts and looks up invites by running one stored procedure per call over its
 * own connection and passing any SqlException through wrap. Delete and accept treat zero affected
 * rows as a missing invite, while the two lookups return the first matching row or null.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        #region Invite

        /// <summary>
        /// Stores a new invite with its email address, key, creating account and target account,
        /// all passed through as given.
        /// </summary>
        public void CreateInvite(Guid id, string emailAddress, string key, Guid createdByAccountId, Guid accountId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Invite_Create", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@EmailAddress", emailAddress);
                        cm.Parameters.AddWithValue("@Key", key);
                        cm.Parameters.AddWithValue("@CreatedByAccountId", createdByAccountId);
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public void DeleteInvite(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Invite_Delete", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        // Zero affected rows raises ItemNotFoundException, which leaves this
                        // method without going through wrap because it is not a SqlException.
                        if (cm.ExecuteNonQuery() == 0) { throw new Nordetra.Data.ItemNotFoundException(); }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public void AcceptInvite(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Invite_Accept", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        // Same rule as delete: accepting an id that matches no row raises
                        // ItemNotFoundException.
                        if (cm.ExecuteNonQuery() == 0) { throw new Nordetra.Data.ItemNotFoundException(); }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Finds an invite by its key string, returning null when the procedure yields no row.
        /// </summary>
        public InviteRow GetInviteByKey(string key)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Invite_GetByKey", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Key", key);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // Only getInviteRow is applied here, so CreatedBy and User are not
                                // filled in this method as they are in ListInvites.
                                return getInviteRow(dr);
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
        /// Finds the invite for an account the same way, reading only the first row and returning
        /// null when there is none.
        /// </summary>
        public InviteRow GetInviteByAccountId(Guid accountId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Invite_GetByAccountId", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                return getInviteRow(dr);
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

        #endregion
    }
}
