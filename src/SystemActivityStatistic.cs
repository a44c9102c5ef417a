/*
 * Holds the activity count for one period. It is built directly or from a database row via
 * CreateFrom, which copies the row's Period and Count unchanged.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public class SystemActivityStatistic
    {
        public SystemActivityStatistic()
        {
        }

        public SystemActivityStatistic(DateTime period, int count)
        {
            Period = period;
            Count = count;
        }

        /// <summary>
        /// Internal, so only code in this assembly maps rows this way.
        /// </summary>
        internal static SystemActivityStatistic CreateFrom(SystemActivityRow row)
        {
            return new SystemActivityStatistic(row.Period, row.Count);
        }

        public DateTime Period { get; set; }
        public int Count { get; set; }
    }
}
