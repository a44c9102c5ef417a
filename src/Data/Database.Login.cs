/*
 * Creates, deletes, validates and updates logins by running one stored procedure per call, each
 * over its own connection, with any SqlException passed through wrap. Validation returns the
 * matching login's id or null, and the comparison of user name and password is done by the
 * procedure.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        #region Login

        /// <summary>
        /// Creates a new Login
        /// </summary>
        /// <param name="id">An Id to use when creating the login</param>
        /// <param name="userName">A human-readable unique login name</param>
        public void CreateLogin(Guid id, string userName, string password)
        {
            // Sends the id, user name and password to Login_Create without checking the row count,
            // so failures surface only as exceptions.
            try
            {
                using (SqlConnection cn = this.getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Login_Create", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@UserName", userName);
                        cm.Parameters.AddWithValue("@Password", password);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public void DeleteLogin(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Login_Delete", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        // Exactly one row must be removed; 0, more than 1, or -1 when row counts
                        // are suppressed all raise ItemNotFoundException.
                        if (cm.ExecuteNonQuery() != 1)
                        {
                            throw new Nordetra.Data.ItemNotFoundException();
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
        /// Returns the Id of the first row Login_Validate yields for the given user name and
        /// password, or null when no row comes back.
        /// </summary>
        public Guid? ValidateLogin(string userName, string password)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Login_Validate", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@UserName", userName);
                        cm.Parameters.AddWithValue("@Password", password);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // The cast expects the Id column to hold a Guid; a record with no
                                // Id column or a non-Guid value makes this line throw rather than
                                // return null.
                                return (Guid)dr["Id"];
                            }
                            else
                            {
                                return null;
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
        /// Replaces the password for a user name; the row count is ignored, so an unknown user name
        /// completes without raising anything here.
        /// </summary>
        public void UpdateLoginByUserName(string userName, string password)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Login_Update_By_UserName", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@UserName", userName);
                        cm.Parameters.AddWithValue("@Password", password);
                        cm.ExecuteNonQuery();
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
