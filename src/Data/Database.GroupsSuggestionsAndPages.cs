/*
 * Maps stored procedures for account badges, groups, group links and members, pages, lists,
 * suggestions and relationships onto methods of the partial Database class. Each method gets its
 * own connection from getConnection and builds a StoredProcedure command with named parameters. It
 * then either runs the command for a side effect or a count, or reads rows with a SqlDataReader
 * and turns them into row objects through the get…Row helpers. Apart from DeleteGroupLink, which
 * lists a group's links before deleting one, the methods here do not call each other or keep state
 * between calls. Each method catches SqlException and rethrows it through wrap, while
 * ItemNotFoundException and other exceptions leave unchanged.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using Nordetra.Data;

namespace Pulse.Data
{
    /// <summary>
    /// Implementation of IDatabase that communicates with
    /// a Microsoft SQL Server database.
    /// </summary>
    public partial class Database : IDatabase
    {
        #region Account Badge Methods

        /// <summary>
        /// Looks up one badge by its id and returns the mapped row, or null when the procedure
        /// returns no row.
        /// </summary>
        public AccountBadgeRow GetAccountBadge(Guid accountBadgeId)
        {
            try
            {
                // The using blocks nest so the reader is disposed first, then the command, then
                // the connection. No Open call appears, so ExecuteReader depends on getConnection
                // returning a connection that is already open.
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("AccountBadge_Get", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", accountBadgeId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Only the first row is read, so if the procedure returned several rows
                        // for one id, the rest would be ignored.
                        if (dr.Read())
                            return getAccountBadgeRow(dr);
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught. wrap turns it into the exception that is thrown, so
                // callers do not see raw SqlClient errors, while any other exception passes
                // through unchanged.
                throw wrap(ex);
            }
        }

        #endregion

        #region Account Methods

        /// <summary>
        /// Asks the database whether the account can view public content and reduces the scalar
        /// result to a bool.
        /// </summary>
        public bool CanViewPublicContent(Guid accountId)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_CanViewPublicContent", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    // ExecuteScalar gives null when the procedure returns no rows.
                    // Convert.ToInt32(null) is 0, so that case yields false. A result of 3 yields
                    // true, and any count above zero counts as allowed.
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        #endregion

        #region Group Methods

        /// <summary>
        /// Inserts a new group with the id already set on the row, so the caller chooses the Guid
        /// rather than the database.
        /// </summary>
        public void CreateGroup(GroupRow group)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_Create", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", group.Id);
                    cmd.Parameters.AddWithValue("@Name", group.Name);
                    // A null Description is sent as an empty string rather than DBNull, so the
                    // procedure never receives a missing value for it. CreatePage and UpdatePage
                    // handle null descriptions differently.
                    cmd.Parameters.AddWithValue("@Description", group.Description ?? "");
                    cmd.Parameters.AddWithValue("@IsSystem", group.IsSystem);
                    cmd.Parameters.AddWithValue("@CanViewPublicContent", group.CanViewPublicContent);
                    // The affected row count is not checked, so a procedure that inserts nothing
                    // still returns normally here.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw 
                    wrap(ex);
            }
        }

        /// <summary>
        /// Sends the editable fields of an existing group. IsSystem is not passed, so a group's
        /// system flag cannot be changed through this method.
        /// </summary>
        public void UpdateGroup(GroupRow group)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_Update", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ID", group.Id);
                    cmd.Parameters.AddWithValue("@Name", group.Name);
                    // Same empty-string substitution as CreateGroup, so a group updated with a
                    // null description ends up with an empty one.
                    cmd.Parameters.AddWithValue("@Description", group.Description ?? "");
                    cmd.Parameters.AddWithValue("@CanViewPublicContent", group.CanViewPublicContent);
                    // Unlike DeleteGroup, the result of ExecuteNonQuery is ignored, so an id that
                    // matches no group raises nothing here.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw 
                    wrap(ex);
            }
        }

        /// <summary>
        /// Removes a group by id and reports a missing group through ItemNotFoundException.
        /// </summary>
        public void DeleteGroup(Guid groupId)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_Delete", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", groupId);
                    // ExecuteNonQuery returns the number of rows affected. A count of 0 means no
                    // group had this id, for example after an earlier delete. The check relies on
                    // the procedure reporting its row count; a value of -1 would not trigger it.
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException ex)
            {
                throw 
                    wrap(ex);
            }
        }

        /// <summary>
        /// Fetches a group by id, mapped through getGroupRow, or null when none exists.
        /// </summary>
        public GroupRow GetGroup(Guid id)            
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_Get", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            return getGroupRow(dr);
                        else
                            return null;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw 
                    wrap(ex);
            }
        }

        /// <summary>
        /// Same shape as GetGroup, but keyed by name. A null name gives a parameter whose Value is
        /// null, which ADO.NET does not send, so the procedure would see the parameter as missing.
        /// </summary>
        public GroupRow GetGroupByName(string name)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_Get_ByName", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Name", name);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Only the first matching row is mapped, so if several groups shared a
                        // name, the procedure's row order decides which one is returned.
                        if (dr.Read())
                            return getGroupRow(dr);
                        else
                            return null;
                    }
                }

            }
            catch (SqlException ex)
            {
                throw 
                    wrap(ex);
            }
        }

        #endregion

        #region Generic Account Methods 

        /// <summary>
        /// Returns a list of all accounts.
        /// </summary>
        public List<object> ListAccounts()
        {
            // Lists every account row the procedure returns, as objects produced by getAccountRow.
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_List", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // getAccountRow returns object rather than a typed row, which is why
                            // this method and the other account lists return List<object>.
                            object account = getAccountRow(dr);

                            // Rows that getAccountRow maps to null are dropped, so the list can be
                            // shorter than the result set. With five rows and one unmapped, four
                            // are returned.
                            if (account != null)
                            {
                                accounts.Add(account);
                            }
                        }
                    }
                }

                return accounts;
            }
            catch (SqlException ex)
            {
                throw
                    wrap(ex);
            }
        }

        /// <summary>
        /// Returns a collection of account rows representing the accounts that have responded to a specified verb about an entity (example: All users who have praised Bing.com).
        /// </summary>
        /// <param name="verbId">The Unique ID of the verb (praise, recommend/dislike)</param>
        /// <param name="subjectEntityId">The Unique ID of the Entity the accounts responded to with the verb (example: praised Redmond, Washington or recommended Bing.com)</param>
        /// <returns>Collection of AccountRow objects</returns>
        public List<object> ListAccountsByVerb(Guid verbId, Guid subjectEntityId)
        {
            // Returns the accounts that acted with the given verb on the given entity, skipping
            // rows that map to null, as ListAccounts does.
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_List_ByVerb", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The parameters are matched to the procedure by name, so their order here
                    // does not matter, unlike the order of the method's own arguments.
                    cmd.Parameters.AddWithValue("@SubjectEntityId", subjectEntityId);
                    cmd.Parameters.AddWithValue("@VerbId", verbId);
                    
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            object account = getAccountRow(dr);

                            if (account != null)
                            {
                                accounts.Add(account);
                            }
                        }
                    }
                }

                return accounts;
            }
            catch (SqlException ex)
            {
                throw
                    wrap(ex);
            }
        }

        /// <summary>
        /// Returns a collection of account rows representing the accounts that are following that have responded to a specified verb about an entity (example: All users who have praised Bing.com).
        /// </summary>
        /// <param name="accountId">The AccountId of the current user, to determine if user is following an account</param>
        /// <param name="verbId">The Unique ID of the verb (praise, recommend/dislike)</param>
        /// <param name="subjectEntityId">The Unique ID of the Entity the accounts responded to with the verb (example: praised Redmond, Washington or recommended Bing.com)</param>
        /// <returns>Collection of AccountRow objects</returns>
        public List<object> ListAccountsFollowingByVerb(Guid accountId, Guid verbId, Guid subjectEntityId)
        {
            // Variant of ListAccountsByVerb that also passes the viewing account. That lets the
            // procedure take into account whom that account follows.
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_List_Following_ByVerb", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The method argument accountId is sent under the name @CurrentAccountId, so
                    // it identifies the viewer, not one of the listed accounts.
                    cmd.Parameters.AddWithValue("@CurrentAccountId", accountId);
                    cmd.Parameters.AddWithValue("@SubjectEntityId", subjectEntityId);
                    cmd.Parameters.AddWithValue("@VerbId", verbId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            object account = getAccountRow(dr);

                            if (account != null)
                            {
                                // Same null filtering as the other generic account lists.
                                accounts.Add(account);
                            }
                        }
                    }
                }

                return accounts;
            }
            catch (SqlException ex)
            {
                throw
                    wrap(ex);
            }
        }

        #endregion

        #region Page Methods

        /// <summary>
        /// Builds the page suggestions for an account, one PageRow per result row, in the order the
        /// procedure returns them.
        /// </summary>
        public List<PageRow> ListPageSuggestions(Guid accountId)
        {
            try
            {
                List<PageRow> pages = new List<PageRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Page_List_Suggestions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Each row is added as getPageRow returns it, without a null check. An
                        // account with no suggestions gets an empty list, not null.
                        while (dr.Read())
                            pages.Add(getPageRow(dr));
                    }
                }

                return pages;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        #endregion

        #region List Methods

        /// <summary>
        /// Returns list suggestions for an account by mapping each result row through getListRow.
        /// </summary>
        public List<ListRow> ListListSuggestions(Guid accountId)
        {
            try
            {
                List<ListRow> lists = new List<ListRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("List_List_Suggestions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            lists.Add(getListRow(dr));
                    }
                }
                // The list is returned after the reader and connection have been disposed, so it
                // holds only mapped objects and no open database resources.
                return lists; 
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same mapping as ListListSuggestions, but backed by the procedure for question
        /// suggestions. The two differ only in which procedure is called.
        /// </summary>
        public List<ListRow> ListListSuggestionsForQuestions(Guid accountId)
        {
            try
            {
                List<ListRow> lists = new List<ListRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("List_List_Suggestions_ForQuestions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            lists.Add(getListRow(dr));
                    }
                }
                return lists;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        #endregion

        #region Suggestions Methods

        /// <summary>
        /// Returns account suggestions for an account. Each row read is added as getAccountRow
        /// returns it, with no null filtering.
        /// </summary>
        public List<object> ListAccountSuggestions(Guid accountId)
        {
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_List_Suggestions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Unlike ListAccounts, this loop does not skip null results from
                        // getAccountRow.
                        while (dr.Read())
                            accounts.Add(getAccountRow(dr));
                    }
                }
                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Same as ListAccountSuggestions, but backed by the procedure for question suggestions.
        /// </summary>
        public List<object> ListAccountSuggestionsForQuestions(Guid accountId)
        {
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_List_Suggestions_ForQuestions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            accounts.Add(getAccountRow(dr));
                    }
                }
                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// List all account suggestions for a specified List
        /// </summary>
        /// <param name="accountId">accountId of the current user</param>
        /// <param name="listId">listId of the list we are about add peope to</param>
        /// <returns>Returns a list of peopel to suggest</returns>
        public List<object> ListAccountSuggestionsForList(Guid accountId, Guid listId)
        {
            // Suggests accounts to add to a given list, sending both the viewer's account id and
            // the list id.
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_List_Suggestions_ForList", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    cmd.Parameters.AddWithValue("@ListId", listId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Rows whose Score column is DBNull are skipped, and any non-null score is
                        // kept whatever its value. Of rows scored 2, NULL and 0, the first and
                        // last are returned. The Score column must exist in the result, or reading
                        // it by name throws.
                        while (dr.Read())
                            if(dr["Score"] != DBNull.Value)
                                accounts.Add(getAccountRow(dr));
                    }
                }
                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        /// <summary>
        /// Despite its name, this reads account rows through getAccountRow, so callers receive the
        /// same kind of objects as from the other account suggestion lists.
        /// </summary>
        public List<object> ListSystemSuggestions(Guid accountId)
        {
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("System_List_Suggestions", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            accounts.Add(getAccountRow(dr));
                    }
                }
                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        #endregion

        #region Relationship Methods

        /// <summary>
        /// Lists the accounts related to accountId when it is on the parent side of a relationship
        /// of the given type. The type is passed through as an int without a check here.
        /// </summary>
        public List<object> ListRelatedAccountsByParent(Guid accountId, int relationshipType)
        {
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Relationship_List_Accounts_ByParentAccountId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    // relationshipType is sent unchanged, so its meaning is whatever the procedure
                    // and callers agree on.
                    cmd.Parameters.AddWithValue("@RelationshipType", relationshipType);
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            accounts.Add(getAccountRow(dr));
                    }
                }

                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Mirror of ListRelatedAccountsByParent, with accountId on the child side of the
        /// relationship.
        /// </summary>
        public List<object> ListRelatedAccountsByChild(Guid accountId, int relationshipType)
        {
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Relationship_List_Accounts_ByChildAccountId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@RelationshipType", relationshipType);
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            accounts.Add(getAccountRow(dr));
                    }
                }

                return accounts; 
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Asks whether the two accounts have a mutual relationship. The answer comes from a
        /// RelationshipCount column in the first row.
        /// </summary>
        public bool MutualRelationshipExists(Guid accountId1, Guid accountId2)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("MutualRelationshipExists", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId1", accountId1);
                    cmd.Parameters.AddWithValue("@AccountId2", accountId2);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // The unboxing cast requires RelationshipCount to be a SQL int. A bigint
                        // or NULL value throws InvalidCastException, which is not caught here. A
                        // count of 1 gives true, 0 gives false, and no row at all also gives
                        // false.
                        if (dr.Read())
                            return ((int)dr["RelationshipCount"]) > 0;
                        else
                            return false;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Checks for a relationship in one direction, with parentAccountId on the parent side and
        /// childAccountId on the child side, so swapping the arguments changes the question.
        /// </summary>
        public bool ParentRelationshipExists(Guid parentAccountId, Guid childAccountId)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("ParentRelationshipExists", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ParentAccountId", parentAccountId);
                    cmd.Parameters.AddWithValue("@ChildAccountId", childAccountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Same RelationshipCount reading as MutualRelationshipExists, with the
                        // same int cast and the same false result when no row comes back.
                        if (dr.Read())
                            return ((int)dr["RelationshipCount"]) > 0;
                        else
                            return false;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Lists accounts related to accountId under the given relationship type through a
        /// procedure keyed on the account itself, not on a parent or child side.
        /// </summary>
        public List<object> ListRelatedAccountsByAccount(Guid accountId, int relationshipType)
        {
            try
            {
                List<object> accounts = new List<object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Relationship_List_Accounts_ByAccountId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@RelationshipType", relationshipType);
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            accounts.Add(getAccountRow(dr));
                    }
                }

                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        #endregion	

        #region Group Methods

        /// <summary>
        /// Returns all groups, mapped through getGroupRow with no filtering.
        /// </summary>
        public List<GroupRow> ListGroups()
        {
            try
            {
                List<GroupRow> groups = new List<GroupRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_List", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            groups.Add(getGroupRow(dr));
                    }
                }

                return groups;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Returns the groups the procedure links to the given account. The result is empty when
        /// there are none.
        /// </summary>
        public List<GroupRow> ListGroupsByAccount(Guid accountId)
        {
            try
            {
                List<GroupRow> groups = new List<GroupRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_List_ByAccountId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            groups.Add(getGroupRow(dr));
                        }
                    }
                }

                return groups;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        #endregion

        #region GroupLink Methods
        /// <summary>
        /// Inserts a link from a group to a key in an external system for an authentication
        /// provider. Unlike GetGroupLink, the provider id is sent as given, without any sentinel
        /// translation.
        /// </summary>
        public void CreateGroupLink(GroupLinkRow link)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupLink_Create", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", link.Id);
                    cmd.Parameters.AddWithValue("@GroupId", link.GroupId);
                    cmd.Parameters.AddWithValue("@ExternalSystem", link.ExternalSystem);
                    // No null substitution is done for ExternalSystem or ExternalSystemKey. A null
                    // value gives a parameter with a null Value, which ADO.NET does not send.
                    cmd.Parameters.AddWithValue("@ExternalSystemKey", link.ExternalSystemKey);
                    cmd.Parameters.AddWithValue("@AuthenticationProviderId", link.AuthenticationProviderId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletes a link only if it belongs to the given group, and throws ItemNotFoundException
        /// when it does not or when the delete touches no row.
        /// </summary>
        public void DeleteGroupLink(Guid groupId, Guid groupLinkId)
        {
            try
            {
                // ListGroupLinksForGroup runs on its own connection before this method opens one,
                // so the check and the delete are two separate round trips.
                if (!this.ListGroupLinksForGroup(groupId).Exists(l => l.Id == groupLinkId))
                    throw new ItemNotFoundException();
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupLink_Delete", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Only the link id reaches the procedure, so the link is first looked up among
                    // the group's own links.
                    cmd.Parameters.AddWithValue("@Id", groupLinkId);
                    // A link removed between the membership check and this call leaves 0 rows
                    // affected, which is reported as ItemNotFoundException like a link that was
                    // never there.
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
        /// Returns every link of a group, mapped through getGroupLinkRow, in the order the
        /// procedure returns them.
        /// </summary>
        public List<GroupLinkRow> ListGroupLinksForGroup(Guid groupId)
        {
            try
            {
                List<GroupLinkRow> groupLinks = new List<GroupLinkRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupLink_List_ByGroupId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@GroupId", groupId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            groupLinks.Add(getGroupLinkRow(dr));
                    }
                }

                return groupLinks;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Finds the group link for an external system key and provider, returning null when no row
        /// matches.
        /// </summary>
        public GroupLinkRow GetGroupLink(string externalSystem, string externalSystemKey, Guid authenticationProviderId)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupLink_Get_ByExternalSystemKey", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ExternalSystem", externalSystem);
                    cmd.Parameters.AddWithValue("@ExternalSystemKey", externalSystemKey);
                    // The sentinel DatabaseConstants.AuthenticationProviders.Any is sent as DBNull
                    // instead of a Guid, letting the procedure treat the provider as unspecified.
                    // The cast to object lets the conditional mix DBNull and Guid.
                    cmd.Parameters.AddWithValue("@AuthenticationProviderId", (authenticationProviderId == DatabaseConstants.AuthenticationProviders.Any) ? (object)DBNull.Value : authenticationProviderId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // Only the first row is mapped, so when the provider is Any and several
                        // links match, the procedure's row order decides the result.
                        if (dr.Read())
                            return getGroupLinkRow(dr);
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
        #endregion

        #region GroupMember Methods 
        /// <summary>
        /// Adds an account to a group under a membership id chosen by the caller. The affected row
        /// count is not checked.
        /// </summary>
        public void CreateGroupMember(GroupMemberRow member)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupMember_Create", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", member.Id);
                    cmd.Parameters.AddWithValue("@GroupId", member.GroupId);
                    cmd.Parameters.AddWithValue("@AccountId", member.AccountId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Removes a membership by group and account rather than by membership id, throwing
        /// ItemNotFoundException when no row was deleted.
        /// </summary>
        public void DeleteGroupMember(Guid groupId, Guid accountId)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupMember_Delete_ByGroupIdAndAccountId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    cmd.Parameters.AddWithValue("@GroupId", groupId);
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
        /// Overload that deletes a membership by its own id and applies the same zero-row check as
        /// the other overload.
        /// </summary>
        public void DeleteGroupMember(Guid id)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupMember_Delete", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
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
        /// Returns one membership row by id, or null when the procedure finds none.
        /// </summary>
        public GroupMemberRow GetGroupMember(Guid id)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupMember_Get", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            return getGroupMemberRow(dr);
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
        /// Returns the membership rows of a group, mapped through getGroupMemberRow.
        /// </summary>
        public List<GroupMemberRow> ListGroupMembers(Guid groupId)
        {
            try
            {
                List<GroupMemberRow> members = new List<GroupMemberRow>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("GroupMember_List_ByGroupId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@GroupId", groupId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            members.Add(getGroupMemberRow(dr));
                    }
                }

                return members;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Unlike ListGroupMembers, this returns the member accounts themselves through
        /// getAccountRow, with no null filtering.
        /// </summary>
        public List<Object> ListGroupMemberAccounts(Guid groupId)
        {
            try
            {
                List<Object> accounts = new List<Object>();

                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Group_List_Accounts_ByGroupId", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@GroupId", groupId);

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            accounts.Add(getAccountRow(dr));
                        }
                    }
                }

                return accounts;
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }
        #endregion

        #region Feed Method

        /// <summary>
        /// Inserts a page tied to a feed, with the page id supplied by the caller.
        /// </summary>
        public void CreatePage(PageRow page)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Page_Create", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", page.Id);
                    cmd.Parameters.AddWithValue("@FeedId", page.FeedId);
                    cmd.Parameters.AddWithValue("@Name", page.Name);
                    // Description is cast to object so that ?? can fall back to DBNull.Value. A
                    // null description is therefore stored as SQL NULL, unlike groups, where it
                    // becomes an empty string.
                    cmd.Parameters.AddWithValue("@Description", (object)page.Description ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@IsBrowsable", page.IsBrowsable);
                    // ExternalAccessLevel is sent as its integer value, so the procedure and the
                    // page type must agree on the numbering.
                    cmd.Parameters.AddWithValue("@ExternalAccessLevel", (int)page.ExternalAccessLevel);
                    // EmailAddress uses the same null-to-DBNull conversion as Description, so a
                    // page without an address stores NULL.
                    cmd.Parameters.AddWithValue("@EmailAddress", (object)page.EmailAddress ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Updates an existing page. FeedId is not sent, so this method cannot move a page to
        /// another feed.
        /// </summary>
        public void UpdatePage(PageRow page)
        {
            try
            {
                using (SqlConnection conn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Page_Update", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", page.Id);
                    cmd.Parameters.AddWithValue("@Name", page.Name);
                    cmd.Parameters.AddWithValue("@Description", (object)page.Description ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@IsBrowsable", page.IsBrowsable);
                    cmd.Parameters.AddWithValue("@ExternalAccessLevel", (int)page.ExternalAccessLevel);
                    cmd.Parameters.AddWithValue("@EmailAddress", (object)page.EmailAddress ?? DBNull.Value);
                    // The affected row count is ignored, so updating an id that matches no page
                    // raises nothing here.
                    cmd.ExecuteNonQuery();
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
