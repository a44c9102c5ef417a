/*
 * Holds a user count for one period. It is built directly or from a statistics row via CreateFrom,
 * which copies Period and Count unchanged.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public class UserCountStatistic
    {
        public UserCountStatistic()
        {
        }

        public UserCountStatistic(DateTime period, int count)
        {
            Period = period;
            Count = count;
        }

        internal static UserCountStatistic CreateFrom(UserCountStatisticRow row)
        {
            return new UserCountStatistic(row.Period, row.Count);
        }

        public DateTime Period { get; set; }
        public int Count { get; set; }
    }
}
