/*
 * Creates a MongoDB database whose name carries a new Guid. It checks what CreateDb seeds: the
 * Administrators group, a SiteUrl setting and a scheduled "Deliver Pending Activities" task. It
 * then checks that a second CreateDb fails and that DeleteDb removes the database. The test works
 * directly on the connection string, without starting a backend.
 */
using System;
using System.Linq;
using Nordetra.Data;
using Nordetra.Scheduling.Data;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void CreateSeedsAMongoDatabaseThatDeleteDrops()
        {
            var connectionString = "mongodb://localhost/pulse_" + Guid.NewGuid().ToString("N");

            DatabaseFactory.CreateDb(connectionString);
            Assert.True(DatabaseFactory.ExistsDb(connectionString));

            var database = DatabaseFactory.Create(connectionString);
            Assert.Contains(database.ListGroups(), g => g.Id == DatabaseConstants.GroupIds.Administrators);
            Assert.Equal("http://localhost", database.ListSettings().Single(s => s.Id == SettingId.SiteUrl).Value);
            var task = SchedulingDatabaseFactory.Create(connectionString).GetTasksByType((int)PulseTaskType.DeliverPendingActivities).Single();
            Assert.Equal("Deliver Pending Activities", task.Name);

            // Creating over an existing database throws DatabaseException instead of reusing it.
            var again = Assert.Throws<DatabaseException>(() => DatabaseFactory.CreateDb(connectionString));
            Assert.Contains("already exists", again.Message);

            DatabaseFactory.DeleteDb(connectionString);
            Assert.False(DatabaseFactory.ExistsDb(connectionString));
        }
    }
}
