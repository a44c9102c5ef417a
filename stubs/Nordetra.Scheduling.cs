// Stand-in for the outside Nordetra.Scheduling library: scheduled tasks kept in a scheduling
// database (a collection of the MongoDB database, or SQL Server tables), the scheduler that
// records and changes them, and the trace data of task runs. Running the tasks is the job of the
// worker that calls this library, which is not part of it.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Scheduling.Data;

namespace Nordetra.Scheduling.Data
{
	public class Task
	{
		public Task(Guid id, string name, int taskType, DateTime nextRunUtc, TimeSpan period, bool queuedTask)
			: this(id, true, name, taskType, DateTime.UtcNow, nextRunUtc, period, queuedTask, new Dictionary<string, Guid>()) { }

		public Task(Guid id, bool enabled, string name, int taskType, DateTime createdUtc, DateTime nextRunUtc, TimeSpan period, bool queuedTask, Dictionary<string, Guid> extensionIds)
		{
			Id = id; Enabled = enabled; Name = name; TaskType = taskType; CreatedUtc = createdUtc;
			NextRunUtc = nextRunUtc; Period = period; QueuedTask = queuedTask;
			ExtensionIds = extensionIds ?? new Dictionary<string, Guid>();
		}

		public Guid Id { get; set; }
		public bool Enabled { get; set; }
		public string Name { get; set; }
		public int TaskType { get; set; }
		public DateTime CreatedUtc { get; set; }
		public DateTime NextRunUtc { get; set; }
		public TimeSpan Period { get; set; }
		public bool QueuedTask { get; set; }
		public Dictionary<string, Guid> ExtensionIds { get; set; }
	}

	public class TaskRun
	{
		public Guid Id { get; set; }
		public Guid TaskId { get; set; }
		public DateTime TimeStarted { get; set; }
		public DateTime? TimeCompleted { get; set; }
		public bool Succeeded { get; set; }
	}

	public interface ISchedulingDatabase
	{
		void CreateScheduledTask(Task task);
		void UpdateScheduledTask(Task task);
		void DeleteScheduledTask(Guid taskId);
		Task GetTask(Guid taskId);
		List<Task> GetTasksByType(int taskType);
		void CreateTaskRun(TaskRun run);
		TaskRun GetLastSuccessfulRun(Guid taskId);
	}

	public static class SchedulingDatabaseFactory
	{
		public static ISchedulingDatabase Create(string connectionString)
		{
			if (connectionString.StartsWith("mongodb://")) return new MongoSchedulingDatabase(connectionString);
			return new SqlSchedulingDatabase(connectionString);
		}

		/// <summary>Adds the scheduling tables to the SQL Server database the connection string names.</summary>
		public static void Extend(string connectionString)
		{
			new SqlSchedulingDatabase(connectionString).CreateTables();
		}
	}

	internal class MongoSchedulingDatabase : ISchedulingDatabase
	{
		private readonly MongoCollection<BsonDocument> _tasks;
		private readonly MongoCollection<BsonDocument> _runs;

		public MongoSchedulingDatabase(string connectionString)
		{
			var database = MongoServer.Create(connectionString).GetDatabase(new Uri(connectionString).AbsolutePath.Trim('/').Split('?')[0]);
			_tasks = database.GetCollection("scheduledTasks");
			_runs = database.GetCollection("scheduledTaskRuns");
		}

		private static BsonDocument toDoc(Task task)
		{
			var extensions = new BsonDocument();
			foreach (var pair in task.ExtensionIds) extensions[pair.Key] = pair.Value;
			return new BsonDocument
			{
				{ "_id", task.Id }, { "enabled", task.Enabled }, { "name", task.Name ?? "" }, { "taskType", task.TaskType },
				{ "createdUtc", task.CreatedUtc }, { "nextRunUtc", task.NextRunUtc }, { "periodTicks", task.Period.Ticks },
				{ "queuedTask", task.QueuedTask }, { "extensionIds", extensions },
			};
		}

		private static Task fromDoc(BsonDocument doc)
		{
			return new Task(doc["_id"].AsGuid, doc["enabled"].AsBoolean, doc["name"].AsString, doc["taskType"].AsInt32,
				doc["createdUtc"].ToUniversalTime(), doc["nextRunUtc"].ToUniversalTime(), TimeSpan.FromTicks(doc["periodTicks"].AsInt64),
				doc["queuedTask"].AsBoolean, doc["extensionIds"].AsBsonDocument.ToDictionary(e => e.Name, e => e.Value.AsGuid));
		}

