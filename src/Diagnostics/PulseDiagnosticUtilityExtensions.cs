/*
 * Extension methods that attach correlation ids to a DiagnosticUtility trace. Each builds one
 * parameter dictionary from the scheduled task and run ids, adds either the account id or the
 * activity id to it, and passes it with the format and arguments to Trace.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Nordetra.Diagnostics;
using Nordetra.Scheduling.Diagnostics;

namespace Pulse.Diagnostics
{
    public static class PulseDiagnosticUtilityExtensions
    {
        public static void TraceAccountId(this DiagnosticUtility util, TraceEventType eventType, int id, Guid accountId, Guid? taskId, Guid? taskRunId,
                                          string format, params object[] args)
        {
            var ptd = new PulseTraceData {AccountId = accountId};
            var std = new NordetraSchedulingTraceData
            {
                ScheduledTaskId = taskId,
                ScheduledTaskRunId = taskRunId
            };
            // The scheduling dictionary is built first and the Pulse keys are then written into
            // that same dictionary, so one map carries every id.
            util.Trace(eventType, id, null, ptd.ToDictionary(std.ToDictionary()), format, args);
        }

        public static void TraceActivityId(this DiagnosticUtility util, TraceEventType eventType, int id, Guid activityId, Guid? taskId, Guid? taskRunId,
                                          string format, params object[] args)
        {
            var ptd = new PulseTraceData { ActivityId = activityId };
            var std = new NordetraSchedulingTraceData
            {
                ScheduledTaskId = taskId,
                ScheduledTaskRunId = taskRunId
            };
            util.Trace(eventType, id, null, ptd.ToDictionary(std.ToDictionary()), format, args);
        }
    }
}
