/*
 * Wraps SQL Server access for the Pulse data layer: static members provision a database (create
 * it, drop it, test that it exists, give a Windows or SQL login db_owner rights), and instance
 * members open connections from a connection-string delegate and map SqlDataReader rows into row
 * objects. The provisioning methods connect to the server without a catalog and run bracket-quoted
 * DDL; Create then switches into the new database and runs the embedded creation script batch by
 * batch. Instance queries open a fresh connection per call through getConnection and dispose it
 * with the command and reader. The get...Row helpers read the current reader row by column name,
 * so they must be called after reader.Read() returns true. Several of them build on each other:
 * the message query readers call the account, list and assignment readers with the same column
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Nordetra.Data;
using Pulse.Data;
using System.Data;
using System.Data.SqlClient;
using Pulse.Resources;
using Nordetra.Scheduling.Data;
using System.Data.Common;
using Microsoft.SqlServer.Server;
using Pulse.Text;


namespace Pulse.Data
{
    public partial class Database : IDatabase
    {
        /// <summary>
        /// Called each time a connection is opened, so the connection string is read fresh on every
        /// call; with the string constructor it always yields the same value.
        /// </summary>
        private Func<String> _getConnectionString;

        static Comparison<ListRow> _listRowComparison;

        /// <summary>
        /// Wraps the fixed string in a lambda so both constructors share the delegate path.
        /// </summary>
        internal Database(string connectionString) : this(() => ( connectionString )) { }

        internal Database(Func<String> getConnectionString)
        {
            _getConnectionString = getConnectionString;
        }

        /// <summary>
        /// Maps a SQL Server login to a database user named PulseWeb in the connection's database
        /// and adds that user to db_owner. Unlike EnsurePermission it looks nothing up first, so if
        /// PulseWeb already exists the CREATE USER statement fails and surfaces as
        /// DatabaseException.
        /// </summary>
        public static void EnsurePermissionForSqlLogin(string connectionString, string userName)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // The user name is placed inside [ ] in raw DDL, so a closing bracket is
                    // rejected here, after the connection opens but before any statement runs.
                    // This InvalidOperationException is not wrapped, because only SqlException is
                    // caught.
                    if (userName.Contains("]"))
                        throw new InvalidOperationException("Invalid user name");
                    using (SqlCommand command = new SqlCommand("CREATE USER PulseWeb For LOGIN [" + userName + "]", connection))
                        command.ExecuteNonQuery();
                    using (SqlCommand command = new SqlCommand("GRANT connect to PulseWeb", connection))
                        command.ExecuteNonQuery();
                    // sp_addrolemember takes its arguments as parameters, so this call needs no
                    // bracket quoting.
                    using (SqlCommand command = new SqlCommand("sp_addrolemember", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@rolename", "db_owner");
                        // The role is granted to the database user PulseWeb created just above,
                        // not to the login name.
                        command.Parameters.AddWithValue("@membername", "PulseWeb");
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException x)
            {
                // A SQL failure in any of the three steps becomes one DatabaseException with the
                // SqlException as inner exception; steps that already ran are not undone.
                throw new DatabaseException("Unable to add permissions", x);
            }
        }

        /// <summary>
        /// Runs the Conversation_List_Missed procedure and maps only the first row; further rows
        /// are ignored, and an empty result gives null.
        /// </summary>
        public ConversationRow ListMissedConversations()
        {
            try
            {
                using (SqlConnection connection = getConnection())
                using (SqlCommand command = new SqlCommand("Conversation_List_Missed", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return getConversationRow(reader);
                        }
                        return null;
                    }
                }
            }
            catch (SqlException x)
            {
                throw wrap(x);
            }
        }

        public static void EnsurePermission(string connectionString, string domain, string userName)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // Both parts end up inside [ ] in CREATE LOGIN and CREATE USER, so a closing
                    // bracket in either is refused before any lookup.
                    if (domain.Contains("]"))
                        throw new InvalidOperationException("Invalid domain name");
                    if (userName.Contains("]"))
                        throw new InvalidOperationException("Invalid user name");
                    bool login = false;
                    string user = null;
                    // sp_helplogins returns two result sets: the first lists logins matching the
                    // pattern, and the second lists the per-database users of those logins.
                    using (var command = new SqlCommand("sp_helplogins", connection))
                    {
                        command.Parameters.AddWithValue("@LoginNamePattern", domain + "\\" + userName);
                        command.CommandType = CommandType.StoredProcedure;
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Any row in the first set means the login exists; NextResult then
                            // moves on to the user mappings.
                            if (reader.Read())
                                login = true;
                            reader.NextResult();
                            while (reader.Read())
                            {
                                // Keeps the UserName mapped in the database this connection opened
                                // on. The comparison ignores case, so a row with DBName PULSE
                                // matches a connection to database pulse. If several rows match,
                                // the last one wins.
                                if (string.Compare((string)reader["DBName"], connection.Database, StringComparison.InvariantCultureIgnoreCase) == 0)
                                    user = (string)reader["UserName"];
                            }
                        }
                    }
                    if (!login)
                    {
                        // CREATE LOGIN ... FROM Windows creates a login bound to the Windows
                        // account instead of a SQL password login.
                        using (SqlCommand command = new SqlCommand("CREATE LOGIN [" + domain + "\\" + userName + "] FROM Windows", connection))
                            command.ExecuteNonQuery();
                    }
                    // Only when no user maps the login in this database is PulseWeb created,
                    // granted connect and added to db_owner. A user that already exists under any
                    // name is left as it is.
                    if (user == null)
                    {
                        user = "PulseWeb";
                        using (SqlCommand command = new SqlCommand("CREATE USER PulseWeb For LOGIN [" + domain + "\\" + userName + "]", connection))
                            command.ExecuteNonQuery();
                        using (SqlCommand command = new SqlCommand("GRANT connect to PulseWeb", connection))
                            command.ExecuteNonQuery();
                        using (SqlCommand command = new SqlCommand("sp_addrolemember", connection))
                        {
                            command.CommandType = CommandType.StoredProcedure;
                            command.Parameters.AddWithValue("@rolename", "db_owner");
                            command.Parameters.AddWithValue("@membername", user);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (SqlException x)
            {
                throw new DatabaseException("Unable to add permissions", x);
            }
        }

        /// <summary>
        /// Answers whether the catalog named in the connection string exists on the server by
        /// querying the server's Databases schema collection.
        /// </summary>
        public static bool Exists(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (builder.InitialCatalog == null)
                    throw new InvalidOperationException("The database name was not specified in the connection string");
                string catalog = builder.InitialCatalog;
                // The catalog is cleared before connecting because opening a connection to a
                // database that does not exist would fail; the connection then lands in the
                // login's default database.
                builder.InitialCatalog = "";

                using (SqlConnection connection = new SqlConnection(builder.ToString()))
                {
                    connection.Open();
                    // The restriction array filters the Databases collection by name, so the table
                    // has a row only when a database called catalog exists, and zero rows gives
                    // false.
                    DataTable databases = connection.GetSchema(
                        "Databases", new string[] { catalog });
                    return databases.Rows.Count != 0;
                }
            }
            catch (SqlException x)
            {
                throw wrap(x);
            }
        }

        /// <summary>
        /// Drops the catalog named in the connection string after forcing other sessions off it.
        /// </summary>
        public static void Delete(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (builder.InitialCatalog == null)
                    throw new DatabaseException("The database name was not specified in the connection string");
                // Inside a bracketed identifier a ] must be doubled, so a name such as a]b becomes
                // a]]b and the brackets stay balanced in the statements below.
                string catalog = builder.InitialCatalog.Replace("]", "]]");
                builder.InitialCatalog = "";

                using (SqlConnection connection = new SqlConnection(builder.ToString()))
                {
                    // Closes this process's pooled connections, which could otherwise keep
                    // sessions open on the database about to be dropped.
                    SqlConnection.ClearAllPools();
                    connection.Open();
                    // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects every other
                    // session. The database is then set back to MULTI_USER and dropped, all on
                    // this one connection.
                    using (SqlCommand command = new SqlCommand("ALTER DATABASE [" + catalog +
                        "] SET Single_USER WITH ROLLBACK IMMEDIATE;", connection))
                        command.ExecuteNonQuery();
                    using (SqlCommand command = new SqlCommand("ALTER DATABASE [" + catalog +
                        "] SET Multi_USER WITH ROLLBACK IMMEDIATE;", connection))
                        command.ExecuteNonQuery();
                    using (SqlCommand command = new SqlCommand("DROP DATABASE [" + catalog + "]", connection))
                        command.ExecuteNonQuery();
                }
            }
            catch (SqlException x)
            {
                throw wrap(x);
            }
        }

        /// <summary>
        /// Creates the catalog named in the connection string, sets its isolation and statistics
        /// options, and builds the schema from the embedded script.
        /// </summary>
        public static void Create(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (builder.InitialCatalog == null)
                    throw new DatabaseException("The database name was not specified in the connection string");
                // Same ] doubling as in Delete, since every statement below puts the name inside
                // brackets.
                string catalog = builder.InitialCatalog.Replace("]", "]]");
                builder.InitialCatalog = "";
                using (SqlConnection connection = new SqlConnection(builder.ToString()))
                {
                    connection.Open();
                    // Checked before CREATE DATABASE, so a server without full-text search fails
                    // with ValidationPulseException before any database is created.
                    requireFullText(connection);
                    using (SqlCommand command = new SqlCommand("CREATE DATABASE [" + catalog + "]", connection))
                        command.ExecuteNonQuery();
                    // Each ALTER DATABASE gets 300 seconds instead of the default command timeout,
                    // because these options need exclusive access to the database and may have to
                    // wait. Snapshot isolation and read-committed snapshot let readers see row
                    // versions instead of blocking on writers.
                    using (SqlCommand command = new SqlCommand("ALTER DATABASE [" + catalog + "] SET ALLOW_SNAPSHOT_ISOLATION ON", connection))
                    {
                        command.CommandTimeout = 300;
                        command.ExecuteNonQuery();
                    }
                    using (SqlCommand command = new SqlCommand("ALTER DATABASE [" + catalog + "] SET READ_COMMITTED_SNAPSHOT ON", connection))
                    {
                        command.CommandTimeout = 300;
                        command.ExecuteNonQuery();
                    }
                    using (SqlCommand command = new SqlCommand("ALTER DATABASE [" + catalog + "] SET AUTO_UPDATE_STATISTICS ON", connection))
                    {
                        command.CommandTimeout = 300;
                        command.ExecuteNonQuery();
                    }
                    using (SqlCommand command = new SqlCommand("ALTER DATABASE [" + catalog + "] SET AUTO_UPDATE_STATISTICS_ASYNC ON", connection))
                    {
                        command.CommandTimeout = 300;
                        command.ExecuteNonQuery();
                    }
                    // Switches this connection into the new database so the script batches below
                    // run there and not in the default database.
                    using (SqlCommand command = new SqlCommand("USE [" + catalog + "]", connection))
                        command.ExecuteNonQuery();
                    // Receives the original connection string, which still names the catalog, and
                    // runs before the schema script.
                    SchedulingDatabaseFactory.Extend(connectionString);
                    executeScript(connection, Resource.CreateDatabase);
                }
                // _wordIndexCache is cleared only after the whole script succeeds; an exception
                // skips this line.
                _wordIndexCache.Clear();
            }
            catch (SqlException x)
            {
                throw wrap(x);
            }
        }

        /// <summary>
        /// FULLTEXTSERVICEPROPERTY('IsFullTextInstalled') returns 1 when the feature is installed.
        /// A result of 0, DBNull or anything that is not a boxed int leads to the exception.
        /// </summary>
        private static void requireFullText(SqlConnection conn)
        {
            using (var command = new SqlCommand("select FULLTEXTSERVICEPROPERTY('IsFullTextInstalled')", conn))
            {
                object scalar = command.ExecuteScalar();
                if (scalar is int && (int)scalar == 1)
                    return;
                else
                    throw new ValidationPulseException("Pulse requires SQL Full Text Search to be installed.  Please ensure this feature is installed on your SQL Server.");
            }
        }

        private static void executeScript(SqlConnection connection, string script)
        {
            // The script is cut into batches at GO lines, because GO is a batch separator
            // understood by SQL tools and is not a T-SQL statement. For a script whose lines are
            // A, GO and B, the cut happens at the line break before GO, giving the batch A and
            // then the batch made of a line break plus B.
            string[] parts = script.Split(new[] { "GO\r\n", "\r\nGO" }, StringSplitOptions.None);
            foreach (string part in parts)
            {
                // Empty or whitespace-only pieces, such as the text after a trailing GO, are
                // skipped rather than sent as empty commands.
                if (String.IsNullOrWhiteSpace(part)) continue;
                try
                {
                    using (var command = new SqlCommand(part, connection))
                        command.ExecuteNonQuery();
                }
                catch (SqlException x)
                {
                    // Batches run in order on the same connection. The first failure stops the
                    // loop, earlier batches stay applied, and the exception message carries the
                    // failing batch text.
                    throw new DatabaseException("Unable to execute query: " + part, x);
                }
            }
        }

        /// <summary>
        /// Returns a connection that is already open; the caller owns it and must dispose it, as
        /// ListMissedConversations does with using.
        /// </summary>
        private SqlConnection getConnection()
        {
            SqlConnection connection = new SqlConnection(_getConnectionString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Same as getConnection, but sets Enlist so the caller chooses whether the connection
        /// joins an ambient System.Transactions transaction; with false it stays outside it.
        /// </summary>
        private SqlConnection getConnection(bool enlist)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_getConnectionString() );
            builder.Enlist = enlist;
            SqlConnection connection = new SqlConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// AssignedUtc is tagged as UTC because SQL Server datetime values come back with
        /// Unspecified kind. The nullable accept columns become null when the value is DBNull.
        /// </summary>
        private ActivityAssignmentRow getActivityAssignmentRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            Guid activityId = (Guid)reader["ActivityId"];
            Guid accountId = (Guid)reader["AccountId"];
            Guid assignedBy = (Guid)reader["AssignedBy"];
            DateTime assignedUtc = DateTime.SpecifyKind((DateTime)reader["AssignedUtc"], DateTimeKind.Utc);
            DateTime? acceptedUtc = reader["acceptedUtc"] != DBNull.Value ?
                (DateTime?)reader["acceptedUtc"] : null;
            bool? accepted = reader["accepted"] != DBNull.Value ?
                (bool?)reader["accepted"] : null;
            return new ActivityAssignmentRow(id, activityId, accountId, assignedBy, assignedUtc, acceptedUtc, accepted);
        }

        /// <summary>
        /// Reads Id and AccessLevel, then lets getGroupRow read the group's columns from the same
        /// row, so the query must return both sets of columns together.
        /// </summary>
        private DomainSecurityGroupRow getDomainSecurityGroupRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            AccessLevel accessLevel = (AccessLevel)reader["AccessLevel"];
            GroupRow groupRow = getGroupRow(reader);
            return new DomainSecurityGroupRow(id, accessLevel, groupRow);
        }

        /// <summary>
        /// Same shape as getDomainSecurityGroupRow, with the account columns read unprefixed from
        /// the same row by getAccountRow.
        /// </summary>
        private DomainSecurityAccountRow getDomainSecurityAccountRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            AccessLevel accessLevel = (AccessLevel)reader["AccessLevel"];
            AccountRow accountRow = (AccountRow)getAccountRow(reader, null);
            return new DomainSecurityAccountRow(id, accessLevel, accountRow);
        }

        private AuthenticationProviderRow getAuthenticationProviderRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            // Settings is cast directly, so a NULL Settings column throws InvalidCastException
            // instead of giving null.
            string settings = (string)reader["Settings"];
            return new AuthenticationProviderRow(id, settings);
        }

        private DomainSecurityProviderRow getDomainSecurityProviderRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            // Same direct cast as in getAuthenticationProviderRow: Settings must not be NULL.
            string settings = (string)reader["Settings"];
            return new DomainSecurityProviderRow(id, settings);
        }

        private ExpertRow getExpertRow(SqlDataReader reader)
        {
            // Builds the user part through getUserRow with no prefix and adds the Votes and
            // Answers counts from the same row.
            UserRow userRow = getUserRow(reader, null);
            int votes = (int)reader["Votes"];
            int answers = (int)reader["Answers"];
            return new ExpertRow(userRow, votes, answers);
        }

        private VerbRow getVerbRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            // All seven columns are cast directly, so each must be non-NULL in the result.
            string imperativeTense = (string)reader["ImperativeTense"];
            string pastTense = (string)reader["PastTense"];
            string presentTense = (string)reader["PresentTense"];
            string pluralPastTense = (string)reader["PluralPastTense"];
            string pluralPresentTense = (string)reader["PluralPresentTense"];
            string code = (string)reader["Code"];
            return new VerbRow(id, imperativeTense, pastTense, presentTense, pluralPastTense,
                pluralPresentTense, code);

        }

        private TaskRow getTaskRow(SqlDataReader reader)
        {
            Guid activityId = (Guid)reader["ActivityId"];
            // Title, Text and SourceId are read with as string, so NULL becomes null, while
            // Importance, CreatedBy, PostedUtc and Sequence must be present. Only PostedUtc is
            // tagged as UTC; DueUtc and CompletedUtc keep the kind the reader gives.
            String title = reader["Title"] as String;
            String description = reader["Text"] as String;
            DateTime? due = reader["DueUtc"] != DBNull.Value ?
                (DateTime?)reader["DueUtc"] : null;
            int priority = (int)reader["Importance"];
            DateTime? completed = reader["CompletedUtc"] != DBNull.Value ?
                (DateTime?)reader["CompletedUtc"] : null;
            Guid? completedBy = reader["CompletedBy"] != DBNull.Value ?
                (Guid?)reader["CompletedBy"] : null;
            Guid createdBy = (Guid)reader["CreatedBy"];
            string sourceId = reader["SourceId"] as string;
            DateTime postedUtc = DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc);
            long sequence = (long)reader["Sequence"];
            return new TaskRow(activityId, title, description, due, priority,
                completed, completedBy, createdBy, sourceId, postedUtc, sequence);
        }

        private MessageRow getMessageRow(SqlDataReader reader)
        {
            Guid activityId = (Guid)reader["ActivityId"];
            string title = reader["Title"] as String;
            string text = reader["Text"] as string;
            string html = reader["Html"] as string;
            // Each optional attachment id becomes null on DBNull; the message may carry any mix of
            // hyperlink, file, image and video ids.
            Guid? hyperlinkThumbnailId = reader["HyperlinkThumbnailId"] != DBNull.Value ?
                (Guid?)reader["HyperlinkThumbnailId"] : null;
            Guid? hyperlinkId = reader["HyperlinkId"] != DBNull.Value ?
                (Guid?)reader["HyperlinkId"] : null;
            Guid? fileId = reader["FileId"] != DBNull.Value ?
                (Guid?)reader["FileId"] : null;
            Guid? imageId = reader["ImageId"] != DBNull.Value ?
                (Guid?)reader["ImageId"] : null;
            Guid? videoId = reader["videoId"] != DBNull.Value ?
                (Guid?)reader["videoId"] : null;
            Guid createdBy = (Guid)reader["CreatedBy"];
            string sourceId = reader["SourceId"] as string;
            DateTime postedUtc = DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc);
            long sequence = (long)reader["Sequence"];
            return new MessageRow(activityId, title, text, html, hyperlinkThumbnailId, hyperlinkId,
                fileId, imageId, videoId, createdBy, sourceId, postedUtc, sequence);
        }

        private ActivityDeliveryRow getActivityDeliveryRow(SqlDataReader reader)
        {
            var destinationFeedId = (Guid)reader["DestinationFeedId"];
            var Id = (Guid)reader["Id"];
            var activityId = (Guid)reader["ActivityId"];
            // DestinationFeedFilterId is cast directly and must be present, while the filter name
            // may be NULL.
            var toFeedFilterId = (Guid)reader["DestinationFeedFilterId"]; ;
            var toFilterName = reader["DestinationFeedFilterName"] as string;
            return new ActivityDeliveryRow(destinationFeedId, Id, activityId, toFeedFilterId, toFilterName);
        }

        /// <summary>
        /// Builds a MessageQueryRow for reports from unprefixed columns. This reader does not read
        /// the per-viewer flags: liked, followed and read later are always false, and the list and
        /// assignment collections are empty. The account comes from getReportAccountRow.
        /// </summary>
        private MessageQueryRow getReportMessageQueryRow(SqlDataReader reader)
        {
            Guid destinationFeedId = (Guid)reader["DestinationFeedId"]; ;
            Guid destinationFeedFilterId = (Guid)reader["DestinationFeedFilterId"]; ;
            string destinationFeedFilterName = reader["DestinationFeedFilterName"] as string;
            Guid activityId = (Guid)reader["ActivityId"];
            string title = reader["Title"] as string;
            string text = reader["Text"] as string;
            string html = reader["Html"] as string;
            Guid? hyperlinkThumbnailId = reader["HyperlinkThumbnailId"] != DBNull.Value ?
                (Guid?)reader["HyperlinkThumbnailId"] : null;
            Guid? hyperlinkId = reader["HyperlinkId"] != DBNull.Value ?
                (Guid?)reader["HyperlinkId"] : null;
            Guid? fileId = reader["FileId"] != DBNull.Value ?
                (Guid?)reader["FileId"] : null;
            Guid? imageId = reader["ImageId"] != DBNull.Value ?
                (Guid?)reader["ImageId"] : null;
            Guid? videoId = reader["videoId"] != DBNull.Value ?
                (Guid?)reader["videoId"] : null;
            string fileName = reader["FileName"] as string;
            string fileContentType = reader["FileContentType"] as string;
            Guid accountId = (Guid)reader["AccountId"];
            string sourceId = reader["SourceId"] as string;
            DateTime postedUtc = DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc);
            long sequence = (long)reader["Sequence"];
            int totalLikes = (int)reader["TotalLikes"];
            int totalComments = (int)reader["TotalComments"];
            string hyperlinkUrl = reader["HyperlinkUrl"] as string;
            string hyperlinkTitle = reader["HyperlinkTitle"] as string;
            string hyperlinkDescription = reader["HyperlinkDescription"] as string;
            AccountRow account = (AccountRow)getReportAccountRow(reader);
            var listRows = new List<ListRow>();
            var activityAssignments = new List<ActivityAssignmentRow>();
            return new MessageQueryRow(destinationFeedId, destinationFeedFilterId, destinationFeedFilterName, activityId,
                title, text, html,
                hyperlinkThumbnailId, hyperlinkId, fileId, imageId, videoId, fileName, fileContentType, accountId, sourceId,
                postedUtc, sequence, totalLikes, totalComments, hyperlinkUrl, hyperlinkTitle, hyperlinkDescription,
                false, false, account, listRows, activityAssignments, false);
        }

        /// <summary>
        /// Maps one message row of a feed query. columnNamePrefix is prepended to most column
        /// names: with a prefix of Related the activity id comes from RelatedActivityId, and with
        /// null the concatenation leaves the bare name ActivityId. The destination feed columns and
        /// SourceId are always read unprefixed, and the account, list and assignment readers get
        /// the same prefix.
        /// </summary>
        private MessageQueryRow getMessageQueryRow(SqlDataReader reader, String columnNamePrefix = null)
        {
            Guid destinationFeedFilterId = (Guid)reader["DestinationFeedFilterId"]; ;
            Guid activityId = (Guid)reader[(columnNamePrefix + "ActivityId")];
            Guid accountId = (Guid)reader[(columnNamePrefix + "AccountId")];
            DateTime postedUtc = DateTime.SpecifyKind((DateTime)reader[(columnNamePrefix + "PostedUtc")], DateTimeKind.Utc);
            long sequence = (long)reader[(columnNamePrefix + "Sequence")];
            Boolean readLater = (Boolean)reader[(columnNamePrefix + "ReadLater")];
            int totalLikes = (int)reader[(columnNamePrefix + "TotalLikes")];
            int totalComments = (int)reader[(columnNamePrefix + "TotalComments")];
            bool likedByCurrentAccount = (bool)reader[(columnNamePrefix + "LikedByCurrentAccount")];
            bool followedByCurrentAccount = (bool)reader[(columnNamePrefix + "FollowedByCurrentAccount")];
            Guid destinationFeedId = (Guid)reader["DestinationFeedId"]; ;
            string destinationFeedFilterName = reader["DestinationFeedFilterName"] as string;
            string title = reader[(columnNamePrefix + "Title")] as string;
            string text = reader[(columnNamePrefix + "Text")] as string;
            string html = reader[(columnNamePrefix + "Html")] as string;
            // Attachment ids come from Message-prefixed columns here, for example
            // MessageHyperlinkId, whereas the report reader uses the bare HyperlinkId.
            Guid? hyperlinkThumbnailId = reader[(columnNamePrefix + "MessageHyperlinkThumbnailId")] != DBNull.Value ?
                (Guid?)reader[(columnNamePrefix + "MessageHyperlinkThumbnailId")] : null;
            Guid? hyperlinkId = reader[(columnNamePrefix + "MessageHyperlinkId")] != DBNull.Value ?
                (Guid?)reader[(columnNamePrefix + "MessageHyperlinkId")] : null;
            Guid? fileId = reader[(columnNamePrefix + "MessageFileId")] != DBNull.Value ?
                (Guid?)reader[(columnNamePrefix + "MessageFileId")] : null;
            Guid? imageId = reader[(columnNamePrefix + "MessageImageId")] != DBNull.Value ?
                (Guid?)reader[(columnNamePrefix + "MessageImageId")] : null;
            Guid? videoId = reader[(columnNamePrefix + "MessageVideoId")] != DBNull.Value ?
                (Guid?)reader[(columnNamePrefix + "MessageVideoId")] : null;
            String fileName = reader[(columnNamePrefix + "FileName")] as string;
            String fileContentType = reader[(columnNamePrefix + "FileContentType")] as string;
            string sourceId = reader["SourceId"] as string;
            String hyperlinkLinkUrl = reader[(columnNamePrefix + "HyperlinkLinkUrl")] as string;
            String hyperlinkTitle = reader[(columnNamePrefix + "HyperlinkTitle")] as string;
            String hyperlinkDescription = reader[(columnNamePrefix + "HyperlinkDescription")] as string;
            AccountRow account = (AccountRow)getAccountRow(reader, (columnNamePrefix));
            var listRows = getListRows(reader, (columnNamePrefix));
            var activityAssignments = getActivityAssignmentRows(reader, (columnNamePrefix));
            return new MessageQueryRow(destinationFeedId, destinationFeedFilterId, destinationFeedFilterName, activityId,
                title, text, html,
                hyperlinkThumbnailId, hyperlinkId, fileId, imageId, videoId, fileName, fileContentType, accountId, sourceId,
                postedUtc, sequence, totalLikes, totalComments, hyperlinkLinkUrl, hyperlinkTitle, hyperlinkDescription,
                likedByCurrentAccount, followedByCurrentAccount, account, listRows, activityAssignments, readLater);
        }

        /// <summary>
        /// Converts a boxed reader value: DBNull gives null, and anything else is unboxed to T. A
        /// boxed 3 read as nullable&lt;int&gt; gives 3. Unboxing needs the exact type, so a boxed
        /// int read as nullable&lt;long&gt; throws InvalidCastException.
        /// </summary>
        private Nullable<T> nullable<T>(Object o)
            where T : struct
        {
            if (o == DBNull.Value)
                return null;
            return (T)o;
        }

        /// <summary>
        /// Maps a full activity row, reading most optional columns through nullable&lt;T&gt;;
        /// PostedUtc is the only value tagged as UTC.
        /// </summary>
        private ActivityRow getActivityRow(SqlDataReader reader)
        {
            Guid id = (Guid)reader["Id"];
            Guid createdBy = (Guid)reader["CreatedBy"];
            bool deleted = (bool)reader["Deleted"];
            DateTime postedUtc = DateTime.SpecifyKind((DateTime)reader["PostedUtc"], DateTimeKind.Utc);
            long sequence = (long)reader["Sequence"];
            Guid? referencedActivityId = nullable<Guid>(reader["ReferencedActivityId"]);
            // A NULL ThreadSequence becomes 0 rather than null.
            int threadSequence = reader["ThreadSequence"] != DBNull.Value ? (int)reader["ThreadSequence"] : 0;
            string text = reader["Text"] as String;
            string html = reader["Html"] as String;
            string title = reader["Title"] as String;
            int type = (int)reader["Type"];
            int? vote = nullable<int>(reader["Vote"]);
            Guid? referencedAccountId = nullable<Guid>(reader["ReferencedAccountId"]);
            Guid? referencedPageId = nullable<Guid>(reader["ReferencedPageId"]);
            Guid? referencedListId = nullable<Guid>(reader["ReferencedListId"]);
            Guid? referencedFeedFilterId = nullable<Guid>(reader["ReferencedFeedFilterId"]);
            int? subType = nullable<int>(reader["SubType"]);
            Guid? referencedBadgeId = nullable<Guid>(reader["ReferencedBadgeId"]);
            Guid? hyperlinkThumbnailId = nullable<Guid>(reader["HyperlinkThumbnailId"]);
            Guid? hyperlinkId = nullable<Guid>(reader["HyperlinkId"]);
            Guid? imageId = nullable<Guid>(reader["ImageId"]);
            Guid? fileId = nullable<Guid>(reader["FileId"]);
            Guid? videoId = nullable<Guid>(reader["VideoId"]);
            DateTime? due = nullable<DateTime>(reader["DueUtc"]);
            DateTime? completed = nullable<DateTime>(reader["CompletedUtc"]);
            Guid? completedBy = nullable<Guid>(reader["CompletedBy"]);
            int? priority = nullable<int>(reader["Importance"]);
            Guid? toFeedFilterId = nullable<Guid>(reader["ToFeedFilterId"]);
            string sourceId = reader["SourceId"] as string;
            Guid? subjectEntityId = nullable<Guid>(reader["SubjectEntityId"]);
            Guid? verbId = nullable<Guid>(reader["VerbId"]);
            Guid? directObjectEntityId = nullable<Guid>(reader["DirectObjectEntityId"]);
            return new ActivityRow(id, createdBy, deleted, postedUtc, sequence,
                referencedActivityId, threadSequence, text, html, title, type, vote,
                referencedAccountId, referencedPageId, referencedListId, referencedFeedFilterId,
                subType, referencedBadgeId, hyperlinkThumbnailId, hyperlinkId, imageId,
                fileId, videoId, due, completed, completedBy, priority, toFeedFilterId, sourceId, subjectEntityId, verbId, directObjectEntityId);
        }

        /// <summary>
        /// Task counterpart of getMessageQueryRow with the same prefix rule and unprefixed
        /// destination feed columns; unlike there, SourceId is read with the prefix. Importance is
        /// unboxed into the Importance enum, and the due and completion values become null on
        /// DBNull.
        /// </summary>
        private MessageQueryTaskActivityRow getMessageQueryTaskRelatedActivityRow(SqlDataReader reader, String columnNamePrefix = null)
        {
            int totalLikes = (int)reader[(columnNamePrefix + "TotalLikes")];
            Guid destinationFeedId = (Guid)reader["DestinationFeedId"]; ;
            Guid destinationFeedFilterId = (Guid)reader["DestinationFeedFilterId"]; ;
            string destinationFeedFilterName = reader["DestinationFeedFilterName"] as string;
            Guid activityId = (Guid)reader[(columnNamePrefix + "ActivityId")];
            string title = reader[(columnNamePrefix + "Title")] as string;
            string text = reader[(columnNamePrefix + "Text")] as string;
            Importance importance = (Importance)reader[(columnNamePrefix + "Importance")];
            var due = reader[(columnNamePrefix + "DueUtc")] != DBNull.Value ? (DateTime?)reader[(columnNamePrefix + "DueUtc")] : null;
            var completedBy = reader[(columnNamePrefix + "CompletedBy")] != DBNull.Value ? (Guid?)reader[(columnNamePrefix + "CompletedBy")] : null;
            var completedUtc = reader[(columnNamePrefix + "CompletedUtc")] != DBNull.Value ? (DateTime?)reader[(columnNamePrefix + "CompletedUtc")] : null;
            Guid accountId = (Guid)reader[(columnNamePrefix + "AccountId")];
            string sourceId = reader[(columnNamePrefix + "SourceId")] as string;
            DateTime postedUtc = DateTime.SpecifyKind((DateTime)reader[(columnNamePrefix + "PostedUtc")], DateTimeKind.Utc);
            long sequence = (long)reader[(columnNamePrefix + "Sequence")];
            int totalComments = (int)reader[(columnNamePrefix + "TotalComments")];
            bool likedByCurrentAccount = (bool)reader[(columnNamePrefix + "LikedByCurrentAccount")];
            bool followedByCurrentAccount = (bool)reader[(columnNamePrefix + "FollowedByCurrentAccount")];
            AccountRow account = (AccountRow)getAccountRow(reader, columnNamePrefix);
            var listRows = getListRows(reader, columnNamePrefix);
            var activityAssignments = getActivityAssignmentRows(reader, columnNamePrefix);
            bool readLater = (bool)reader[(columnNamePrefix + "ReadLater")];
            return new MessageQueryTaskActivityRow(destinationFeedId, destinationFeedFilterId, destinationFeedFilterName, activityId,
                title, text, importance, due, completedBy, completedUtc, accountId, sourceId,
                postedUtc, sequence, totalLikes, totalComments, likedByCurrentAccount, followedByCurrentAccount, account, listRows, activityAssignments, readLater);
        }

    }
}