		public void CreateScheduledTask(Task task) { _tasks.Insert(toDoc(task)); }
		public void UpdateScheduledTask(Task task) { _tasks.Update(Query.EQ("_id", task.Id), Update.Replace(toDoc(task))); }
		public void DeleteScheduledTask(Guid taskId) { _tasks.Remove(Query.EQ("_id", taskId)); }
		public Task GetTask(Guid taskId) { var doc = _tasks.FindOne(Query.EQ("_id", taskId)); return doc == null ? null : fromDoc(doc); }
		public List<Task> GetTasksByType(int taskType) { return _tasks.Find(Query.EQ("taskType", taskType)).Select(fromDoc).ToList(); }

		public void CreateTaskRun(TaskRun run)
		{
			_runs.Insert(new BsonDocument
			{
				{ "_id", run.Id }, { "taskId", run.TaskId }, { "timeStarted", run.TimeStarted },
				{ "timeCompleted", run.TimeCompleted.HasValue ? (BsonValue)run.TimeCompleted.Value : BsonNull.Value }, { "succeeded", run.Succeeded },
			});
		}

		public TaskRun GetLastSuccessfulRun(Guid taskId)
		{
			var doc = _runs.Find(Query.And(Query.EQ("taskId", taskId), Query.EQ("succeeded", true))).SetSortOrder(SortBy.Descending("timeStarted")).SetLimit(1).FirstOrDefault();
			if (doc == null) return null;
			return new TaskRun
			{
				Id = doc["_id"].AsGuid, TaskId = doc["taskId"].AsGuid, TimeStarted = doc["timeStarted"].ToUniversalTime(),
				TimeCompleted = doc["timeCompleted"].IsBsonNull ? (DateTime?)null : doc["timeCompleted"].ToUniversalTime(), Succeeded = true,
			};
		}
	}

	/// <summary>The scheduling database in SQL Server tables; SQL Server can't be run here, it is compiled only.</summary>
	internal class SqlSchedulingDatabase : ISchedulingDatabase
	{
		private readonly string _connectionString;

		public SqlSchedulingDatabase(string connectionString) { _connectionString = connectionString; }

		private T run<T>(string sql, Func<SqlCommand, T> body, params object[] parameters)
		{
			using (var connection = new SqlConnection(_connectionString))
			using (var command = new SqlCommand(sql, connection))
			{
				for (int i = 0; i < parameters.Length; i++) command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
				connection.Open();
				return body(command);
			}
		}

		private void execute(string sql, params object[] parameters) { run(sql, c => c.ExecuteNonQuery(), parameters); }

		internal void CreateTables()
		{
			execute("IF OBJECT_ID('ScheduledTask') IS NULL CREATE TABLE ScheduledTask (Id uniqueidentifier PRIMARY KEY, Enabled bit, Name nvarchar(256), TaskType int, CreatedUtc datetime, NextRunUtc datetime, PeriodTicks bigint, QueuedTask bit, ExtensionIds nvarchar(max));"
				+ "IF OBJECT_ID('ScheduledTaskRun') IS NULL CREATE TABLE ScheduledTaskRun (Id uniqueidentifier PRIMARY KEY, TaskId uniqueidentifier, TimeStarted datetime, TimeCompleted datetime NULL, Succeeded bit);");
		}

		private static string extensions(Task task) { return string.Join(";", task.ExtensionIds.Select(p => p.Key + "=" + p.Value)); }

		public void CreateScheduledTask(Task task)
		{
			execute("INSERT INTO ScheduledTask VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", task.Id, task.Enabled, task.Name, task.TaskType, task.CreatedUtc, task.NextRunUtc, task.Period.Ticks, task.QueuedTask, extensions(task));
		}

		public void UpdateScheduledTask(Task task)
		{
			execute("UPDATE ScheduledTask SET Enabled = @p1, Name = @p2, TaskType = @p3, NextRunUtc = @p4, PeriodTicks = @p5, QueuedTask = @p6, ExtensionIds = @p7 WHERE Id = @p0", task.Id, task.Enabled, task.Name, task.TaskType, task.NextRunUtc, task.Period.Ticks, task.QueuedTask, extensions(task));
		}

		public void DeleteScheduledTask(Guid taskId) { execute("DELETE FROM ScheduledTask WHERE Id = @p0", taskId); }

