/*
 * Implements the IDatabase members for authorization tokens, clients, settings, feed filter
 * sources, activity delivery, word indexing, search subscriptions, search feed filters and
 * follower lists, each as a call to one stored procedure. Every public method gets its own
 * connection from getConnection, binds parameters by name, executes, and converts result rows
 * through the matching get*Row reader. Any SqlException is turned into a DatabaseException or
 * DuplicateKeyException by wrap before it leaves the class. Word-based methods first turn each
 * word into a Guid through getWordIndexes, which checks _wordIndexCache and otherwise calls
 * WordIndex_GetIndex on a separate connection outside any ambient transaction. Methods that write
 * several rows in one unit share a SqlTransaction that is committed only after every command has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using Nordetra.Data;

namespace Pulse.Data
{
	/// <summary>
	/// Provides access to Pulse database services.
	/// </summary>
	public partial class Database : IDatabase
	{
		#region Private Methods

		/// <summary>
		/// Builds the exception for a SqlException based on its Number and returns it instead of
		/// throwing it, so callers write "throw wrap(e)" and getWordIndexes can test its type
		/// without throwing. Numbers with no matching branch keep the server message and append the
		/// number: a Number of 999 with message "X" becomes "A database error occured: X(999)".
		/// </summary>
		private static DatabaseException wrap(SqlException exception)
		{
			// user cannot connect
			if (exception.Number == 53)
			{
				// This branch alone replaces the server message with a fixed one and does not
				// attach the original SqlException as the inner exception.
				return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error,
					new DatabaseException("Unable to connect to the specified server. Verify that the server name is correct and the server has been configured to allow remote connections."));
			}

			// login failed
			if (exception.Number == 1801)
			{
				return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error,
					new DatabaseException(exception.Message, exception));
			}

			// duplicate key.
			if (exception.Number == 2627)
			{
				// This is the only branch that produces a DuplicateKeyException and the only one
				// passed TraceEventType.Information rather than Error; getWordIndexes depends on
				// this type to decide whether to retry.
				return Diag.Utility.HelpThrow<DuplicateKeyException>(TraceEventType.Information,
					new DuplicateKeyException("An item with the same key already exists", exception));
			}

			// general error.
			if (exception.Number == 50000)
			{
				return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error,
					new DatabaseException(exception.Message, exception));
			}
			
			// others
			return Diag.Utility.HelpThrow<DatabaseException>(TraceEventType.Error,
				new DatabaseException("A database error occured: " + exception.Message + "(" + exception.Number + ")", exception));
		}

		#endregion

		#region IDatabase Members

		/// <summary>
		/// Inserts one token row through AuthorizationToken_Create, passing every field of the row
		/// object, including the client it belongs to.
		/// </summary>
		public void CreateAuthorizationToken(AuthorizationTokenRow token)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("AuthorizationToken_Create", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", token.Id);
					command.Parameters.AddWithValue("@AccountId", token.AccountId);
					command.Parameters.AddWithValue("@Token", token.Token);
					command.Parameters.AddWithValue("@ClientId", token.ClientId);
					// Expiration is nullable; when it is absent the column gets SQL NULL through
					// DBNull.Value.
					command.Parameters.AddWithValue("@ExpirationUtc", token.Expiration ?? (object)DBNull.Value);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				// Each data method uses this same catch, so callers only ever see wrapped database
				// exceptions for server errors, never a raw SqlException.
				throw wrap(e);
			}
		}

		public void DeleteAuthorizationToken(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("AuthorizationToken_Delete", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", id);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Looks a token up by its string value and returns the first row the procedure yields, or
		/// null when it returns none.
		/// </summary>
		public AuthorizationTokenRow GetAuthorizationToken(string token)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("AuthorizationToken_Get_ByToken", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Token", token);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
							return getAuthorizationTokenRow(reader);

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
		/// Sends the client key and the app flag only on create; UpdateClient does not pass them,
		/// so through these methods they keep the values set here.
		/// </summary>
		public void CreateClient(ClientRow client)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_Create", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", client.Id);
					command.Parameters.AddWithValue("@Name", client.Name);
					command.Parameters.AddWithValue("@ClientKey", client.ClientKey);
					command.Parameters.AddWithValue("@Url", client.Url);
					command.Parameters.AddWithValue("@IsApp", client.IsApp);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Updates only Name and Url for the given Id; the row's ClientKey and IsApp are ignored.
		/// </summary>
		public void UpdateClient(ClientRow client)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_Update", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", client.Id);
					command.Parameters.AddWithValue("@Name", client.Name);
					command.Parameters.AddWithValue("@Url", client.Url);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Executes without checking the affected row count, so deleting an unknown id raises no
		/// error.
		/// </summary>
		public void DeleteClient(Guid clientId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_Delete", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", clientId);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Returns the first matching row, or null when no client has this id.
		/// </summary>
		public ClientRow GetClient(Guid clientId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_Get", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", clientId);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
							return getClientRow(reader);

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
		/// Same lookup as GetClient but keyed on the client key string; null when nothing matches.
		/// </summary>
		public ClientRow GetClientByKey(string key)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_Get_ByKey", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@ClientKey", key);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
							return getClientRow(reader);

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
		/// The list is created before the query runs, so a table with no rows yields an empty list,
		/// never null.
		/// </summary>
		public List<ClientRow> ListClients()
		{
			List<ClientRow> clients = new List<ClientRow>();

			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_List", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
							clients.Add(getClientRow(reader));
					}
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}

			return clients;
		}

		/// <summary>
		/// Builds the list the same way as ListClients; the only difference is the stored procedure
		/// it calls.
		/// </summary>
		public List<ClientRow> ListClientApps()
		{
			List<ClientRow> clients = new List<ClientRow>();

			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Client_List_Apps", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
							clients.Add(getClientRow(reader));
					}
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}

			return clients;
		}

		/// <summary>
		/// Inserts a setting with its id and value as given; unlike UpdateSetting, a null Value is
		/// not converted here.
		/// </summary>
		public void CreateSetting(SettingRow create)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Setting_Create", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", create.Id);
					command.Parameters.AddWithValue("@Value", create.Value);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		public void UpdateSetting(SettingRow update)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Setting_Update", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", update.Id);
					// A null Value is sent as SQL NULL through DBNull.Value.
					command.Parameters.AddWithValue("@Value", update.Value ?? (object)DBNull.Value);
					
					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Like DeleteClient, it does not check whether a row was actually removed.
		/// </summary>
		public void DeleteSetting(Guid settingId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Setting_Delete", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", settingId);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Returns every row from Setting_List, in the order the procedure gives them, or an empty
		/// list when there are none.
		/// </summary>
		public List<SettingRow> ListSettings()
		{
			List<SettingRow> settings = new List<SettingRow>();

			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("Setting_List", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
							settings.Add(getSettingRow(reader));
					}
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}

			return settings;
		}

		#region FeedFilterSource

		/// <summary>
		/// Stores a source attached to a feed filter together with its source type and
		/// configuration text.
		/// </summary>
		public void CreateFeedFilterSource(FeedFilterSourceRow source)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("FeedFilterSource_Create", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", source.Id);
					command.Parameters.AddWithValue("@FeedFilterId", source.FeedFilterId);
					command.Parameters.AddWithValue("@SourceType", source.SourceType);
					command.Parameters.AddWithValue("@Configuration", source.Configuration);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// The key is the feed filter id, not the source's own id, so this removes the source
		/// attached to that filter.
		/// </summary>
		public void DeleteFeedFilterSource(Guid feedFilterId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("FeedFilterSource_Delete", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

					// ItemNotFoundException is thrown inside the try but is not a SqlException, so
					// it reaches the caller unwrapped.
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
		/// Replaces both the source type and the configuration of the source belonging to a feed
		/// filter; a zero row count becomes ItemNotFoundException, as in DeleteFeedFilterSource.
		/// </summary>
		public void UpdateFeedFilterSourceConfiguration(Guid feedFilterId, string sourceType, string configuration)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("FeedFilterSource_Update_Configuration", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
					command.Parameters.AddWithValue("@SourceType", sourceType);
					command.Parameters.AddWithValue("@Configuration", configuration);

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
		/// Unlike the configuration update, this one is keyed by the source's own id and ignores
		/// the affected row count.
		/// </summary>
		public void UpdateFeedFilterSourceConfigurationState(Guid feedFilterSourceId, string state)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("FeedFilterSource_Update_State", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@FeedFilterSourceId", feedFilterSourceId);
					command.Parameters.AddWithValue("@SourceState", state);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Fetches by the source's own id; GetFeedFilterSourceByFeedFilterId does the same lookup
		/// by the owning filter's id. Both return null on no match.
		/// </summary>
		public FeedFilterSourceRow GetFeedFilterSource(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("FeedFilterSource_Get", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", id);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
							return getFeedFilterSourceRow(reader);
						
						return null;
					}
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		public FeedFilterSourceRow GetFeedFilterSourceByFeedFilterId(Guid feedFilterId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("FeedFilterSource_Get_ByFeedFilterId", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
							return getFeedFilterSourceRow(reader);
						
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
		/// Runs one procedure keyed by the feed filter id; any delivery rows it produces are
		/// created inside that procedure, not row by row here.
		/// </summary>
		public void DeliverActivityRetroactive(Guid feedFilterId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("ActivityDelivery_Create_Retroactive_ByFeedFilterId", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		#endregion

		#region ActivityDelivery

		/// <summary>
		/// Delivers to each given filter with no transaction, so if one insert fails, the rows
		/// already written for earlier filters stay in place.
		/// </summary>
		public void DeliverActivity(Guid activityId, params Guid[] feedFilters)
		{
			using (SqlConnection connection = getConnection())
			{
				try
				{
					// The connection is passed in so deliverActivity does not fetch another one;
					// null means each command commits on its own.
					deliverActivity(activityId, feedFilters, connection, null);
				}
				catch (SqlException e)
				{
					throw wrap(e);
				}
			}
		}

		/// <summary>
		/// Removes the activity from each given filter inside a single transaction, so either every
		/// delete takes effect or none does. An empty filters array commits an empty transaction.
		/// </summary>
		public void UndeliverActivity(Guid activityId, params Guid[] feedFilters)
		{
			using (SqlConnection connection = getConnection())
			{
				try
				{
					using (SqlTransaction transaction = connection.BeginTransaction())
					{
						// Process the list of accounts to which the item is delivered.
						for (int i = 0; i < feedFilters.Length; i++)
						{
							using (SqlCommand command = new SqlCommand("ActivityDelivery_Delete_ByFeedFilterId", connection))
							{
								command.CommandType = System.Data.CommandType.StoredProcedure;

								command.Parameters.AddWithValue("@ActivityId", activityId);
								command.Parameters.AddWithValue("@FeedFilterId", feedFilters[i]);

								// A command on a connection that has a pending local transaction
								// must be enlisted in it explicitly, or ADO.NET refuses to execute
								// it.
								command.Transaction = transaction;
								command.ExecuteNonQuery();
							}
						}

						// Reached only when every delete succeeded; if an exception skips this,
						// disposing the uncommitted transaction rolls it back.
						transaction.Commit();
					}
				}
				catch (SqlException e)
				{
					throw wrap(e);
				}
			}
		}

		/// <summary>
		/// Writes one ActivityDelivery row per filter with a fresh Guid, then optionally fans the
		/// activity out by word index ids. All commands run on the given connection and
		/// transaction, so the caller decides whether they commit together.
		/// </summary>
		public void deliverActivity(Guid activityId, Guid[] feedFilters, SqlConnection connection, SqlTransaction transaction, Guid[] wordIndexes = null)
		{
			// A null connection is replaced by a new one so the method can also be called without
			// a caller-owned connection.
			if (connection == null)
				connection = getConnection();

			for (int i = 0; i < feedFilters.Length; i++)
			{
				using (SqlCommand command = new SqlCommand("ActivityDelivery_Create", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@Id", Guid.NewGuid());
					command.Parameters.AddWithValue("@ActivityId", activityId);
					command.Parameters.AddWithValue("@FeedFilterId", feedFilters[i]);
					// Only the first filter in the array is marked primary: for filters [A, B, C]
					// the rows get true, false, false.
					command.Parameters.AddWithValue("@IsPrimary", (i == 0));
					
					command.Transaction = transaction;
					command.ExecuteNonQuery();
				}
			}

			// The word-index delivery runs only when at least one id was given; null or an empty
			// array skips it.
			if (wordIndexes != null && wordIndexes.Length > 0)
			{
				using (SqlCommand command = new SqlCommand("ActivityDelivery_Create_ByWordIndexes", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;
					
					command.Parameters.AddWithValue("@ActivityId", activityId);
					// The ids are sent as one comma-separated string of Guid texts, e.g.
					// "id1,id2", rather than as a table parameter.
					command.Parameters.AddWithValue("@WordIndexIds", string.Join(",", wordIndexes));

					command.Transaction = transaction;
					command.ExecuteNonQuery();
				}
			}
		}

		#endregion

		#region ActivityWordIndex

		/// <summary>
		/// Resolves the words to ids, records all of them for the activity in one
		/// ActivityWordIndex_Create call, and returns the ids so the caller has them, for example
		/// for deliverActivity's wordIndexes. The insert runs in the caller's transaction; the id
		/// lookups do not.
		/// </summary>
		private List<Guid> indexActivityWords(Guid activityId, string[] words, SqlConnection connection, SqlTransaction transaction)
		{
			List<Guid> indexList = getWordIndexes(words);

			using (SqlCommand command = new SqlCommand("ActivityWordIndex_Create", connection))
			{
				command.CommandType = System.Data.CommandType.StoredProcedure;

				command.Parameters.AddWithValue("@ActivityId", activityId);
				// The procedure receives the ids as one comma-joined string, in the same order as
				// the words.
				command.Parameters.AddWithValue("@WordIndexIds", string.Join(",", indexList));

				command.Transaction = transaction;
				command.ExecuteNonQuery();
			}

			return indexList;
		}

		/// <summary>
		/// Returns one Guid per input word in input order, duplicates included: ["a","b","a"]
		/// yields three ids with the first and third equal. An empty array returns an empty list
		/// without touching the server.
		/// </summary>
		private List<Guid> getWordIndexes(string[] words)
		{
			//
			// The value of WordIndexId for a particular word /will not change/.  By that I mean if we tore
			// down the database and rebuilt it and re-inserted those words, those words would certainly have
			// different GUIDS.  Having said that, the values themselves do not change on existing installations.
			// The following was introduced to squeeze a bit of optimization out of the WordIndex_GetIndex method
			// since it was eating up a lot of resources.  The notion is simple: invoke the stored procedure
			// once and store it for future use.  We cache it for 24 hours which size wise is relatively cheap.
			//

			List<Guid> indexList = new List<Guid>();

			// WordIndex_GetIndex is an autocommit transaction, so is suppresses the "surrounding" transaction
			// so that we can track what is being done.
			using (new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
			using (SqlConnection connection = getConnection())
			{
				// Words are handled one at a time, each either from the cache or from one round
				// trip to the server.
				for (int i = 0; i < words.Length; i++)
				{
					string word = words[i];
					Guid wordIndex;

					try
					{
						// Cache keys are lower-cased with the invariant culture, so "Car" and
						// "car" share one entry; a miss surfaces as KeyNotFoundException and falls
						// into the lookup below.
						wordIndex = _wordIndexCache[word.ToLowerInvariant()];
					}
					catch (KeyNotFoundException)
					{
						// handle the (unlikely) case where two threads are trying to insert the same
						// word at the same time
						while(true)
						{
							try
							{
								// The loop ends only after a successful lookup (break) or a
								// non-duplicate error (throw); a duplicate-key error simply runs
								// the procedure again for the same word.
								using (SqlCommand command = new SqlCommand("WordIndex_GetIndex", connection))
								{
									command.CommandType = System.Data.CommandType.StoredProcedure;

									// Words longer than 100 characters are cut to their first 100
									// before being sent; on a retry the word is already short, so
									// this does nothing further.
									if (word.Length > 100)
										word = word.Substring(0, 100);

									command.Parameters.AddWithValue("@Word", word);

									// The procedure returns the word's id as a single scalar, cast
									// directly to Guid.
									wordIndex = (Guid)command.ExecuteScalar();
									_wordIndexCache.Set(word.ToLowerInvariant(), wordIndex, TimeSpan.FromHours(24));

									break;
								}
							}
							catch (SqlException ex)
							{
								// wrap is used here only to classify the error; the exception it
								// builds is discarded.
								if (wrap(ex) is DuplicateKeyException)
									continue;

								// The bare throw rethrows the original SqlException, so a public
								// caller's own catch wraps it once more.
								throw;
							}
						}
					}

					indexList.Add(wordIndex);
				}
			}

			return indexList;
		}

		#endregion

		#region SearchSubscription

		/// <summary>
		/// Returns true when the procedure returns at least one row for this account and up to ten
		/// word ids, false when it returns none.
		/// </summary>
		public bool CheckSearchSubscription(Guid accountId, string[] words)
		{
			// The limit is checked before any database work, and this DatabaseException is created
			// directly rather than through wrap.
			if (words.Length > 10)
				throw new DatabaseException("Your subscription is too long");

			try
			{
				using (SqlConnection connection = getConnection())
				{
					// getWordIndexes opens its own connection, so two connections are held while
					// this runs.
					List<Guid> wordIndexes = getWordIndexes(words);

					using (SqlCommand command = new SqlCommand("SearchSubscription_Check_ByAccountId", connection))
					{
						command.CommandType = System.Data.CommandType.StoredProcedure;

						command.Parameters.AddWithValue("@AccountId", accountId);
						// Each word id goes into its own numbered slot and unused slots get SQL
						// NULL: with three words, @Word1 to @Word3 are set and @Word4 to @Word10
						// are NULL.
						command.Parameters.AddWithValue("@Word1", wordIndexes.Count > 0 ? wordIndexes[0] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word2", wordIndexes.Count > 1 ? wordIndexes[1] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word3", wordIndexes.Count > 2 ? wordIndexes[2] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word4", wordIndexes.Count > 3 ? wordIndexes[3] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word5", wordIndexes.Count > 4 ? wordIndexes[4] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word6", wordIndexes.Count > 5 ? wordIndexes[5] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word7", wordIndexes.Count > 6 ? wordIndexes[6] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word8", wordIndexes.Count > 7 ? wordIndexes[7] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word9", wordIndexes.Count > 8 ? wordIndexes[8] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word10", wordIndexes.Count > 9 ? wordIndexes[9] : (object) System.DBNull.Value);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
								return true;
							
							return false;
						}
					}
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		#endregion

		#region SearchFeedFilter

		/// <summary>
		/// Returns every search feed filter of the account, or an empty list when it has none.
		/// </summary>
		public List<SearchFeedFilterRow> ListSearchFeedFiltersByAccountId(Guid accountId)
		{
			List<SearchFeedFilterRow> list = new List<SearchFeedFilterRow>();

			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("SearchFeedFilter_List_ByAccountId", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@AccountId", accountId);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
							list.Add(getSearchFeedFilterRow(reader));
					}
				}

				return list;
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Finds a search feed filter matching the given words, or returns null. No length check is
		/// made here, so with more than ten words only the first ten ids are sent.
		/// </summary>
		public SearchFeedFilterRow GetSearchFeedFilter(string[] words)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					List<Guid> wordIndexes = getWordIndexes(words);

					using (SqlCommand command = new SqlCommand("SearchFeedFilter_Get_ByWords", connection))
					{
						command.CommandType = System.Data.CommandType.StoredProcedure;

						command.Parameters.AddWithValue("@Word1", wordIndexes.Count > 0 ? wordIndexes[0] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word2", wordIndexes.Count > 1 ? wordIndexes[1] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word3", wordIndexes.Count > 2 ? wordIndexes[2] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word4", wordIndexes.Count > 3 ? wordIndexes[3] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word5", wordIndexes.Count > 4 ? wordIndexes[4] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word6", wordIndexes.Count > 5 ? wordIndexes[5] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word7", wordIndexes.Count > 6 ? wordIndexes[6] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word8", wordIndexes.Count > 7 ? wordIndexes[7] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word9", wordIndexes.Count > 8 ? wordIndexes[8] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word10", wordIndexes.Count > 9 ? wordIndexes[9] : (object) System.DBNull.Value);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getSearchFeedFilterRow(reader);

							return null;
						}
					}
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Creates a search feed filter from up to ten word ids plus the original phrase, in one
		/// transaction; words past the tenth are left out of the id slots but still appear in the
		/// phrase.
		/// </summary>
		public void CreateSearchFeedFilter(Guid id, Guid feedFilterId, string[] words)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				using (SqlTransaction transaction = connection.BeginTransaction())
				{
					// The ids are resolved on a separate connection outside this transaction, so
					// word index rows created here remain even if the insert below fails.
					List<Guid> wordIndexes = getWordIndexes(words);

					using (SqlCommand command = new SqlCommand("SearchFeedFilter_Create", connection))
					{
						command.CommandType = System.Data.CommandType.StoredProcedure;

						command.Parameters.AddWithValue("@Id", id);
						command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);
						// The phrase is the words joined by single spaces: ["red","car"] becomes
						// "red car".
						command.Parameters.AddWithValue("@Phrase", string.Join(" ", words));
						command.Parameters.AddWithValue("@Word1", wordIndexes.Count > 0 ? wordIndexes[0] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word2", wordIndexes.Count > 1 ? wordIndexes[1] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word3", wordIndexes.Count > 2 ? wordIndexes[2] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word4", wordIndexes.Count > 3 ? wordIndexes[3] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word5", wordIndexes.Count > 4 ? wordIndexes[4] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word6", wordIndexes.Count > 5 ? wordIndexes[5] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word7", wordIndexes.Count > 6 ? wordIndexes[6] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word8", wordIndexes.Count > 7 ? wordIndexes[7] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word9", wordIndexes.Count > 8 ? wordIndexes[8] : (object) System.DBNull.Value);
						command.Parameters.AddWithValue("@Word10", wordIndexes.Count > 9 ? wordIndexes[9] : (object) System.DBNull.Value);

						// Required because the connection has an open transaction; Commit below
						// runs only after the insert succeeds.
						command.Transaction = transaction;
						command.ExecuteNonQuery();
					}

					transaction.Commit();
				}
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		#endregion

		#region User

		/// <summary>
		/// Each row is read through getAccountRow and collected as object, so callers must cast the
		/// items; with no followers the list is empty.
		/// </summary>
		public List<object> ListUserFollowersByFeedFilterId(Guid feedFilterId)
		{
			try
			{
				List<object> list = new List<object>();

				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("User_List_Followers_ByFeedFilterId", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@FeedFilterId", feedFilterId);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
							list.Add(getAccountRow(reader, null));
					}
				}

				return list;
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		/// <summary>
		/// Same shape as ListUserFollowersByFeedFilterId, but keyed by the account and listing the
		/// accounts it follows.
		/// </summary>
		public List<object> ListUserFollowingByAccountId(Guid accountId)
		{
			try
			{
				List<object> list = new List<object>();

				using (SqlConnection connection = getConnection())
				using (SqlCommand command = new SqlCommand("User_List_Following_ByAccountId", connection))
				{
					command.CommandType = System.Data.CommandType.StoredProcedure;

					command.Parameters.AddWithValue("@AccountId", accountId);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
							list.Add(getAccountRow(reader, null));
					}
				}

				return list;
			}
			catch (SqlException e)
			{
				throw wrap(e);
			}
		}

		#endregion
		
		#endregion
	}
}
