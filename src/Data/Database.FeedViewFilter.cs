/*
 * Reads and writes feed views, suggested feeds, feed view members, page invites, domain security
 * records and the invite list, with each public method running one SQL Server stored procedure
 * over its own connection. A method builds a SqlCommand with named parameters, executes it, and
 * either returns nothing, a scalar test, one mapped row, or a list of mapped rows. Shared private
 * helpers such as getFeedViewRow, getSuggestedFeedRow, getPageInviteRow and getDomainSecurityRow
 * turn the current reader record into a row object. Almost every method routes a SqlException
 * through wrap. The methods keep no state between calls here and need no particular call order.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        #region FeedViewFilter

        /// <summary>
        /// Maps a FeedViewFilter value to the category string it stands for. Each named category
        /// returns its own name, such as Images giving "Images". Both All and any value outside the
        /// listed cases return null, so a caller can't tell those two apart from the result.
        /// </summary>
        private string getFeedViewFilter(FeedViewFilter view)
        {
            switch (view)
            {
                // All means no category restriction, so it gives null, the same result as the
                // default branch.
                case FeedViewFilter.All:
                    return null;
                case FeedViewFilter.Documents:
                    return "Documents";
                case FeedViewFilter.Images:
                    return "Images";
                case FeedViewFilter.Links:
                    return "Links";
                case FeedViewFilter.Questions:
                    return "Questions";
                case FeedViewFilter.Articles:
                    return "Articles";
                case FeedViewFilter.Tasks:
                    return "Tasks";
                default:
                    return null;
            }
        }

        #region Invite

        /// <summary>
        /// Lists invites through Invite_List and fills two account objects on each invite from the
        /// same reader record. Passing null for accepted sends DBNull rather than leaving the
        /// parameter out. An empty result set gives an empty list, never null.
        /// </summary>
        public List<InviteRow> ListInvites(bool? accepted)
        {
            List<InviteRow> invites = new List<InviteRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Invite_List", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        // The cast to object lets both branches of the conditional share one type,
                        // since DBNull and bool have no common type otherwise.
                        cm.Parameters.AddWithValue("@Accepted", accepted == null ? (object)DBNull.Value :  accepted.Value);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                InviteRow invite = getInviteRow(dr);
                                // The creator is read with a null second argument and the invited
                                // user with "I_", so one record yields two different accounts.
                                invite.CreatedBy = getAccountRow(dr, null);
                                invite.User = getAccountRow(dr, "I_");
                                invites.Add(invite);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is passed through wrap and the result rethrown; any other
                // exception type leaves this method unchanged.
                throw wrap(ex);
            }

            return invites;
        }

        #endregion

        #region SuggestedFeed

        /// <summary>
        /// Inserts a suggested feed through SuggestedFeed_Create, passing all four values as given;
        /// what force changes is left to the procedure. The affected row count is not checked, so
        /// this method reports nothing about whether a row was written.
        /// </summary>
        public void CreateSuggestedFeed(Guid id, string name, Guid groupId, bool force)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("SuggestedFeed_Create", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@Name", name);
                        cm.Parameters.AddWithValue("@GroupId", groupId);
                        cm.Parameters.AddWithValue("@Force", force);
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

        #region FeedView

        /// <summary>
        /// Lists the feed views of one account that match a numeric type, using
        /// FeedView_Get_ByType. The type goes to the procedure as a plain int with no range check
        /// here.
        /// </summary>
        public List<FeedViewRow> ListFeedViewsByType(Guid accountId, int type)
        {
            List<FeedViewRow> feedViews = new List<FeedViewRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedView_Get_ByType", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        cm.Parameters.AddWithValue("@Type", type);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // getFeedViewRow is the same mapper used by GetFeedView and
                                // ListFeedViewsByAccountId, so a change to the columns it reads
                                // affects all three methods.
                                feedViews.Add(getFeedViewRow(dr));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return feedViews;
        }

        /// <summary>
        /// Creates a feed view under an account through FeedView_Create, with the caller supplying
        /// the new id.
        /// </summary>
        public void CreateFeedView(Guid id, string name, Guid accountId, int type)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedView_Create", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@Name", name);
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        cm.Parameters.AddWithValue("@Type", type);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Renames a feed view through FeedView_Update. The row count is ignored, so an id that
        /// matches nothing completes without any error raised here.
        /// </summary>
        public void UpdateFeedView(Guid id, string name, Guid accountId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedView_Update", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@Name", name);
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

        /// <summary>
        /// Deletes one feed view by id; as with the update, a missing id raises nothing in this
        /// method.
        /// </summary>
        public void DeleteFeedView(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedView_Delete", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Returns whether the account has the given feed view, judged by the scalar the procedure
        /// returns.
        /// </summary>
        public bool AccountHasFeedView(Guid accountId, Guid feedViewId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("Account_Has_FeedView", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        cm.Parameters.AddWithValue("@FeedViewId", feedViewId);
                        // ExecuteScalar reads the first column of the first row; with no rows it
                        // gives null, Convert.ToInt32 turns that into 0 and the result is false,
                        // while a value of 3 gives true.
                        return Convert.ToInt32(cm.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Returns the ids of the suggested feeds linked to an account, in the order the procedure
        /// yields them, or an empty list when there are none.
        /// </summary>
        public List<Guid> GetSuggestedFeedIdsByAccountId(Guid AccountId)
        {
            List<Guid> feedIds = new List<Guid>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("SuggestedFeed_List_ByAccountId", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@AccountId", AccountId);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The id is read by ordinal from the first column, so the
                                // procedure must keep the Guid in that position; a value that is
                                // not a Guid makes the cast throw.
                                feedIds.Add((Guid)dr[0]);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return feedIds;
        }

        /// <summary>
        /// Fetches one suggested feed by id, or null when the procedure returns no rows.
        /// </summary>
        public SuggestedFeedRow GetSuggestedFeed(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("SuggestedFeed_Get", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            // Only the first record is read; any further rows are left unread when
                            // the reader is disposed.
                            if (dr.Read())
                            {
                                return getSuggestedFeedRow(dr);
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
        /// Fetches one feed view by id, or null when none matches; returning from inside the using
        /// blocks still disposes the reader, command and connection.
        /// </summary>
        public FeedViewRow GetFeedView(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedView_Get", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                return getFeedViewRow(dr);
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
        /// Lists all feed views owned by an account, mapped with the same helper as the other feed
        /// view reads.
        /// </summary>
        public List<FeedViewRow> ListFeedViewsByAccountId(Guid accountId)
        {
            List<FeedViewRow> feedViews = new List<FeedViewRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedView_List_ByAccountId", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                feedViews.Add(getFeedViewRow(dr));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return feedViews;
        }

        /// <summary>
        /// Lists suggested feeds, either for one group or without a group argument.
        /// </summary>
        public List<SuggestedFeedRow> ListSuggestedFeedsbyGroupId(Guid? groupId)
        {
            List<SuggestedFeedRow> feeds = new List<SuggestedFeedRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("SuggestedFeed_List_ByGroupId", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        
                        // When groupId is null no @GroupId parameter is sent at all, rather than
                        // DBNull, so the result depends on how the procedure treats a missing
                        // argument.
                        if(groupId.HasValue)
                            cm.Parameters.AddWithValue("@GroupId", groupId);

                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                feeds.Add(getSuggestedFeedRow(dr));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return feeds;
        }

        #endregion

        #region FeedViewMember

        /// <summary>
        /// Returns the account ids that belong to a feed filter for one feed view type.
        /// </summary>
        public List<Guid> ListFeedViewMemberAccountIds(Guid feedFilterId, FeedViewType feedViewType)
        {
            List<Guid> feedFilterMembers = new List<Guid>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedViewMemberAccountId_List_ByFeedFilterIdAndFeedType", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
                        // The enum is sent as its underlying int, so the numbers behind
                        // FeedViewType must match what the procedure expects.
                        cm.Parameters.AddWithValue("@FeedType", (int)feedViewType);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The column is turned into text and parsed back into a Guid; a
                                // value that does not parse raises FormatException, which the
                                // SqlException catch below does not wrap.
                                feedFilterMembers.Add(Guid.Parse(dr["AccountId"].ToString()));    
                            }

                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return feedFilterMembers;
        }

        /// <summary>
        /// Lists the member rows of a feed view, each mapped by getFeedViewMemberRow; no members
        /// gives an empty list.
        /// </summary>
        public List<FeedViewMemberRow> ListFeedViewMembers(Guid feedViewId)
        {
            List<FeedViewMemberRow> feedViewMembers = new List<FeedViewMemberRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedViewMember_List_ByFeedViewId", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@FeedViewId", feedViewId);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                feedViewMembers.Add(getFeedViewMemberRow(dr));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return feedViewMembers;
        }

        public void UpdateAccountAffinityCache(Guid accountId)
        {
            // This method has no catch block, so a SqlException reaches the caller as raised,
            // without passing through wrap.
            using (SqlConnection cn = getConnection())
            {
                using (SqlCommand cm = new SqlCommand("AccountAffinityCache_Update_Account", cn))
                {
                    cm.CommandType = CommandType.StoredProcedure;
                    cm.Parameters.AddWithValue("@ParentAccountId", accountId);
                    cm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Adds a member to a feed view through FeedViewFeedFilterMember_Create, linking the view
        /// id and the filter id under a caller-supplied id.
        /// </summary>
        public void CreateFeedViewMember(Guid id, Guid feedViewId, Guid feedFilterId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("FeedViewFeedFilterMember_Create", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@FeedViewId", feedViewId);
                        cm.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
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
        #endregion

        #region PageInvite

        /// <summary>
        /// Marks a page invite accepted. Unlike AcceptInvite, the affected row count is not
        /// checked, so an unknown id raises no ItemNotFoundException here.
        /// </summary>
        public void AcceptPageInvite(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("PageInvite_Accept", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletes a page invite by id, again without checking how many rows were removed.
        /// </summary>
        public void DeletePageInvite(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("PageInvite_Delete", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Fetches one page invite by id, or null when no row comes back.
        /// </summary>
        public PageInviteRow GetPageInvite(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("PageInvite_Get", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                return getPageInviteRow(dr);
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
        /// Lists every page invite recorded for an account, mapped by getPageInviteRow.
        /// </summary>
        public List<PageInviteRow> ListPageInvitesByAccountId(Guid accountId)
        {
            List<PageInviteRow> invites = new List<PageInviteRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("PageInvite_List_ByAccountId", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                invites.Add(getPageInviteRow(dr));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return invites;
        }

        public List<PageInviteRow> ListPageInvitesByPageId(Guid pageId)
        {
            List<PageInviteRow> invites = new List<PageInviteRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("PageInvite_List", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@PageId", pageId);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                invites.Add(getPageInviteRow(dr));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return invites;
        }

        #endregion

        #region Domain Security Provider

        /// <summary>
        /// Returns whether a domain security record includes a group, true only when the scalar
        /// converts to a number above zero, so no rows also means false.
        /// </summary>
        public bool DomainSecurityContainsGroup(Guid domainSecurityId, Guid groupId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurity_Contains_Group", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", domainSecurityId);
                        cm.Parameters.AddWithValue("@GroupId", groupId);                        
                        return Convert.ToInt32(cm.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Creates a domain security record, with the provider id optional.
        /// </summary>
        public void CreateDomainSecurity(Guid id, Guid? domainSecurityProviderId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurity_Create", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);

                        // A null provider id leaves the parameter out entirely instead of sending
                        // DBNull, so the procedure's handling of an absent argument applies;
                        // UpdateDomainSecurity below sends DBNull instead.
                        if(domainSecurityProviderId.HasValue)
                         cm.Parameters.AddWithValue("@DomainSecurityProviderId", domainSecurityProviderId.Value);


                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Updates the provider of a domain security record; the row count is not checked.
        /// </summary>
        public void UpdateDomainSecurity(Guid id, Guid? domainSecurityProviderId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurity_Update", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);

                        // Null becomes DBNull here, so the parameter is always sent and can clear
                        // an existing provider.
                        cm.Parameters.AddWithValue("@DomainSecurityProviderId", domainSecurityProviderId == null ? (object)DBNull.Value : domainSecurityProviderId.Value);

                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Deletes a domain security record by id, without checking whether a row was removed.
        /// </summary>
        public void DeleteDomainSecurity(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurity_Delete", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Fetches one domain security record by id, or null when none matches.
        /// </summary>
        public DomainSecurityRow GetDomainSecurity(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurity_Get", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@Id", id);
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                return getDomainSecurityRow(dr);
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
        /// Builds a DomainSecurityRow from the current reader record; it is shared by
        /// GetDomainSecurity and ListDomainSecurity, so both need Id and DomainSecurityProviderId
        /// columns.
        /// </summary>
        private static DomainSecurityRow getDomainSecurityRow(SqlDataReader reader)
        {
            var id = (Guid)reader["Id"];
            // A database NULL in the provider column becomes an empty Guid? rather than
            // Guid.Empty, so callers can tell "no provider" from a real id.
            var domainSecurityProviderId = reader["DomainSecurityProviderId"] != DBNull.Value ? (Guid?)reader["DomainSecurityProviderId"] : new Guid?();
            return new DomainSecurityRow(id, domainSecurityProviderId);
        }

        /// <summary>
        /// Lists every domain security record; the procedure takes no parameters, and an empty
        /// table gives an empty list.
        /// </summary>
        public List<DomainSecurityRow> ListDomainSecurity()
        {
            List<DomainSecurityRow> rows = new List<DomainSecurityRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurity_List", cn))
                    {
                        cm.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader dr = cm.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                rows.Add(getDomainSecurityRow(dr));
                            }
                        }

                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
            return rows;
        }

        /// <summary>
        /// Grants a group an access level on a domain security record through
        /// DomainSecurityGroup_Create.
        /// </summary>
        public void CreateDomainSecurityGroup(Guid id, Guid groupId, int accessLevel, Guid domainSecurityId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurityGroup_Create", cn))
                    {
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@GroupId", groupId);
                        cm.Parameters.AddWithValue("@AccessLevel", accessLevel);
                        // CommandType is set after some parameters are added; that order is
                        // harmless because everything is in place before ExecuteNonQuery runs.
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Grants an account an access level on a domain security record, with the same parameter
        /// pattern as the group version.
        /// </summary>
        public void CreateDomainSecurityAccount(Guid id, Guid accountId, int accessLevel, Guid domainSecurityId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurityAccount_Create", cn))
                    {
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@AccountId", accountId);
                        cm.Parameters.AddWithValue("@AccessLevel", accessLevel);
                        cm.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);
                        cm.CommandType = CommandType.StoredProcedure;
                        cm.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Changes a group's access level or record link and treats zero affected rows as a missing
        /// item.
        /// </summary>
        public void UpdateDomainSecurityGroup(Guid id, Guid groupId, int accessLevel, Guid domainSecurityId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlCommand cm = new SqlCommand("DomainSecurityGroup_Update", cn))
                    {
                        cm.Parameters.AddWithValue("@Id", id);
                        cm.Parameters.AddWithValue("@GroupId", groupId);
                        cm.Parameters.AddWithValue("@AccessLevel", accessLevel);
                        cm.Parameters.AddWithValue("@DomainSecurityId", domainSecurityId);
                        cm.CommandType = CommandType.StoredProcedure;
                        // ItemNotFoundException is not a SqlException, so it escapes the catch
                        // below unwrapped; if the procedure suppresses row counts, ExecuteNonQuery
                        // returns -1 and no exception is raised.
                        if (cm.ExecuteNonQuery() == 0) { throw new Nordetra.Data.ItemNotFoundException(); }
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
