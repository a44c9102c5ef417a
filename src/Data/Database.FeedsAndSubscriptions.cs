/*
 * Maps account, feed, feed filter and subscription operations onto SQL Server stored procedures
 * through ADO.NET. Each method gets a connection from getConnection, builds a SqlCommand that
 * names one procedure, binds its arguments by parameter name, and runs it as a non-query, a scalar
 * or a reader. Reader rows go to shared mappers such as getFeedRow, getFeedFilterRow and
 * getFeedSubscriptionRow. The reader-based single-row lookups return null when no row comes back,
 * list methods return an empty list, and every delete method turns zero affected rows into
 * ItemNotFoundException. Optional values are sent as DBNull.Value, and most methods pass a
 * SqlException through wrap before rethrowing.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Nordetra.Data;
#endregion

namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        #region IDatabase Members

        #region Accounts

        /// <summary>
        /// Records activity for an account through Account_Update_LastOnline. Unlike its siblings,
        /// it runs the command inside Retry.OnDeadlock. It also routes non-SQL exceptions through
        /// Diag.Utility.HelpThrow before rethrowing them.
        /// </summary>
        public void UpdateAccountLastOnline(Guid accountId)
        {
            try
            {
                // The connection is taken once, outside the delegate. Every invocation of the
                // delegate by Retry.OnDeadlock therefore uses this same connection, and the
                // connection is disposed only after that call returns.
                using (SqlConnection connection = getConnection())
                    Retry.OnDeadlock(() => {
                    // The command is built inside the delegate, so each invocation gets a fresh
                    // command and parameter collection rather than one that already holds
                    // @AccountId.
                    using (SqlCommand command = new SqlCommand("Account_Update_LastOnline", connection))
                    {
                        // Setting CommandType to StoredProcedure makes SqlClient treat the command
                        // text as a procedure name and bind the added parameters by name; every
                        // method below follows the same pattern.
                        command.CommandType = CommandType.StoredProcedure;

                        command.Parameters.AddWithValue("@AccountId", accountId);

                        command.ExecuteNonQuery();
                    }
                    });
            }
            catch (SqlException e)
            {
                // SqlException is matched first, so a SQL failure that escapes the delegate goes
                // to wrap and never reaches the general handler below.
                throw wrap(e);
            }
            catch (Exception e)
            {
                // Any other exception is handed to the diagnostics helper and then rethrown with a
                // bare throw, which keeps the original exception object and its stack trace for
                // the caller.
                Diag.Utility.HelpThrow(TraceEventType.Error, e);
                throw;
            }
        }

        /// <summary>
        /// Returns the stored last-online time for an account, or null when the procedure yields a
        /// database NULL.
        /// </summary>
        public DateTime? GetAccountLastOnline(Guid accountId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Account_Get_LastOnline", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);

                    // ExecuteScalar reads only the first column of the first row; any other
                    // columns or rows the procedure returns are ignored.
                    object lastOnline = command.ExecuteScalar();
                    // Only DBNull.Value is mapped to null; any other value must be a DateTime for
                    // the cast below to succeed.
                    if (lastOnline == DBNull.Value)
                        return null;
                    // SQL Server datetime values come back with Kind Unspecified. SpecifyKind
                    // marks the value as UTC without shifting it, so 14:30 stays 14:30 but is
                    // treated as UTC by any later ToLocalTime or comparison.
                    return DateTime.SpecifyKind((DateTime)lastOnline, DateTimeKind.Utc);
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Lists the followed accounts seen online, passing accountId and since straight to
        /// Account_List_Online_Followed. Each row is mapped by getAccountRow with a null second
        /// argument, and the results come back as an object array that is empty when no rows match.
        /// </summary>
        public object[] ListOnlineFollowedAccounts(Guid accountId, DateTime since)
        {
            List<object> accounts = new List<object>();
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Account_List_Online_Followed", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);
                    // since is sent as given; its Kind is not adjusted, unlike the UTC marking
                    // applied when reading in GetAccountLastOnline.
                    command.Parameters.AddWithValue("@Since", since);

                    // All rows are read inside the using blocks for the command and connection, so
                    // the reader is drained before the connection is disposed.
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                        accounts.Add(getAccountRow(reader, null));
                }
                // ToArray copies the collected rows into a new array, so the caller gets no
                // reference to the local list.
                return accounts.ToArray();
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Creates an account row that carries only its Id and FeedId; no other AccountRow
        /// properties are sent to Account_Create.
        /// </summary>
        public void CreateAccount(AccountRow account)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Account_Create", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@FeedId", account.FeedId);
                    command.Parameters.AddWithValue("@Id", account.Id);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// EnableAccount and DisableAccount share the same shape and differ only in procedure name.
        /// Neither checks the affected row count, so an unknown id raises no error here.
        /// </summary>
        public void EnableAccount(Guid accountId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Account_Enable", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", accountId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        public void DisableAccount(Guid accountId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Account_Disable", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", accountId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        #endregion

        #region Feeds

        /// <summary>
        /// Inserts a feed with all of its FeedRow columns, including ParentFeedId, which UpdateFeed
        /// does not send.
        /// </summary>
        public void CreateFeed(FeedRow feed)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Feed_Create", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    // Id, Name, DomainSecurityId, ParentFeedId and EntityTypeId are passed through
                    // AddWithValue without the DBNull swap used for Url and ExternalKey.
                    command.Parameters.AddWithValue("@Id", feed.Id);
                    command.Parameters.AddWithValue("@Name", feed.Name);
                    command.Parameters.AddWithValue("@DomainSecurityId", feed.DomainSecurityId);
                    command.Parameters.AddWithValue("@ParentFeedId", feed.ParentFeedId);
                    command.Parameters.AddWithValue("@EntityTypeId", feed.EntityTypeId);
                    // Url and ExternalKey are optional. A C# null is swapped for DBNull.Value
                    // because SqlClient does not send a parameter whose Value is null as SQL NULL;
                    // the call would then lack the parameter.
                    command.Parameters.AddWithValue("@Url", (object)feed.Url ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ExternalKey", (object)feed.ExternalKey ?? DBNull.Value);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Creates a filter under FeedId. IsPrimary and FeedType are only set here, because
        /// UpdateFeedFilter does not send them.
        /// </summary>
        public void CreateFeedFilter(FeedFilterRow filter)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_Create", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", filter.Id);
                    command.Parameters.AddWithValue("@Name", filter.Name);
                    // Description may be null and is then sent as SQL NULL by the same DBNull
                    // swap.
                    command.Parameters.AddWithValue("@Description", (object)filter.Description ?? DBNull.Value);
                    command.Parameters.AddWithValue("@FeedId", filter.FeedId);
                    command.Parameters.AddWithValue("@IsPrimary", filter.IsPrimary);
                    command.Parameters.AddWithValue("@FeedType", filter.FeedType);
                    command.Parameters.AddWithValue("@DomainSecurityId", filter.DomainSecurityId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Deletes a feed by id and raises ItemNotFoundException when the procedure reports zero
        /// affected rows.
        /// </summary>
        public void DeleteFeed(Guid feedId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Feed_Delete", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", feedId);

                    // ItemNotFoundException is not a SqlException, so it leaves the method without
                    // going through wrap. Only a count of exactly zero triggers it.
                    if (command.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Runs FeedFilter_Delete_Logical rather than a plain delete procedure, with the same
        /// zero-rows check as DeleteFeed.
        /// </summary>
        public void DeleteFeedFilter(Guid filterId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_Delete_Logical", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", filterId);

                    if (command.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Fetches one feed by id, or returns null when no row comes back.
        /// </summary>
        public FeedRow GetFeed(Guid id, bool? ignoreDeleted = null)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Feed_Get", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", id);

                    // When ignoreDeleted is null, the @IgnoreDeleted parameter is left out
                    // entirely and the procedure's own default applies. True or false is passed
                    // through as given.
                    if (ignoreDeleted != null)
                        command.Parameters.AddWithValue("@IgnoreDeleted", ignoreDeleted.Value);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is mapped; any further rows are dropped when the
                        // reader is disposed.
                        if (reader.Read())
                            return getFeedRow(reader);

                        return null;
                    }
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Same single-row lookup as GetFeed, with the row mapped by getFeedFilterRow.
        /// </summary>
        public FeedFilterRow GetFeedFilter(Guid id)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_Get", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", id);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            return getFeedFilterRow(reader);

                        return null;
                    }
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Returns the filter the procedure reports as primary for a feed, or null if it returns
        /// none. If several rows come back, the first one wins.
        /// </summary>
        public FeedFilterRow GetPrimaryFeedFilter(Guid feedId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_Get_Primary_ByFeedId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@FeedId", feedId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            return getFeedFilterRow(reader);

                        return null;
                    }
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Lists every feed the procedure returns and takes no parameters; the list is empty, never
        /// null, when there are none.
        /// </summary>
        public List<FeedRow> ListFeeds()
        {
            try
            {
                List<FeedRow> feeds = new List<FeedRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Feed_List", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            feeds.Add(getFeedRow(reader));
                    }
                }
                return feeds;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Lists the filters of one feed; a feed with none yields an empty list.
        /// </summary>
        public List<FeedFilterRow> ListFeedFilters(Guid feedId)
        {
            try
            {
                List<FeedFilterRow> feedFilters = new List<FeedFilterRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_List_ByFeed", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@FeedId", feedId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            feedFilters.Add(getFeedFilterRow(reader));
                    }
                }
                return feedFilters;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Updates a feed's name, security domain, entity type, Url and ExternalKey. ParentFeedId
        /// is not sent, so this method cannot move a feed to another parent. No row-count check is
        /// made, so an unknown id raises nothing.
        /// </summary>
        public void UpdateFeed(FeedRow row)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Feed_Update", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", row.Id);
                    command.Parameters.AddWithValue("@Name", row.Name);
                    command.Parameters.AddWithValue("@DomainSecurityId", row.DomainSecurityId);
                    command.Parameters.AddWithValue("@EntityTypeId", row.EntityTypeId);
                    command.Parameters.AddWithValue("@Url", (object)row.Url ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ExternalKey", (object)row.ExternalKey ?? DBNull.Value);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Sends only the id and new name, leaving every other feed column out of the call.
        /// </summary>
        public void UpdateFeedName(Guid feedId, string name)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Feed_Update_Name", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", feedId);
                    command.Parameters.AddWithValue("@Name", name);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Sends only Id, Name, Description and DomainSecurityId; FeedId, IsPrimary and FeedType
        /// are not passed to FeedFilter_Update.
        /// </summary>
        public void UpdateFeedFilter(FeedFilterRow row)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_Update", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", row.Id);
                    command.Parameters.AddWithValue("@Name", row.Name);
                    command.Parameters.AddWithValue("@Description", (object)row.Description ?? DBNull.Value);
                    command.Parameters.AddWithValue("@DomainSecurityId", row.DomainSecurityId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Updates name and description together; a null description is sent as SQL NULL rather
        /// than being left out.
        /// </summary>
        public void UpdateFeedFilterName(Guid feedFilterId, string name, string description)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_Update_Name", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", feedFilterId);
                    command.Parameters.AddWithValue("@Name", name);
                    command.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        #endregion

        #region Feed Subscriptions

        /// <summary>
        /// Only the notification flag is sent, so this method cannot change the AccountId or
        /// FeedFilterId of an existing subscription.
        /// </summary>
        public void UpdateFeedSubscription(FeedSubscriptionRow subscription)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_Update", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    
                    command.Parameters.AddWithValue("@Id", subscription.Id);
                    command.Parameters.AddWithValue("@EnableNotifications",subscription.EnableNotifications);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Inserts a subscription that ties an account to a feed filter, together with its
        /// notification flag.
        /// </summary>
        public void CreateFeedSubscription(FeedSubscriptionRow subscription)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_Create", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", subscription.Id);
                    command.Parameters.AddWithValue("@AccountId", subscription.AccountId);
                    command.Parameters.AddWithValue("@FeedFilterId", subscription.FeedFilterId);
                    command.Parameters.AddWithValue("@EnableNotifications", subscription.EnableNotifications);
                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Deletes by subscription id, while the overload further down deletes by account and
        /// filter. Both throw ItemNotFoundException when nothing was removed.
        /// </summary>
        public void DeleteFeedSubscription(Guid feedSubscriptionId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_Delete", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", feedSubscriptionId);

                    if (command.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        #endregion

        #region Activity Subscriptions

        /// <summary>
        /// Inserts a subscription of an account to an activity; no duplicate check is made on this
        /// side.
        /// </summary>
        public void CreateActivitySubscription(ActivitySubscriptionRow subscription)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivitySubscription_Create", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", subscription.Id);
                    command.Parameters.AddWithValue("@AccountId", subscription.AccountId);
                    command.Parameters.AddWithValue("@ActivityId", subscription.ActivityId);

                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Returns the lists an account subscribes to, each mapped by getListRow with a null second
        /// argument.
        /// </summary>
        public List<ListRow> ListListSubscriptionsByAccount(Guid accountId)
        {
            try
            {
                List<ListRow> lists = new List<ListRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("List_Lists_Subscribed_ByAccountId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            lists.Add(getListRow(reader, null));
                    }
                }
                return lists;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Deletes an account's search subscription, identified by up to ten words, inside a local
        /// transaction.
        /// </summary>
        public void DeleteSearchSubscriptionByWords(Guid accountId, string[] words)
        {
            // The ten-word limit matches the ten @Word parameters below; 11 or more words raise
            // DatabaseException before any connection is opened. The check sits outside the try,
            // so a null words array throws NullReferenceException here.
            if (words.Length <= 10)
            {
                try
                {
                    using (SqlConnection connection = getConnection())
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        // getWordIndexes turns the words into Guids. The slots below follow the
                        // count of this list, not words.Length.
                        List<Guid> wordIndexes = getWordIndexes(words);
                        using (SqlCommand command = new SqlCommand("SearchSubscription_Delete_ByWords", connection))
                        {
                            command.CommandType = CommandType.StoredProcedure;

                            command.Parameters.AddWithValue("@AccountId", accountId);
                            // Each slot takes the Guid at its position, or SQL NULL when the list
                            // is shorter. For three Guids, @Word1 to @Word3 get values and @Word4
                            // to @Word10 are NULL; an empty list sends all ten as NULL.
                            command.Parameters.AddWithValue("@Word1", wordIndexes.Count > 0 ? (object)wordIndexes[0] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word2", wordIndexes.Count > 1 ? (object)wordIndexes[1] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word3", wordIndexes.Count > 2 ? (object)wordIndexes[2] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word4", wordIndexes.Count > 3 ? (object)wordIndexes[3] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word5", wordIndexes.Count > 4 ? (object)wordIndexes[4] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word6", wordIndexes.Count > 5 ? (object)wordIndexes[5] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word7", wordIndexes.Count > 6 ? (object)wordIndexes[6] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word8", wordIndexes.Count > 7 ? (object)wordIndexes[7] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word9", wordIndexes.Count > 8 ? (object)wordIndexes[8] : DBNull.Value);
                            command.Parameters.AddWithValue("@Word10", wordIndexes.Count > 9 ? (object)wordIndexes[9] : DBNull.Value);
                            // Without this assignment ExecuteNonQuery throws
                            // InvalidOperationException, because the connection has a pending
                            // local transaction.
                            command.Transaction = transaction;
                            // When nothing was deleted, the exception skips Commit, and disposing
                            // the uncommitted transaction rolls it back.
                            if (command.ExecuteNonQuery() == 0)
                                throw new ItemNotFoundException();
                        }
                        transaction.Commit();
                    }
                }
                catch (SqlException e)
                {
                    throw wrap(e);
                }
            }
            else
            {
                // This DatabaseException is created here directly rather than through wrap, and no
                // database call has been made at this point.
                throw new DatabaseException("Your subscription is too long");
            }
        }

        /// <summary>
        /// Deletes the subscription that pairs an account with a feed filter; zero affected rows
        /// raises ItemNotFoundException.
        /// </summary>
        public void DeleteFeedSubscription(Guid accountId, Guid feedFilterId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_Delete_ByAccountIdAndFeedFilterId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

                    if (command.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Looks up an account's subscription to one feed filter. Null means no row came back, and
        /// only the first row is used.
        /// </summary>
        public FeedSubscriptionRow GetFeedFilterSubscription(Guid accountId, Guid feedfilterId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_Get_ByAccountIdAndFeedFilterId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@FeedFilterId", feedfilterId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            return getFeedSubscriptionRow(reader);

                        return null;
                    }
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Looks up a subscription by its own id and returns null when the procedure yields no row.
        /// </summary>
        public FeedSubscriptionRow GetFeedSubscription(Guid feedSubscriptionId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_Get", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@Id", feedSubscriptionId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                            return getFeedSubscriptionRow(reader);

                        return null;
                    }
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Removes the pairing of an account and an activity; zero affected rows raises
        /// ItemNotFoundException.
        /// </summary>
        public void DeleteActivitySubscription(Guid accountId, Guid activityId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivitySubscription_Delete_ByAccountIdAndActivityId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@ActivityId", activityId);

                    if (command.ExecuteNonQuery() == 0)
                        throw new ItemNotFoundException();
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Returns every subscription to one activity. The list is built and returned inside the
        /// reader's using block, so the reader is disposed as the method returns.
        /// </summary>
        public List<ActivitySubscriptionRow> ListActivitySubscriptions(Guid activityId)
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("ActivitySubscription_GetByActivityId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@ActivityId", activityId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        List<ActivitySubscriptionRow> subscriptions = new List<ActivitySubscriptionRow>();
                        while (reader.Read())
                            subscriptions.Add(getActivitySubscriptionRow(reader));
                        return subscriptions;
                    }
                }
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Returns the subscription rows themselves, not the filters, for one feed filter; the list
        /// is empty when no one subscribes.
        /// </summary>
        public List<FeedSubscriptionRow> ListFeedSubscriptionsByFeedFilter(Guid feedFilterId)
        {
            try
            {
                List<FeedSubscriptionRow> subscriptions = new List<FeedSubscriptionRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedSubscription_List_ByFeedFilterId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            subscriptions.Add(getFeedSubscriptionRow(reader));
                    }
                }
                return subscriptions;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }
      
      /// <summary>
      /// Returns the feed filters an account is subscribed to, mapped as FeedFilterRow rather than
      /// FeedSubscriptionRow. The procedure's columns must therefore fit what getFeedFilterRow
      /// reads.
      /// </summary>
      public List<FeedFilterRow> ListFeedSubscriptionsByAccount(Guid accountId)
        {
            try
            {
                List<FeedFilterRow> feedFilters = new List<FeedFilterRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_List_Subscribed_ByAccountId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            feedFilters.Add(getFeedFilterRow(reader));
                    }
                }
                return feedFilters;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// System subscriptions also come back as FeedFilterRow through the same mapper, so
        /// System_List_Subscribed_ByAccountId must return the columns getFeedFilterRow reads.
        /// </summary>
        public List<FeedFilterRow> ListSystemSubscriptionsByAccount(Guid accountId)
        {
            try
            {
                List<FeedFilterRow> feedFilters = new List<FeedFilterRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("System_List_Subscribed_ByAccountId", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            feedFilters.Add(getFeedFilterRow(reader));
                    }
                }
                return feedFilters;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Lists the filters accountId subscribes to, with forAccountId sent as a second parameter.
        /// How that second id shapes the result is decided by the procedure.
        /// </summary>
        public List<FeedFilterRow> ListFeedSubscriptionsByAccountForAccount(Guid accountId, Guid forAccountId)
        {
            try
            {
                List<FeedFilterRow> feedFilters = new List<FeedFilterRow>();
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("FeedFilter_List_Subscribed_ByAccountId_ForAccount", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@ForAccountId", forAccountId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            feedFilters.Add(getFeedFilterRow(reader));
                    }
                }
                return feedFilters;
            }
            catch (SqlException e)
            {
                throw wrap(e);
            }
        }

        /// <summary>
        /// Runs Activity_Deliver_FeedSubscription for one subscription. This method has no
        /// try/catch, so a SqlException reaches the caller as it is instead of going through wrap.
        /// </summary>
        public void DeliverFeedSubscription(Guid feedSubscriptionId)
        {
            using (SqlConnection connection = getConnection())
            using (SqlCommand command = new SqlCommand("Activity_Deliver_FeedSubscription", connection))
            {
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.AddWithValue("@FeedSubscriptionId", feedSubscriptionId);

                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Counterpart to DeliverFeedSubscription, with the same unwrapped error handling and no
        /// row-count check.
        /// </summary>
        public void UndeliverFeedSubscription(Guid feedSubscriptionId)
        {
            using (SqlConnection connection = getConnection())
            using (SqlCommand command = new SqlCommand("Activity_Undeliver_FeedSubscription", connection))
            {
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.AddWithValue("@FeedSubscriptionId", feedSubscriptionId);

                command.ExecuteNonQuery();
            }
        }

        #endregion

        #endregion
    }
}
