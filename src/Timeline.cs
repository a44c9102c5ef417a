/*
 * Models a timeline as a list of days. Each day carries a total count and a separate set of
 * highlighted activities.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Pulse
{
    public class Timeline
    {
        public Timeline()
        {
            Days = new Collection<TimelineDay>();
        }

        public Collection<TimelineDay> Days { get; private set; }
    }

    public class TimelineDay
    {
        public TimelineDay(DateTime day, int total, IEnumerable<Activity> activities)
        {
            Total = total;
            Day = day;
            HighlightedActivities = new Collection<Activity>();

            // Copies the given activities into a new collection, so later changes to the source
            // sequence are not seen. Total is stored as given and need not equal that count.
            foreach (var a in activities)
            {
                HighlightedActivities.Add(a);
            }
        }

        public int Total { get; set; }
        public DateTime Day { get; set; }
        public Collection<Activity> HighlightedActivities { get; private set; }
    }
}
