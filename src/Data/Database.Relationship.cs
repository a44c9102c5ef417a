/*
 * Creates, reads and deletes relationship rows that link a child account to a parent account,
 * calling one stored procedure per method. Both delete methods treat zero affected rows as an
 * error and throw ItemNotFoundException. That exception is not a SqlException, so it leaves the
 * method as-is rather than going through wrap.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Nordetra.Data;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        public void CreateRelationship(RelationshipRow row)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Relationship_Create", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", row.Id);
                    // Child comes before parent in the parameter list, but binding is by name, so
                    // the order here does not matter to the procedure.
                    cmd.Parameters.AddWithValue("@ChildAccountId", row.ChildAccountId);
                    cmd.Parameters.AddWithValue("@ParentAccountId", row.ParentAccountId);
                    // RelationshipType is passed as its runtime value with no conversion, so its
                    // SQL type is whatever AddWithValue infers from it.
                    cmd.Parameters.AddWithValue("@RelationshipType", row.RelationshipType);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public void DeleteRelationship(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Relationship_Delete", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);

                    // ExecuteNonQuery returns the affected count. A 0 means no row had this id. A
                    // -1, which ADO.NET gives when row counts are turned off, is not 0 and does
                    // not throw.
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletes by the pair of accounts instead of by Id; if the procedure removes several
        /// matching rows, any nonzero count passes.
        /// </summary>
        public void DeleteParentRelationship(Guid parentAccountId, Guid childAccountId)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Relationship_Delete_Parent", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ParentAccountId", parentAccountId);
                    cmd.Parameters.AddWithValue("@ChildAccountId", childAccountId);

                    if (cmd.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        public RelationshipRow GetRelationship(Guid id)
        {
            try
            {
                using (var connection = getConnection())
                using (var cmd = new SqlCommand("Relationship_Get", connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);

                    using (var r = cmd.ExecuteReader())
                    {
                        // Only the first row is mapped; no match yields null, unlike the delete
                        // methods, which throw.
                        if (r.Read())
                            return getRelationshipRow(r);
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
    }
}
