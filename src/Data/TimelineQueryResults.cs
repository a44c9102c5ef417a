/*
 * Bundles per-day activity totals with the identifiers of highlighted posts for one timeline
 * query.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the results of a Timeline data query
    /// </summary>
    public class TimelineQueryResults
    {
        public List<TimelineDayRow> Days { get; private set; }

        public List<Guid> HighlightedPosts { get; private set; }

        public TimelineQueryResults(IEnumerable<TimelineDayRow> days, List<Guid> messages)
        {
            // Days is copied into a new list and a null sequence throws, while HighlightedPosts
            // keeps the caller's own list.
            this.Days = new List<TimelineDayRow>(days);
            this.HighlightedPosts = messages;
        }
    }
}
