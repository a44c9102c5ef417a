/*
 * Stores and reads hyperlinks, activities of several kinds, tasks, message text, accounts looked
 * up by login or among deleted ones, follower stats and suggested-feed refreshes, all through SQL
 * Server stored procedures. Each call gets its own connection from getConnection, and most methods
 * turn a SqlException into the exception that wrap returns. Readers map only the first row through
 * a get…Row helper and return null when there is none. Writers that touch several tables share one
 * SqlTransaction across their commands. Activity creation runs in a fixed order: insert the row
 * naming the first feed filter, optionally index words, call deliverActivity on the same
 * connection and transaction, then commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Nordetra.Data;
using Pulse;

namespace Pulse.Data
{
	/// <summary>
	/// Sql Server database implmentation
	/// </summary>
	public partial class Database : IDatabase
	{
            /// <summary>
            /// Deliver all pending activities
            /// </summary>
            public void DeliverPendingActivities()
            {
                // All delivery work happens inside one parameterless stored procedure, and nothing
                // is returned to the caller, so how much was delivered is not visible here.
                try
                {
                    // Later calls need the connection from getConnection to be open already. The
                    // nested using blocks dispose the command and then the connection on every
                    // exit, including when wrap throws.
                    using (SqlConnection cn = getConnection())
                    using (SqlCommand cmd = new SqlCommand("Activity_Deliver_Pending", cn))
                    {
                        // CommandTimeout is in seconds, so this allows 10000 s (about 2.8 hours)
                        // instead of the 30-second default, which keeps a large pending batch from
                        // being cut off client-side.
                        cmd.CommandTimeout = 10000;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (SqlException ex)
                {
                    // Only SqlException is converted here. Any other exception, such as one from
                    // getConnection that is not a SqlException, propagates unchanged.
                    throw wrap(ex);
                }
            }


        /// <summary>
        /// Force suggested feeds for an account
        /// </summary>
        /// <param name="accountId"></param>
        public void ForceSuggestedFeedsForAccount(Guid accountId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("SuggestedFeed_ForceByAccount", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // ExecuteNonQuery's row count is ignored, so an account with nothing to
                    // refresh is not treated as an error.
                    cmd.Parameters.AddWithValue("@AccountId", accountId);                    
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Force refresh suggest feed
        /// </summary>
        /// <param name="feedViewId"></param>
        public void ForceSuggestedFeed(Guid feedViewId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("SuggestedFeed_Force", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@FeedViewId", feedViewId);
                    // As with the per-account variant, the affected-row count is discarded and the
                    // call succeeds even if the feed view id matches nothing.
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Set the delivery state of an activity delivery
        /// </summary>
        /// <param name="state"></param>
        /// <param name="id"></param>
        public void SetActivityDeliveryState(Guid id, ActivityDeliveryState state)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("ActivityDelivery_Set_State", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ActivityDeliveryId", id);
                    // AddWithValue sends the enum as its underlying integral value, so the
                    // procedure receives a number, not the enum name.
                    cmd.Parameters.AddWithValue("@State", state);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        ///<summary>
        /// Get an account's credentials by form login
        ///</summary>
        ///<param name="username">The user name on the login form</param>
        ///<remarks>This should only be called by the authentication service</remarks>
        public object GetAccountByLogin(string username)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_GetByLogin", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@UserName", username);

                    // Only the first row is mapped; any further rows are ignored. When nothing
                    // matches, null is returned. The reader is disposed before the command and
                    // connection because of the nesting order.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getAccountRow(dr, null) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }






		/// <summary>
		/// Get a single deleted acount
		/// </summary>
		/// <param name="id">The id of the account to retrieve</param>
		/// <returns>The deleted account.  Null, if not found</returns>
	    public object GetAccountDeleted(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Account_GetDeleted", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);

                    // This uses the same getAccountRow mapping, with null as the second argument,
                    // as the login lookup, so both methods return the same kind of object. Null
                    // means no deleted account has this id.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getAccountRow(dr, null) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }




        /// <summary>
        /// Unlike the other methods here there is no try/catch, so a SqlException reaches the
        /// caller unwrapped. The caller supplies the Id, so the same row id must not be inserted
        /// twice.
        /// </summary>
        public void CreateHyperlink(HyperlinkRow row)
        {
            using (SqlConnection cn = getConnection())
            using (SqlCommand cmd = new SqlCommand("Hyperlink_Create", cn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@Id", row.Id);
                // A parameter whose value is null is not sent at all, and the procedure then
                // reports it as missing. Mapping null to DBNull.Value sends an explicit SQL NULL
                // instead. LinkUrl gets no such mapping.
                cmd.Parameters.AddWithValue("@Title", (object)row.Title ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Description", (object)row.Description ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@LinkUrl", row.LinkUrl);                
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Index a hyperlink, creating a row in the database if it does not already exist
        /// </summary>
        /// <param name="linkUrl"></param>
        /// <returns></returns>
        public Guid IndexHyperlink(string linkUrl)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Hyperlink_GetIndex", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@LinkUrl", linkUrl);                    
                    // ExecuteScalar reads the first column of the first row. No row gives null and
                    // a NULL column gives DBNull, and the Guid unboxing then throws
                    // NullReferenceException or InvalidCastException. Neither of those passes
                    // through wrap.
                    return (Guid)cmd.ExecuteScalar();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// List experts by tag
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public List<ExpertRow> ListExpertsByTag(string tag)
        {
            // The list is created before the try, so a tag with no experts returns an empty list
            // rather than null.
            List<ExpertRow> rows = new List<ExpertRow>();

            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("List_List_Experts_ByTag", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Tag", tag);
                    // Each row read becomes one ExpertRow through getExpertRow, in the order the
                    // procedure returns them.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        while (dr.Read())
                            rows.Add(getExpertRow(dr));
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }

            return rows;
        }


        /// <summary>
        /// Returns null when the procedure yields no row for the page. Otherwise only the first row
        /// is mapped.
        /// </summary>
        public PageFollowerStatsRow GetPageFollowerStats(Guid pageId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Page_Get_Follower_Stats", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@PageId", pageId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getPageFollowerStatsRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Mirrors GetPageFollowerStats for lists: the first row is mapped through
        /// getListFollowerStatsRow, and null means no row.
        /// </summary>
        public ListFollowerStatsRow GetListFollowerStats(Guid listId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("List_Get_Follower_Stats", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@ListId", listId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getListFollowerStatsRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// The metadata update, plus two inserts per thumbnail, run in one transaction, so either
        /// all of them are committed or none. For example, two thumbnails give five commands before
        /// the commit. An empty sequence updates only the metadata, and a null sequence makes the
        /// foreach throw.
        /// </summary>
        public void UpdateHyperlinkMetadata(Guid id, string title, string description, IEnumerable<FileRow> thumbnails)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    // This transaction is not in a using block. If anything throws before Commit,
                    // it is never committed and is discarded when the connection is disposed.
                    SqlTransaction tran = cn.BeginTransaction();

                    // Update the basic info
                    using (SqlCommand cmd = new SqlCommand("Hyperlink_UpdateMetadata", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", id);
                        // Title and description may be null and are stored as SQL NULL. The
                        // thumbnail fields below are passed without that mapping.
                        cmd.Parameters.AddWithValue("@Title", (object)title ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);
                        // When a connection has a pending local transaction, SqlCommand throws
                        // InvalidOperationException if its Transaction property is not set. Every
                        // command below therefore assigns tran.
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    // Add the thumbnail(s)
                    foreach (FileRow f in thumbnails)
                    {
                        // The file row is written first, and then the thumbnail row that points at
                        // it through @FileId, keeping each pair in this order.
                        using (SqlCommand cmd = new SqlCommand("File_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", f.Id);
                            cmd.Parameters.AddWithValue("@ContentType", f.ContentType);
                            cmd.Parameters.AddWithValue("@CreatedBy", f.CreatedBy);
                            cmd.Parameters.AddWithValue("@Data", f.Data);
                            cmd.Parameters.AddWithValue("@FileName", f.FileName);
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqlCommand cmd = new SqlCommand("HyperlinkThumbnail_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            // The thumbnail row's own Id and its FileId are both f.Id, so each
                            // thumbnail shares its id with the file it refers to.
                            cmd.Parameters.AddWithValue("@Id", f.Id);
                            cmd.Parameters.AddWithValue("@HyperlinkId", id);
                            cmd.Parameters.AddWithValue("@FileId", f.Id);
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // This is reached only after the metadata update and every thumbnail pair have
                    // succeeded.
                    tran.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Delete the specified hyperlink
        /// </summary>
        /// <param name="hyperlinkId"></param>
        public void DeleteHyperlink(Guid hyperlinkId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Hyperlink_Delete", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", hyperlinkId);
                    // ExecuteNonQuery returns the affected-row count. Zero rows means no hyperlink
                    // had this id, so ItemNotFoundException is thrown. It is not a SqlException,
                    // so it bypasses wrap.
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
        /// Get the specified hyperlink
        /// </summary>
        /// <param name="hyperlinkId"></param>
        public HyperlinkRow GetHyperlink(Guid hyperlinkId)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Hyperlink_Get", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", hyperlinkId);
                    // Lookup by primary id. Null means not found, and only the first row is
                    // mapped.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getHyperlinkRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }



        /// <summary>
        /// Get the specified hyperlink
        /// </summary>
        /// <param name="linkUrl"></param>
        public HyperlinkRow GetHyperlink(string linkUrl)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("Hyperlink_Get_ByLinkUrl", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@LinkUrl", linkUrl);
                    // This overload looks up by URL string instead of id and maps the first row
                    // with the same getHyperlinkRow helper, so both overloads return the same
                    // shape.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getHyperlinkRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }




		/// <summary>
		/// Create a new account related activity
		/// </summary>
		/// <param name="row">The account related activity to create</param>
		/// <param name="feedFilters">A collection of feed filters to which the account related activity of this type will be delivered.</param>
        public void CreateAccountRelatedActivity(AccountRelatedActivityRow row, Guid[] feedFilters)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    // The transaction is in a using block. Disposing it without Commit, for
                    // example after a throw from the insert or from deliverActivity, rolls back
                    // the activity row.
                    using (SqlTransaction tran = cn.BeginTransaction())
                    {
                        using (SqlCommand cmd = new SqlCommand("AccountRelatedActivity_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", row.Id);
                            cmd.Parameters.AddWithValue("@AccountRelatedActivityType", row.ActivityType);
                            cmd.Parameters.AddWithValue("@ReferencedAccountId", row.ReferencedAccountId);
                            // The nullable id is boxed to object so the ?? can fall back to
                            // DBNull.Value. A missing reference is stored as SQL NULL.
                            cmd.Parameters.AddWithValue("@ReferencedFeedFilterId", row.ReferencedFeedFilterId ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@CreatedBy", row.CreatedBy);
                            // First() throws InvalidOperationException on an empty array. That
                            // happens after the transaction has begun and is not caught here, so
                            // feedFilters must contain at least one id.
                            cmd.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                            cmd.Parameters.AddWithValue("@SourceId", row.SourceId ?? (object)DBNull.Value);
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }

                        // The whole feedFilters array, including the first id already stored on
                        // the row, goes to deliverActivity on the same connection and transaction.
                        // The last argument is null because no word index was built for this
                        // activity type.
                        deliverActivity(row.Id, feedFilters, cn, tran, null);
                        tran.Commit();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }



        /// <summary>
        /// Create activity
        /// </summary>
        /// <param name="row"></param>
        public void CreateActivity(ActivityRow row, string[] words, Guid[] feedFilters)
        {
            // Public callers always get delivery to search subscriptions. Only the private
            // overload can turn it off.
            CreateActivity(row, words, feedFilters, true);
        }

        /// <summary>
        /// Search subscriptions receive the activity only when deliverToSearchSubscriptions is set.
        /// </summary>
        void CreateActivity(ActivityRow row, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            try
            {
                // The transaction is declared after the connection, so it is disposed first,
                // rolling back uncommitted work before the connection closes.
                using (SqlConnection cn = getConnection())
                using (SqlTransaction tran = cn.BeginTransaction())
                {
                    using (SqlCommand cmd = new SqlCommand("Activity_Create", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@Id", row.Id);
                        cmd.Parameters.AddWithValue("@CompletedBy", (object)row.CompletedBy ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@CompletedUtc", row.CompletedUtc ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@CreatedBy", row.CreatedBy);
                        cmd.Parameters.AddWithValue("@Deleted", row.Deleted);
                        cmd.Parameters.AddWithValue("@DueUtc", row.DueUtc ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@FileId", (object)row.FileId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Html", (object)row.Html ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@HyperlinkId", (object)row.HyperlinkId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@HyperlinkThumbnailId", (object)row.HyperlinkThumbnailId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ImageId", (object)row.ImageId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Importance", (object)row.Importance ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferencedActivityId", (object)row.ReferencedActivityId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferencedAccountId", (object)row.ReferencedAccountId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferencedBadgeId", (object)row.ReferencedBadgeId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferencedFeedFilterId", (object)row.ReferencedFeedFilterId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferencedListId", (object)row.ReferencedListId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ReferencedPageId", (object)row.ReferencedPageId ?? DBNull.Value);
                        // The @SourceId parameter takes its value from row.Source.
                        cmd.Parameters.AddWithValue("@SourceId", (object)row.Source ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@SubType", (object)row.SubType ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Text", (object)row.Text ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ThreadSequence", (object)row.ThreadSequence ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Title", (object)row.Title ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Type", row.Type);
						cmd.Parameters.AddWithValue("@VideoId", (object)row.VideoId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Vote", (object)row.Vote ?? DBNull.Value);
                        // Only the first feed filter is stored on the activity row. The rest reach
                        // the activity through deliverActivity.
                        cmd.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                        //new verb model 
                        cmd.Parameters.AddWithValue("@SubjectEntityId", (object)row.SubjectEntityId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@VerbId", (object)row.VerbId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@DirectObjectEntityId", (object)row.DirectObjectEntityId ?? DBNull.Value);
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                    }

                    // Words are indexed only after the activity row exists, under its id and
                    // inside the same transaction. The ids that indexActivityWords returns are
                    // then handed to delivery.
                    List<Guid> addedFilterWords = indexActivityWords(row.Id, words, cn, tran);
                    // With the flag set, the indexed ids go to deliverActivity. For example, three
                    // returned ids are passed as a three-element array. With the flag clear, an
                    // empty array is passed instead, which differs from the null used by the
                    // related-activity creators.
                    deliverActivity(row.Id, feedFilters, cn, tran, deliverToSearchSubscriptions ? addedFilterWords.ToArray() : new Guid[0]);
                    tran.Commit();
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }








		/// <summary>
		/// Create a new page related activity
		/// </summary>
		/// <param name="row">The page related activity to create</param>
		/// <param name="feedFilters">A collection of feed filters to which the page related activity of this type will be delivered.</param>
        public void CreatePageRelatedActivity(PageRelatedActivityRow row, Guid[] feedFilters)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlTransaction tran = cn.BeginTransaction())
                    {
                        // The insert follows the same pattern as the account-related creator:
                        // typed reference, creator, first feed filter and an optional source. An
                        // empty feedFilters throws at First().
                        using (SqlCommand cmd = new SqlCommand("PageRelatedActivity_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", row.Id);
                            cmd.Parameters.AddWithValue("@PageRelatedActivityType", row.ActivityType);
                            cmd.Parameters.AddWithValue("@ReferencedPageId", row.ReferencedPageId);
                            cmd.Parameters.AddWithValue("@CreatedBy", row.CreatedBy);
                            cmd.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                            cmd.Parameters.AddWithValue("@SourceId", row.SourceId ?? (object)DBNull.Value);
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }

                        // Delivery uses the same transaction and passes null for word ids. Commit
                        // runs only if both the insert and delivery succeed.
                        deliverActivity(row.Id, feedFilters, cn, tran, null);
                        tran.Commit();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }







		/// <summary>
		/// Create a new list related activity
		/// </summary>
		/// <param name="row">The list related activity to create</param>
		/// <param name="feedFilters">A collection of feed filters to which the list related activity of this type will be delivered.</param>
        public void CreateListRelatedActivity(ListRelatedActivityRow row, Guid[] feedFilters)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlTransaction tran = cn.BeginTransaction())
                    {
                        // Same shape as the page-related creator, but the reference column is the
                        // list id.
                        using (SqlCommand cmd = new SqlCommand("ListRelatedActivity_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", row.Id);
                            cmd.Parameters.AddWithValue("@ListRelatedActivityType", row.ActivityType);
                            cmd.Parameters.AddWithValue("@ReferencedListId", row.ReferencedListId);
                            cmd.Parameters.AddWithValue("@CreatedBy", row.CreatedBy);
                            cmd.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                            cmd.Parameters.AddWithValue("@SourceId", row.SourceId ?? (object)DBNull.Value);
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }

                        // Insert and delivery commit together. A throw in either leaves the using
                        // block without Commit and rolls both back.
                        deliverActivity(row.Id, feedFilters, cn, tran, null);
                        tran.Commit();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
        /// Get a single account related activity
        /// </summary>
        /// <param name="id">The id of the AccountRelatedActivity to retrieve</param>
        /// <returns></returns>
        public AccountRelatedActivityRow GetAccountRelatedActivity(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("AccountRelatedActivity_Get", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The first row is mapped through getAccountRelatedActivityRow. Null means no
                    // such activity.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getAccountRelatedActivityRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Get a single page related activity
        /// </summary>
        /// <param name="id">The id of the PageRelatedActivity to retrieve</param>
        /// <returns></returns>
        public PageRelatedActivityRow GetPageRelatedActivity(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("PageRelatedActivity_Get", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // As with the account-related getter, only the first row is read, and the
                    // result is null when there is none.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getPageRelatedActivityRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


        /// <summary>
        /// Get a single list related activity
        /// </summary>
        /// <param name="id">The id of the ListRelatedActivity to retrieve</param>
        /// <returns></returns>
        public ListRelatedActivityRow GetListRelatedActivity(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("ListRelatedActivity_Get", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The first row or null, mapped through getListRelatedActivityRow.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getListRelatedActivityRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }



        /// <summary>
        /// Get a single badge related activity
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public BadgeRelatedActivityRow GetBadgeRelatedActivity(Guid id)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                using (SqlCommand cmd = new SqlCommand("BadgeRelatedActivity_Get", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Id", id);
                    // The first row or null, mapped through getBadgeRelatedActivityRow.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        return dr.Read() ? getBadgeRelatedActivityRow(dr) : null;
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }


		/// <summary>
		/// Create a new badge related activity
		/// </summary>
		/// <param name="row"></param>
		/// <param name="feedFilters">A collection of feed filters to which the badge related activity of this type will be delivered.</param>
        public void CreateBadgeRelatedActivity(BadgeRelatedActivityRow row, Guid[] feedFilters)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlTransaction tran = cn.BeginTransaction())
                    {
                        // The badge-related insert, like the other related creators, needs at
                        // least one feed filter for @ToFeedFilterId.
                        using (SqlCommand cmd = new SqlCommand("BadgeRelatedActivity_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", row.Id);
                            cmd.Parameters.AddWithValue("@BadgeRelatedActivityType", row.ActivityType);
                            cmd.Parameters.AddWithValue("@ReferencedBadgeId", row.ReferencedBadgeId);
                            cmd.Parameters.AddWithValue("@CreatedBy", row.CreatedBy);
                            cmd.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());
                            cmd.Parameters.AddWithValue("@SourceId", row.SourceId ?? (object)DBNull.Value);
                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }

                        // Delivery receives all the filters and no word ids, then the commit makes
                        // the insert and delivery visible together.
                        deliverActivity(row.Id, feedFilters, cn, tran, null);
                        tran.Commit();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }



        /// <summary>
        /// Removes every word-index entry for one activity using the caller's connection and
        /// transaction, so it joins the caller's commit or rollback. Exceptions are left to the
        /// caller to wrap.
        /// </summary>
        private void DeleteActivityWordIndex(Guid id, SqlConnection connection, SqlTransaction transaction)
        {
            using (SqlCommand cmd = new SqlCommand("ActivityWordIndex_Delete", connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@ActivityId", id);
                cmd.Transaction = transaction;
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Updates a message's title, text and HTML, then rebuilds its word index, all in one
        /// transaction so the stored text and its index stay in step.
        /// </summary>
        public void SetMessageText(Guid id, string title, string text, string html)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlTransaction tran = cn.BeginTransaction())
                    {
                        using (SqlCommand cmd = new SqlCommand("Message_Update_Text", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", id);
                            cmd.Parameters.AddWithValue("@Title", (object)title ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@Html", (object)html ?? DBNull.Value);
                            // Text is passed without null mapping, unlike title and html.
                            cmd.Parameters.AddWithValue("@Text", text);
                            cmd.Transaction = tran;
                            // Zero affected rows means no message had this id. Throwing here skips
                            // the reindex, and disposing the uncommitted transaction rolls back.
                            if (cmd.ExecuteNonQuery() == 0)
                                throw new NotFoundPulseException();
                        }

                        // reindex words
                        var parser = new Pulse.Text.WordParser();
                        // The words come from the text followed by a space and the title. A null
                        // title concatenates as empty, so only the text is parsed.
                        string[] words = parser.Parse(text + " " + title);
                        // Old index entries are deleted before the new words are indexed, so words
                        // no longer in the message do not stay searchable. Both steps commit or
                        // roll back with the text update.
                        DeleteActivityWordIndex(id, cn, tran);
                        indexActivityWords(id, words, cn, tran);
                        tran.Commit();
                    }
                }
            }
            catch (SqlException ex)
            {
                throw wrap(ex);
            }
        }

        /// <summary>
		/// Create a task
		/// </summary>
		/// <param name="task"></param>
        public void CreateTask(TaskRow task, 
                                        string[] words, 
                                        Guid[] feedFilters, 
                                        bool deliverToSearchSubscriptions
		)
        {
            try
            {
                using (SqlConnection cn = getConnection())
                {
                    using (SqlTransaction tran = cn.BeginTransaction())
                    {
                        using (SqlCommand cmd = new SqlCommand("Task_Create", cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@Id", task.Id);
                            cmd.Parameters.AddWithValue("@Title", (object)task.Title ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@Text", (object)task.Text ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@CreatedBy", task.CreatedBy);
                            cmd.Parameters.AddWithValue("@CompletedBy", (object)task.CompletedBy ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@CompletedUtc", task.CompletedUtc ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@Importance", task.Importance);
                            cmd.Parameters.AddWithValue("@DueUtc", task.DueUtc ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@SourceId", task.SourceId ?? (object)DBNull.Value);

                            // Unlike the activity creators, an empty feedFilters array is allowed
                            // here. The @ToFeedFilterId parameter is then simply not sent.
                            if (feedFilters.Length > 0)
                                cmd.Parameters.AddWithValue("@ToFeedFilterId", feedFilters.First());

                            cmd.Transaction = tran;
                            cmd.ExecuteNonQuery();
                        }

                        List<Guid> addedFilterWords = indexActivityWords(task.Id, words, cn, tran);
                        // Delivery runs even when feedFilters is empty. The indexed word ids are
                        // passed only when deliverToSearchSubscriptions is set, and an empty array
                        // otherwise, as in CreateActivity.
                        deliverActivity(task.Id, feedFilters, cn, tran, deliverToSearchSubscriptions ? addedFilterWords.ToArray() : new Guid[0]);
                        tran.Commit();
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