		public Task GetTask(Guid taskId) { return select("Id = @p0", taskId).FirstOrDefault(); }
		public List<Task> GetTasksByType(int taskType) { return select("TaskType = @p0", taskType); }

		private List<Task> select(string where, object parameter)
		{
			return run("SELECT Id, Enabled, Name, TaskType, CreatedUtc, NextRunUtc, PeriodTicks, QueuedTask, ExtensionIds FROM ScheduledTask WHERE " + where, c =>
			{
				var result = new List<Task>();
				using (var reader = c.ExecuteReader())
					while (reader.Read())
						result.Add(new Task(reader.GetGuid(0), reader.GetBoolean(1), reader.GetString(2), reader.GetInt32(3), reader.GetDateTime(4), reader.GetDateTime(5),
							TimeSpan.FromTicks(reader.GetInt64(6)), reader.GetBoolean(7),
							reader.GetString(8).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')).ToDictionary(p => p[0], p => Guid.Parse(p[1]))));
				return result;
			}, parameter);
		}

		public void CreateTaskRun(TaskRun r)
		{
			execute("INSERT INTO ScheduledTaskRun VALUES (@p0, @p1, @p2, @p3, @p4)", r.Id, r.TaskId, r.TimeStarted, r.TimeCompleted, r.Succeeded);
		}

		public TaskRun GetLastSuccessfulRun(Guid taskId)
		{
			return run("SELECT TOP 1 Id, TimeStarted, TimeCompleted FROM ScheduledTaskRun WHERE TaskId = @p0 AND Succeeded = 1 ORDER BY TimeStarted DESC", c =>
			{
				using (var reader = c.ExecuteReader())
					return reader.Read() ? new TaskRun { Id = reader.GetGuid(0), TaskId = taskId, TimeStarted = reader.GetDateTime(1), TimeCompleted = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2), Succeeded = true } : null;
			}, taskId);
		}
	}
}

namespace Nordetra.Scheduling
{
	/// <summary>Names the message queue that takes the tasks of each type.</summary>
	public interface ITaskTypeQueueMapping
	{
		string GetQueueNameFromType(int taskType);
		string[] GetQueueNames();
	}

	/// <summary>Records, changes and lists scheduled tasks in the scheduling database.</summary>
	public class Scheduler
	{
		private readonly ISchedulingDatabase _database;

		public Scheduler(ISchedulingDatabase database, string queueConnectionString, ITaskTypeQueueMapping queueMapping)
		{
			_database = database;
		}

		public void Schedule(Task task) { _database.CreateScheduledTask(task); }
		public void Unschedule(Task task) { _database.DeleteScheduledTask(task.Id); }
		public IEnumerable<Task> GetTasks(int taskType) { return _database.GetTasksByType(taskType); }

		public void UpdateTaskPeriod(Guid taskId, TimeSpan period)
		{
			var task = _database.GetTask(taskId);
			if (task == null) throw new ArgumentException("No scheduled task has the id " + taskId, "taskId");
			task.Period = period;
			_database.UpdateScheduledTask(task);
		}

		public TaskRun GetLastSuccessfulRun(Guid taskId) { return _database.GetLastSuccessfulRun(taskId); }
	}
}

namespace Nordetra.Scheduling.Diagnostics
{
	/// <summary>The scheduled task and run a trace event belongs to, carried in its parameters.</summary>
	public class NordetraSchedulingTraceData
	{
		private const string taskIdKey = "Nordetra.Scheduling.ScheduledTaskId";
		private const string taskRunIdKey = "Nordetra.Scheduling.ScheduledTaskRunId";

		public Guid? ScheduledTaskId { get; set; }
		public Guid? ScheduledTaskRunId { get; set; }

		public static NordetraSchedulingTraceData FromDictionary(IDictionary<string, string> dictionary)
		{
			var result = new NordetraSchedulingTraceData();
			string value;
			if (dictionary != null && dictionary.TryGetValue(taskIdKey, out value)) result.ScheduledTaskId = Guid.Parse(value);
			if (dictionary != null && dictionary.TryGetValue(taskRunIdKey, out value)) result.ScheduledTaskRunId = Guid.Parse(value);
			return result;
		}

		public IDictionary<string, string> ToDictionary()
		{
			var result = new Dictionary<string, string>();
			if (ScheduledTaskId != null) result[taskIdKey] = ScheduledTaskId.ToString();
			if (ScheduledTaskRunId != null) result[taskRunIdKey] = ScheduledTaskRunId.ToString();
			return result;
		}
	}
}
