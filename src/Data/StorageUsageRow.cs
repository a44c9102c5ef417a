using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Storage totals in bytes for one period, which starts at Period. Int64 allows totals above
    /// about 2 GB, the limit of an int.
    /// </summary>
    public class StorageUsageRow
    {
        /// <summary>
        /// The beginning of the time period whose statistics are being summarized in this row.
        /// </summary>
        public DateTime Period { get; set; }

        /// <summary>
        /// Total size of files in bytes for the measured time period.
        /// </summary>
        public Int64 FileSize { get; set; }

        /// <summary>
        /// Total size of images in bytes for the measured time period.
        /// </summary>
        public Int64 ImageSize { get; set; }

        /// <summary>
        /// The parameterless constructor leaves Period at DateTime.MinValue and both sizes at 0,
        /// for callers that fill in the properties afterwards.
        /// </summary>
        public StorageUsageRow()
        {
        }

        public StorageUsageRow(DateTime period, Int64 fileSize, Int64 imageSize)
        {
            this.Period = period;
            this.FileSize = fileSize;
            this.ImageSize = imageSize;
        }
    }
}
