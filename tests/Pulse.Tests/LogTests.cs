using System;
using System.Diagnostics;
using System.Linq;
using Nordetra.Diagnostics;
using Pulse.Diagnostics;
using Xunit;

namespace Pulse.Tests
{
    public class LogTests : IDisposable
    {
        public LogTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void TraceEntriesAreWrittenFoundAndCleaned()
        {
            var source = new System.Diagnostics.TraceSource("Pulse.Tests", SourceLevels.All);
            source.Listeners.Clear();
            source.Listeners.Add(new PulseTraceListener());
            var utility = new DiagnosticUtility(source);
            var accountId = Guid.NewGuid();
            var taskId = Guid.NewGuid();

            utility.TraceAccountId(TraceEventType.Warning, 42, accountId, taskId, null, "Mailbox {0} is full", "ann");
            utility.Trace(TraceEventType.Error, 43, new InvalidOperationException("broken pipe"), null, "Delivery failed");

            var logs = Backend.Current.Logs;
            var all = logs.FindLogEntries();
            Assert.Equal(new[] { "Delivery failed", "Mailbox ann is full" }, all.Select(x => x.Message));
            Assert.Equal(accountId, logs.FindLogEntries(phrase: accountId.ToString()).Single().AccountId);
            Assert.Equal(taskId, logs.FindLogEntries(phrase: taskId.ToString()).Single().ScheduledTaskId);
            Assert.Equal("Delivery failed", logs.FindLogEntries(phrase: "broken PIPE").Single().Message);
            Assert.Equal("Delivery failed", logs.FindLogEntries(eventType: (int)TraceEventType.Error).Single().Message);
            Assert.Single(logs.FindLogEntries(count: 1, page: 1));

            var failure = all.First();
            Assert.Equal("System.InvalidOperationException", failure.ExceptionDetails.Type);
            Assert.Equal(failure.Id, logs.FindLogEntries(phrase: "0x" + BitConverter.ToString(failure.ExceptionDetailHash).Replace("-", "")).Single().Id);
            Assert.Equal("Mailbox ann is full", logs.GetLogEntry(all.Last().Id).Message);

            Assert.Throws<InvalidOperationException>(() => new PulseTraceListener().WriteLine("plain text"));
            var settings = Backend.Current.Settings.GetSettings();
            settings.LogRetentionDays = 30;
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
            logs.CleanLog();
            Assert.Equal(2, logs.FindLogEntries().Count);
            settings.LogRetentionDays = 0;
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
            logs.CleanLog();
            Assert.Empty(logs.FindLogEntries());
        }
    }
}
