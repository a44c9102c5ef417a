using System;
using Nordetra.Scheduling.Data;

namespace Pulse.Data
{
    /// <summary>
    /// Factory that creates Pulse DB objects
    /// </summary>
    public class DatabaseFactory
    {
        /// <summary>
        /// Create Pulse DB with connection string 
        /// </summary>
        /// <param name="connectionString">Optional override to the default</param>
        /// <returns>Returns the Pulse DB object</returns>
        public static IDatabase Create(string connectionString)
        {
            // A null, empty or whitespace-only argument counts as absent, so the configured
            // default is used instead.
            if(string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = PulseConfiguration.Current.ConnectionString;
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                // Callers must handle null when neither the argument nor the configuration
                // supplies a connection string.
                return null;
            }

            if (connectionString.StartsWith("mongodb://"))
            {
                return new MongoDatabase(connectionString);
            }
            
            return new Database(connectionString);
        }

        /// <summary>
        /// Uses the same fallback as Create, but passes the string unchanged to the scheduling
        /// factory without checking the prefix.
        /// </summary>
        public static ISchedulingDatabase CreateScheduling(string connectionString = null)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = PulseConfiguration.Current.ConnectionString;
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            return Nordetra.Scheduling.Data.SchedulingDatabaseFactory.Create(connectionString);
        }

        /// <summary>
        /// Takes the string exactly as given; no configured default is applied here.
        /// </summary>
        public static bool ExistsDb(string connectionString)
        {
            if (connectionString.StartsWith("mongodb://"))
            {
                return MongoDatabase.Exists(connectionString);
            }

            return Database.Exists(connectionString);
        }

        public static void DeleteDb(string connectionString)
        {
            if (connectionString.StartsWith("mongodb://"))
            {
                MongoDatabase.DeleteDatabase(connectionString);
                return;
            }

            Database.Delete(connectionString);
        }

        public static void CreateDb(string connectionString)
        {
            if (connectionString.StartsWith("mongodb://"))
            {
                MongoDatabase.CreateDatabase(connectionString);
                return;
            }

            Database.Create(connectionString);
        }

    }
}
