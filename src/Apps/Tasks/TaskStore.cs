/*
 * TaskStore keeps the task database behind the IDatabase interface, and DatabaseFactory.Create is
 * the way shown to get one: it wraps a connection string in a private implementation.
 */
namespace Pulse.Apps.Tasks
{
    /// <summary>
    /// The store of the task application, over its own database.
    /// </summary>
    public class TaskStore
    {
        private readonly Data.IDatabase _database;

        public TaskStore(Data.IDatabase database)
        {
            _database = database;
        }
    }
}

namespace Pulse.Apps.Tasks.Data
{
    public interface IDatabase
    {
        string ConnectionString { get; }
    }

    public class DatabaseFactory
    {
        /// <summary>
        /// Being private, TaskDatabase can only be made through Create and only seen as IDatabase.
        /// </summary>
        private class TaskDatabase : IDatabase
        {
            public string ConnectionString { get; set; }
        }

        public static IDatabase Create(string connectionString)
        {
            return new TaskDatabase { ConnectionString = connectionString };
        }
    }
}
