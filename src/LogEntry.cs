/*
 * Flat record of one log event: source, event type and id, message and creation time, plus
 * machine, principal, process and thread details, URL and exception details with a hash. It also
 * holds optional account, activity, scheduled-task and system correlation ids. A few read-only
 * properties format stored values for display.
 */
using System;
using System.Diagnostics;

namespace Pulse
{
    public class LogEntry
    {
        public Guid Id { get; set; }
        public string Source { get; set; }
        public TraceEventType EventType { get; set; }
        /// <summary>
        /// Name of the TraceEventType value, such as "Error".
        /// </summary>
        public string EventTypeText { get { return EventType.ToString(); } }
        public int EventId { get; set; }
        public string Message { get; set; }
        public string MessageCode { get; set; }
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Formats with the "G" pattern (short date, long time) in the current culture, so the text
        /// differs between locales.
        /// </summary>
        public string CreatedUtcString { get { return CreatedUtc.ToString("G"); } }
        public string MachineName { get; set; }
        public string PrincipalName { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// The full constructor does not set this; like MessageCode and
        /// ExceptionCompleteDetailCode, it is only filled through its setter.
        /// </summary>
        public string TrimmedUrl { get; set; }
        public LogExceptionDetails ExceptionDetails { get; set; }
        public byte[] ExceptionDetailHash { get; set; }
        /// <summary>
        /// Hex form of the hash, so the bytes 0x0A and 0xFF give "0x0AFF". It is null when no hash
        /// is stored.
        /// </summary>
        public string ExceptionDetailHashHex
        {
            get
            {
                if (ExceptionDetailHash != null)
                {
                    return "0x" + BitConverter.ToString(ExceptionDetailHash).Replace("-", string.Empty);
                }
                return null;
            }
        }
        public string ExceptionCompleteDetail { get; set; }
        public string ExceptionCompleteDetailCode { get; set; }
        public LogExceptionDetails InnerExceptionDetails { get; set; }
        public Guid? AccountId { get; set; }
        public Guid? ActivityId { get; set; }
        public Guid? ScheduledTaskId { get; set; }
        public Guid? ScheduledTaskRunId { get; set; }
        public string ScheduledTaskName { get; set; }
        public string SystemName { get; set; }
        public Guid? SystemFeedId { get; set; }

        public LogEntry()
        {
        }

        /// <summary>
        /// Sets every property except MessageCode, TrimmedUrl and ExceptionCompleteDetailCode,
        /// which keep their defaults.
        /// </summary>
        public LogEntry(
            Guid id,
            string source,
            TraceEventType eventType,
            int eventId,
            string message,
            DateTime createdUtc,
            string machineName,
            string principalName,
            string processName,
            int processId,
            int threadId,
            string url,
            LogExceptionDetails exceptionDetails,
            byte[] exceptionDetailHash,
            string exceptionCompleteDetail,
            LogExceptionDetails innerExceptionDetails,
            Guid? accountId,
            Guid? activityId,
            Guid? scheduledTaskId,
            Guid? scheduledTaskRunId,
            string scheduledTaskName,
            string systemName,
            Guid? systemFeedId)
        {
            this.Id = id;
            this.Source = source;
            this.EventType = eventType;
            this.EventId = eventId;
            this.Message = message;
            this.CreatedUtc = createdUtc;
            this.MachineName = machineName;
            this.PrincipalName = principalName;
            this.ProcessName = processName;
            this.ProcessId = processId;
            this.ThreadId = threadId;
            this.Url = url;
            this.ExceptionDetails = exceptionDetails;
            this.ExceptionDetailHash = exceptionDetailHash;
            this.ExceptionCompleteDetail = exceptionCompleteDetail;
            this.InnerExceptionDetails = innerExceptionDetails;
            this.AccountId = accountId;
            this.ActivityId = activityId;
            this.ScheduledTaskId = scheduledTaskId;
            this.ScheduledTaskRunId = scheduledTaskRunId;
            this.ScheduledTaskName = scheduledTaskName;
            this.SystemName = systemName;
            this.SystemFeedId = systemFeedId;
        }
    }
}
