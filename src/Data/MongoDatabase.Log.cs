using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Diagnostics;
using Nordetra.Scheduling.Diagnostics;
using Pulse.Diagnostics;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{
		#region Log

		private static BsonValue optionalGuid(Guid? value)
		{
			// Absent ids are stored as BSON null rather than left out, and readers treat null and
			// missing alike.
			return value.HasValue ? (BsonValue)value.Value : BsonNull.Value;
		}

		private static BsonValue getExceptionDoc(ExceptionData data)
		{
			// Entries without an exception store null, which getLogExceptionDetails reads back as
			// null.
			if (data == null) return BsonNull.Value;
			return new BsonDocument { { "type", optional(data.Type) }, { "message", optional(data.Message) }, { "stackTrace", optional(data.StackTrace) } };
		}

		public void Log(Guid id, string source, TraceEventType eventType, int eventId, TraceData traceData, PulseTraceData pulseTraceData, NordetraSchedulingTraceData schedulingTraceData)
		{
			// traceData must not be null. The Pulse and scheduling trace data may be null, and
			// then their ids are stored as null.
			var exception = traceData.ExceptionData;
			Logs.Insert(new BsonDocument
			{
				{ "logId", id },
				{ "source", optional(source) },
				{ "eventType", (int)eventType },
				{ "eventId", eventId },
				{ "message", optional(traceData.Message) },
				{ "createdUtc", traceData.CreatedUTC },
				{ "machineName", optional(traceData.MachineName) },
				{ "principalName", optional(traceData.PrincipalName) },
				{ "processName", optional(traceData.ProcessName) },
				{ "processId", traceData.ProcessId },
				{ "threadId", traceData.ThreadId },
				{ "url", optional(traceData.Url) },
				{ "exception", getExceptionDoc(exception) },
				{ "exceptionDetailHash", exception == null ? (BsonValue)BsonNull.Value : new BsonBinaryData(exception.DetailHash) },
				{ "exceptionCompleteDetail", exception == null ? BsonNull.Value : optional(exception.CompleteDetail) },
				{ "innerException", getExceptionDoc(exception == null ? null : exception.InnerExceptionData) },
				{ "accountId", optionalGuid(pulseTraceData == null ? null : pulseTraceData.AccountId) },
				{ "activityId", optionalGuid(pulseTraceData == null ? null : pulseTraceData.ActivityId) },
				{ "scheduledTaskId", optionalGuid(schedulingTraceData == null ? null : schedulingTraceData.ScheduledTaskId) },
				{ "scheduledTaskRunId", optionalGuid(schedulingTraceData == null ? null : schedulingTraceData.ScheduledTaskRunId) },
			});
		}

		private static string optionalString(BsonDocument doc, string name)
		{
			// A missing field and a BSON null both read as null.
			return doc.ContainsNotNull(name) ? doc[name].AsString : null;
		}

		private static Guid? optionalGuid(BsonDocument doc, string name)
		{
			return doc.ContainsNotNull(name) ? doc[name].AsGuid : (Guid?)null;
		}

		private static LogExceptionDetails getLogExceptionDetails(BsonValue value)
		{
			// Both a stored null and a missing field (read as BsonNull) give no details.
			if (value == null || !value.IsBsonDocument) return null;
			var doc = value.AsBsonDocument;
			return new LogExceptionDetails(optionalString(doc, "type"), optionalString(doc, "message"), optionalString(doc, "stackTrace"));
		}

		/// <summary>
		/// The task's name comes from the scheduling database, and the system's name and feed from
		/// the account the entry names when that account is a system.
		/// </summary>
		private LogEntry getLogEntry(BsonDocument doc)
		{
			if (doc == null) return null;

			var accountId = optionalGuid(doc, "accountId");
			var taskId = optionalGuid(doc, "scheduledTaskId");
			// Only a system account matches. For any other account id, the system name and feed
			// stay null.
			var systemDoc = accountId.HasValue ? Accounts.FindOne(Query.And(Query.EQ("accountId", accountId.Value), Query.EQ("type", "system"))) : null;
			// This costs one account query and one scheduling lookup per entry read.
			var task = taskId.HasValue ? _schedulingDatabase.GetTask(taskId.Value) : null;

			return new LogEntry(
				doc["logId"].AsGuid,
				optionalString(doc, "source"),
				(TraceEventType)doc["eventType"].AsInt32,
				doc["eventId"].AsInt32,
				optionalString(doc, "message"),
				doc["createdUtc"].ToUniversalTime(),
				optionalString(doc, "machineName"),
				optionalString(doc, "principalName"),
				optionalString(doc, "processName"),
				doc["processId"].AsInt32,
				doc["threadId"].AsInt32,
				optionalString(doc, "url"),
				getLogExceptionDetails(doc.GetValue("exception", BsonNull.Value)),
				doc.ContainsNotNull("exceptionDetailHash") ? doc["exceptionDetailHash"].AsByteArray : null,
				optionalString(doc, "exceptionCompleteDetail"),
				getLogExceptionDetails(doc.GetValue("innerException", BsonNull.Value)),
				accountId,
				optionalGuid(doc, "activityId"),
				taskId,
				optionalGuid(doc, "scheduledTaskRunId"),
				task == null ? null : task.Name,
				systemDoc == null ? null : systemDoc["name"].AsString,
				systemDoc == null ? (Guid?)null : systemDoc["feedId"].AsGuid);
		}

		/// <summary>
		/// Newest first; page is zero-based and count the page size, all entries when count is null.
		/// </summary>
		private List<LogEntry> findLogRows(List<IMongoQuery> queries, int? count, int? page, int? type)
		{
			// The type condition is appended to the caller's own list.
			if (type.HasValue) queries.Add(Query.EQ("eventType", type.Value));
			// An empty list passes a null query, which matches every entry.
			var cursor = Logs.Find(queries.Count == 0 ? null : Query.And(queries.ToArray())).SetSortOrder(SortBy.Descending("createdUtc"));
			if (count.HasValue)
			{
				// The skip is count × page. For example, count 20 and page 2 skip 40 and return
				// the 41st to 60th newest entries, and a null page means 0.
				cursor.Skip = count.Value * (page ?? 0);
				cursor.Limit = count.Value;
			}
			return cursor.Select(getLogEntry).ToList();
		}

		/// <summary>
		/// With a hash, the entries whose exception detail has that hash; with an id, the entries
		/// of that log entry, account, activity, scheduled task or task run.
		/// </summary>
		public List<LogEntry> FindLogRows(int? count = null, int? page = null, byte[] hash = null, Guid? id = null, int? type = null)
		{
			var queries = new List<IMongoQuery>();
			if (hash != null) queries.Add(Query.EQ("exceptionDetailHash", new BsonBinaryData(hash)));
			if (id.HasValue)
				queries.Add(Query.Or(new[] { "logId", "accountId", "activityId", "scheduledTaskId", "scheduledTaskRunId" }.Select(x => (IMongoQuery)Query.EQ(x, id.Value)).ToArray()));
			return findLogRows(queries, count, page, type);
		}

		/// <summary>
		/// Entries whose message, exception detail or source holds the phrase, whatever its case.
		/// </summary>
		public List<LogEntry> FindLogRowsFullText(int? count = null, int? page = null, string phrase = null, int? type = null)
		{
			var queries = new List<IMongoQuery>();
			if (!string.IsNullOrWhiteSpace(phrase))
			{
				// Regex.Escape makes the phrase literal, and "i" ignores case. With no anchors,
				// the phrase matches anywhere in the field.
				var pattern = new BsonRegularExpression(Regex.Escape(phrase.Trim()), "i");
				queries.Add(Query.Or(Query.Matches("message", pattern), Query.Matches("exceptionCompleteDetail", pattern), Query.Matches("source", pattern)));
			}
			return findLogRows(queries, count, page, type);
		}

		public LogEntry GetLogEntry(Guid id)
		{
			return getLogEntry(Logs.FindOne(Query.EQ("logId", id)));
		}

		public void CleanLog(DateTime deleteBefore)
		{
			// The comparison is strict, so entries created exactly at deleteBefore are kept.
			Logs.Remove(Query.LT("createdUtc", deleteBefore));
		}

		#endregion
	}
}
