/*
 * Exercises the lifecycle of the static Backend: starting it through TestBackend, swapping the
 * database and refreshing, stopping, and starting with no connection string. It also checks how
 * saving settings reschedules periodic tasks and turns on secret encryption. Each test begins with
 * TestBackend.Start and relies on Dispose, which xUnit calls after every test, to stop the backend
 * so that no running instance carries over into the next test.
 */
using System;
using System.Linq;
using Xunit;

namespace Pulse.Tests
{
    public class BackendTests : IDisposable
    {
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void StartRefreshAndStop()
        {
            TestBackend.Start();
            var first = Backend.Current;
            // A freshly started test backend has no queue, and the refresh below must produce a
            // new Current object rather than change this one.
            Assert.Null(first.Queue);

            var events = "";
            EventHandler refreshing = (s, e) => events += "refreshing ";
            EventHandler refreshed = (s, e) => events += "refreshed";
            Backend.Refreshing += refreshing;
            Backend.Refreshed += refreshed;
            // The handlers are attached to static events, so they are removed in finally; left
            // attached, they would keep appending in later tests, or after a refresh that throws.
            try
            {
                var second = TestBackend.NewDatabase();
                PulseConfiguration.Current.SetConnectionString(second);
                Backend.Refresh();
            }
            finally
            {
                Backend.Refreshing -= refreshing;
                Backend.Refreshed -= refreshed;
            }
            // Refreshing has to fire before Refreshed, once each, for the string to match exactly.
            Assert.Equal("refreshing refreshed", events);
            Assert.NotSame(first, Backend.Current);

            Backend.Stop();
            Assert.False(Backend.Started);
            // After Stop, reading Current throws rather than returning null; compare the next
            // test, where a started backend without a database gives null.
            Assert.Throws<InvalidOperationException>(() => Backend.Current);
        }

        [Fact]
        public void WithoutAConnectionStringStartLeavesNoBackend()
        {
            TestBackend.Start();
            Backend.Stop();
            // Removes the stored connection string from the local-machine registry so the
            // following plain Backend.Start finds none; this needs write access to that key.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Nordetra\Pulse", true))
                key.DeleteValue("DatabaseConnectionString");

            Backend.Start();
            Assert.True(Backend.Started);
            Assert.Null(Backend.Current);
        }

        [Fact]
        public void SettingsUpdateReschedulesThePeriodicTasks()
        {
            TestBackend.Start();
            var store = Backend.Current.Settings;
            var settings = store.GetSettings();
            Assert.Equal("http://localhost", settings.SiteUrl);
            Assert.Equal("http://api.localhost/services/public", settings.ApiUrl);

            // Three frequencies change in one Update to show that a single save reschedules each
            // matching task; every task type is expected to hold exactly one task.
            settings.IncomingMailTaskFrequency = TimeSpan.FromMinutes(5);
            settings.MessageArchiveTaskFrequency = TimeSpan.FromDays(1);
            settings.ScheduledTaskRunCleanupFrequency = TimeSpan.FromHours(2);
            settings.UserProfileUrl = "http://people.localhost";
            store.Update(settings, Backend.Current.Feeds);

            var scheduler = Backend.Current.Scheduler;
            Assert.Equal(TimeSpan.FromMinutes(5), scheduler.GetTasks((int)PulseTaskType.IncomingMailPoll).Single().Period);
            Assert.Equal(TimeSpan.FromDays(1), scheduler.GetTasks((int)PulseTaskType.ArchiveMessages).Single().Period);
            Assert.Equal(TimeSpan.FromHours(2), scheduler.GetTasks((int)PulseTaskType.CleanupScheduledTaskRuns).Single().Period);

            settings = store.GetSettings();
            settings.IncomingMailTaskFrequency = TimeSpan.FromMinutes(10);
            // A zero frequency removes the archive task from the scheduler instead of scheduling
            // it with a zero period, as asserted below.
            settings.MessageArchiveTaskFrequency = TimeSpan.Zero;
            settings.UserProfileUrl = null;
            store.Update(settings, Backend.Current.Feeds);

            Assert.Equal(TimeSpan.FromMinutes(10), scheduler.GetTasks((int)PulseTaskType.IncomingMailPoll).Single().Period);
            Assert.Empty(scheduler.GetTasks((int)PulseTaskType.ArchiveMessages));
            Assert.Equal(TimeSpan.FromMinutes(10), store.GetSettings().IncomingMailTaskFrequency);
            Assert.Null(store.GetSettings().UserProfileUrl);
        }

        [Fact]
        public void StoredSecretsAreEncryptedWithGeneratedKeys()
        {
            TestBackend.Start();
            var store = Backend.Current.Settings;
            // Before any authentication keys are stored, Encrypt returns its input unchanged.
            Assert.Equal("secret", store.Encrypt("secret"));

            string publicKey, privateKey;
            Backend.Current.Access.GenerateAuthenticationKeys(out publicKey, out privateKey);
            var settings = store.GetSettings();
            settings.AuthenticationKey = publicKey;
            settings.AuthenticationPrivateKey = privateKey;
            store.Update(settings, Backend.Current.Feeds);

            // Once the generated key pair is saved through Update, Encrypt changes the text and
            // Decrypt turns it back.
            var encrypted = store.Encrypt("secret");
            Assert.NotEqual("secret", encrypted);
            Assert.Equal("secret", store.Decrypt(encrypted));
        }
    }
}
