/*
 * Trace listener that writes structured events to the database. A TraceData call with a Nordetra
 * TraceData payload is unpacked into Pulse and scheduling data and logged under a new Guid. Other
 * payloads are ignored, events are skipped when no connection string is set, and plain text writes
 * are refused.
 */
using System;
using System.Diagnostics;
using Pulse.Data;
using Nordetra.Scheduling.Diagnostics;

namespace Pulse.Diagnostics
{
    public class PulseTraceListener : TraceListener
    {
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if (data is Nordetra.Diagnostics.TraceData)
            {
                var trace = (Nordetra.Diagnostics.TraceData)data;
                if (!string.IsNullOrWhiteSpace(PulseConfiguration.Current.ConnectionString))
                {
                    var pdata = PulseTraceData.FromDictionary(trace.Parameters);
                    var sdata = NordetraSchedulingTraceData.FromDictionary(trace.Parameters);
                    // A new database object is created for every logged event.
                    var database = DatabaseFactory.Create(PulseConfiguration.Current.ConnectionString);
                    database.Log(System.Guid.NewGuid(), source, eventType, id, trace, pdata, sdata);
                }
            }
        }
        public override void Write(string message)
        {
            throw new InvalidOperationException("Don't Trace.Write()");
        }

        /// <summary>
        /// This routes to Write, so WriteLine also throws InvalidOperationException.
        /// </summary>
        public override void WriteLine(string message)
        {
            this.Write(message);
        }

    }
}
