/*
 * Stores and reads diagnostic log entries, client grants and verbs through SQL Server stored
 * procedures, one procedure per operation. Each public method takes a connection from
 * getConnection, builds a stored-procedure command with named parameters, runs it, and lets nested
 * using blocks dispose the reader, command and connection before the result leaves the method.
 * Rows that come back are turned into objects by the getClientGrantRow, getVerbRow and getLogRow
 * mappers, and both log searches share getFindLogEntriesResult to drain their reader. Log absorbs
 * SqlException, while every other method here converts it through wrap before it escapes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using Nordetra.Diagnostics;
using Pulse.Diagnostics;
using Nordetra.Scheduling.Diagnostics;

namespace Pulse.Data
{
	public partial class Database : IDatabase
	{
		#region schedulable
		/// <summary>
		/// Writes one diagnostic entry through the Log_Create procedure. Each of the three trace
		/// payloads may be null, and only the parameters of a non-null payload are sent, so the
		/// procedure must default every optional parameter.
		/// </summary>
		public void Log(Guid id, string source, System.Diagnostics.TraceEventType eventType, int eventId, TraceData traceData, PulseTraceData pulseTraceData, NordetraSchedulingTraceData schedulingTraceData)
		{
			// The try also covers getConnection, so a SqlException raised while obtaining the
			// connection is absorbed as well, not only one raised by running the procedure.
			try
			{
				// getConnection is called with false here, while every other method uses the
				// default argument.
				using (SqlConnection connection = getConnection(false))
				{
					using (SqlCommand command = new SqlCommand("Log_Create", connection))
					{
						// With StoredProcedure the command text is taken as a procedure name, so
						// each AddWithValue below binds by parameter name rather than by position.
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", id);
						command.Parameters.AddWithValue("@Source", source);
						// AddWithValue infers the SQL type from the enum's underlying int, so the
						// numeric TraceEventType value is sent, not its name.
						command.Parameters.AddWithValue("@EventType", eventType);
						command.Parameters.AddWithValue("@EventId", eventId);

						// The parameter count depends on which payloads are present. With
						// traceData and ExceptionData but no inner exception, 4 + 8 + 5 = 17
						// parameters are sent. With every payload filled, including the inner
						// exception and both other payloads, the count is 4 + 8 + 5 + 3 + 2 + 2 =
						// 24.
						if (traceData != null)
						{
							command.Parameters.AddWithValue("@Message", traceData.Message);
							command.Parameters.AddWithValue("@CreatedUtc", traceData.CreatedUTC);
							command.Parameters.AddWithValue("@MachineName", traceData.MachineName);
							command.Parameters.AddWithValue("@PrincipalName", traceData.PrincipalName);
							command.Parameters.AddWithValue("@ProcessName", traceData.ProcessName);
							command.Parameters.AddWithValue("@ProcessID", traceData.ProcessId);
							command.Parameters.AddWithValue("@ThreadID", traceData.ThreadId);
							command.Parameters.AddWithValue("@Url", traceData.Url);

							// Optional traceData Items
							if (traceData.ExceptionData != null)
							{
								command.Parameters.AddWithValue("@ExceptionType", traceData.ExceptionData.Type);
								command.Parameters.AddWithValue("@ExceptionMessage", traceData.ExceptionData.Message);
								command.Parameters.AddWithValue("@ExceptionStackTrace", traceData.ExceptionData.StackTrace);
								command.Parameters.AddWithValue("@ExceptionCompleteDetail", traceData.ExceptionData.CompleteDetail);
								command.Parameters.AddWithValue("@ExceptionDetailHash", traceData.ExceptionData.DetailHash);

								// Inner exception fields are reached only through a non-null
								// ExceptionData, so they are never sent without the outer
								// exception fields.
								if (traceData.ExceptionData.InnerExceptionData != null)
								{
									command.Parameters.AddWithValue("@InnerExceptionType", traceData.ExceptionData.InnerExceptionData.Type);
									command.Parameters.AddWithValue("@InnerExceptionMessage", traceData.ExceptionData.InnerExceptionData.Message);
									command.Parameters.AddWithValue("@InnerExceptionStackTrace", traceData.ExceptionData.InnerExceptionData.StackTrace);
								}
							}
						}

						// A null AccountId or ActivityId is passed as DBNull.Value, because
						// AddWithValue cannot infer a SQL type from a null reference.
						if (pulseTraceData != null)
						{
							// Optional pulseTraceData Items
							command.Parameters.AddWithValue("@AccountId", pulseTraceData.AccountId.HasValue ? (object) pulseTraceData.AccountId.Value : DBNull.Value);
							command.Parameters.AddWithValue("@ActivityId", pulseTraceData.ActivityId.HasValue ? (object) pulseTraceData.ActivityId.Value : DBNull.Value);
						}

						// An omitted parameter takes the procedure's default, while DBNull.Value
						// passes an explicit SQL NULL. A null schedulingTraceData and one whose
						// two ids are both null therefore reach the procedure in different ways.
						if (schedulingTraceData != null)
						{
							command.Parameters.AddWithValue("@ScheduledTaskRunId", schedulingTraceData.ScheduledTaskRunId.HasValue ? (object) schedulingTraceData.ScheduledTaskRunId.Value : DBNull.Value);
							command.Parameters.AddWithValue("@ScheduledTaskId", schedulingTraceData.ScheduledTaskId.HasValue ? (object) schedulingTraceData.ScheduledTaskId.Value : DBNull.Value);
						}

						// Any SqlException is swallowed, so a logging failure never reaches the
						// caller. Other exception types still propagate.
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException)
			{
			}
		}
		#endregion

		#region client grants
		/// <summary>
		/// Every SqlException in this region and below is rethrown through wrap, so callers see the
		/// wrapped exception rather than the raw SqlException.
		/// </summary>
		public void CreateClientGrant(ClientGrantRow clientGrant)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ClientGrant_Create", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						// A null clientGrant fails here with NullReferenceException, which is not
						// a SqlException, so it leaves the method unwrapped.
						command.Parameters.AddWithValue("@Id", clientGrant.Id);
						command.Parameters.AddWithValue("@AccountId", clientGrant.AccountId);
						command.Parameters.AddWithValue("@ClientId", clientGrant.ClientId);
						command.Parameters.AddWithValue("@Value", clientGrant.Value);

						// No Open call appears in this file, and ExecuteNonQuery needs an open
						// connection, so getConnection must hand back a connection that is already
						// open.
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException exception)
			{
				// wrap returns an exception object instead of throwing, so this throw statement is
				// what raises it.
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Only Value can change; AccountId and ClientId stay as they were created.
		/// </summary>
		public void UpdateClientGrant(ClientGrantRow clientGrant)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ClientGrant_Update", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", clientGrant.Id);
						// The affected-row count is ignored, so updating an id that does not exist
						// completes without error, unlike DeleteVerb.
						command.Parameters.AddWithValue("@Value", clientGrant.Value);

						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		public void DeleteClientGrant(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ClientGrant_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", id);

						// As with the update, the affected-row count is ignored, so deleting an
						// unknown grant id raises nothing.
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Returns null when no row matches the id.
		/// </summary>
		public ClientGrantRow GetClientGrant(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ClientGrant_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", id);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							// The row is mapped before the return finishes, so getClientGrantRow
							// reads from a live reader. The reader, command and connection are
							// disposed only after that.
							if (reader.Read())
								return getClientGrantRow(reader);
							else
								return null;
						}
					}
				}
			}
			catch (SqlException exception)
			{
				// Every path through the method either returns or throws, which lets a non-void
				// method end inside a catch block.
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Looks up the grant for a client and account pair, returning null when none exists. If
		/// several rows match, only the first is read.
		/// </summary>
		public ClientGrantRow GetClientGrant(Guid clientId, Guid accountId)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("ClientGrant_Get_ByClientAndAccount", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@ClientId", clientId);
						command.Parameters.AddWithValue("@AccountId", accountId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							// Which row comes first when several match is decided by the
							// procedure's ordering. Nothing in this method sorts or checks for
							// duplicates.
							if (reader.Read())
								return getClientGrantRow(reader);
							else
								return null;
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		#endregion

		#region verbs
		public void CreateVerb(VerbRow row)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Verb_Create", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", row.Id);
						command.Parameters.AddWithValue("@PastTense", row.PastTense);
						command.Parameters.AddWithValue("@PresentTense", row.PresentTense);
						command.Parameters.AddWithValue("@ImperativeTense", row.ImperativeTense);
						command.Parameters.AddWithValue("@PluralPastTense", row.PluralPastTense);
						command.Parameters.AddWithValue("@PluralPresentTense", row.PluralPresentTense);
						// Code is the value GetVerbByCode searches on. If two verbs share a code,
						// that lookup returns only the first row it reads.
						command.Parameters.AddWithValue("@Code", row.Code);

						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Zero affected rows raises NotFoundPulseException. Because that is not a SqlException, it
		/// passes the catch unwrapped.
		/// </summary>
		public void DeleteVerb(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Verb_Delete", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Id", id);

						// ExecuteNonQuery returns the number of affected rows, so 0 means no verb
						// had this id. The exception is raised inside the using blocks, so the
						// command and connection are disposed on the way out.
						if (command.ExecuteNonQuery() == 0)
							throw new NotFoundPulseException();
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		public void UpdateVerb(VerbRow row)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Verb_Update", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						command.Parameters.AddWithValue("@Id", row.Id);
						command.Parameters.AddWithValue("@PastTense", row.PastTense);
						command.Parameters.AddWithValue("@PresentTense", row.PresentTense);
						command.Parameters.AddWithValue("@ImperativeTense", row.ImperativeTense);
						command.Parameters.AddWithValue("@PluralPastTense", row.PluralPastTense);
						command.Parameters.AddWithValue("@PluralPresentTense", row.PluralPresentTense);
						command.Parameters.AddWithValue("@Code", row.Code);

						// The row count is not checked, so an update aimed at a missing id is
						// silent, unlike DeleteVerb.
						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Reads every row returned and maps each through getVerbRow. An empty result gives an
		/// empty list, not null.
		/// </summary>
		public List<VerbRow> ListVerbs()
		{
			// The list is created outside the try so it can be returned after all using blocks
			// close. If a SqlException occurs, wrap's exception is thrown and a partly filled list
			// is never returned.
			var list = new List<VerbRow>();

			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Verb_List", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						using (SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
								list.Add(getVerbRow(reader));
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
			
			return list;
		}

		public VerbRow GetVerb(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Verb_Get", connection))
					{
						// Adding the parameter before setting CommandType has no effect on the
						// result, because both are read only when ExecuteReader runs.
						command.Parameters.AddWithValue("@Id", id);
						command.CommandType = CommandType.StoredProcedure;

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getVerbRow(reader);
							else
								return null;
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Returns null when no verb has the given code.
		/// </summary>
		public VerbRow GetVerbByCode(string code)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Verb_Get_ByCode", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Code", code);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							if (reader.Read())
								return getVerbRow(reader);
							else
								return null;
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}		
		#endregion

		#region traceEventType

		public List<LogEntry> FindLogRows(int? count = null, int? page = null, byte[] hash = null, Guid? id = null, int? type = null)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Log_Find", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Count", count);
						command.Parameters.AddWithValue("@Page", page);
						command.Parameters.AddWithValue("@Hash", hash);
						command.Parameters.AddWithValue("@Id", id);
						// type is the only filter added conditionally. When it has no value,
						// @TraceEventType is left out and the procedure's default applies.
						if(type.HasValue)
							command.Parameters.AddWithValue("@TraceEventType", type.Value);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							// The whole list is built while the reader is still open, so callers
							// get plain objects and no live reader.
							return getFindLogEntriesResult(reader);
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Full-text search over log entries using the same paging and type filter as FindLogRows.
		/// </summary>
		public List<LogEntry> FindLogRowsFullText(int? count = null, int? page = null, string phrase = null, int? type = null)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Log_Find_FullText", connection))
					{
						command.CommandType = CommandType.StoredProcedure;
						command.Parameters.AddWithValue("@Count", count);
						command.Parameters.AddWithValue("@Page", page);
						// The phrase is passed unchanged, with no trimming or escaping in this
						// method.
						command.Parameters.AddWithValue("@Phrase", phrase);

						if(type.HasValue)
							command.Parameters.AddWithValue("@TraceEventType", type.Value);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							return getFindLogEntriesResult(reader);
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		/// <summary>
		/// Drains the reader into a list. An empty result set gives an empty list.
		/// </summary>
		private List<LogEntry> getFindLogEntriesResult(SqlDataReader reader)
		{
			List<LogEntry> logEntries = new List<LogEntry>();

			// The reader arrives positioned before its first row. Each Read advances one row until
			// it returns false, so a reader that was already advanced would lose the rows it
			// skipped.
			while (reader.Read())
				logEntries.Add(getLogRow(reader));

			return logEntries;
		}

		public LogEntry GetLogEntry(Guid id)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Log_Get", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						command.Parameters.AddWithValue("@Id", id);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							// An unknown id gives null rather than an exception, matching
							// GetClientGrant and GetVerb.
							if (reader.Read())
								return getLogRow(reader);
							else
								return null;
						}
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}

		public void CleanLog(DateTime deleteBefore)
		{
			try
			{
				using (SqlConnection connection = getConnection())
				{
					using (SqlCommand command = new SqlCommand("Log_Clean", connection))
					{
						command.CommandType = CommandType.StoredProcedure;

						// The DateTime is sent as given, with no conversion between local time and
						// UTC. The caller's value must therefore use the same time base the
						// procedure compares against.
						command.Parameters.AddWithValue("@RemoveBefore", deleteBefore);

						command.ExecuteNonQuery();
					}
				}
			}
			catch (SqlException exception)
			{
				throw wrap(exception);
			}
		}
		#endregion

		/// <summary>
		/// Static, so one cache instance is shared by every Database instance.
		/// </summary>
		private static Cache<string, Guid> _wordIndexCache = new Cache<string, Guid>();
	}
}
