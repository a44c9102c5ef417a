using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents a measurement of activity over a specific day.
    /// </summary>
    public class TimelineDayRow
    {
        public int Day { get; set; }

        public int Year { get; set; }

        public int Total { get; set; }

        /// <summary>
        /// Day and Year are stored without range checks. The code does not say whether Day counts
        /// within the year or the month.
        /// </summary>
        public TimelineDayRow(int day, int year, int total)
        {
            this.Day = day;
            this.Year = year;
            this.Total = total;
        }
    }
}
