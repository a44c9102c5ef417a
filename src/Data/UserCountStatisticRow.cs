/*
 * Holds a count for one time period; the parameterless constructor leaves Period at
 * DateTime.MinValue and Count at zero.
 */
using System;
using System.Data.SqlClient;
using System.Web;

namespace Pulse.Data
{
    public class UserCountStatisticRow
    {
        public DateTime Period { get; set; }
        public int Count { get; set; }

        public UserCountStatisticRow()
        {
        }

        public UserCountStatisticRow(DateTime period, int count)
        {
            this.Period = period;
            this.Count = count;
        }
    }
}
