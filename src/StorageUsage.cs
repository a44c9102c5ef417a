using System;

using Pulse.Data;

namespace Pulse {
    /// <summary>
    /// Provides information about storage usage within specified time range.
    /// </summary>
    public class StorageUsage {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageUsage"/> class.
        /// </summary>
        public StorageUsage() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageUsage"/> class.
        /// </summary>
        /// <param name="period">The period.</param>
        /// <param name="fileSize">Size of the file.</param>
        /// <param name="imageSize">Size of the image.</param>
        public StorageUsage(DateTime period, long fileSize, long imageSize) {
            // Stores the three values as given; the sizes are not checked for sign, and the period
            // is kept as passed.
            Period = period;
            FileSize = fileSize;
            ImageSize = imageSize;
        }

        #endregion //Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the period.
        /// </summary>
        /// <value>The period.</value>
        public DateTime Period {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        public long FileSize {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the size of the image.
        /// </summary>
        /// <value>The size of the image.</value>
        public long ImageSize {
            get;
            set;
        }

        #endregion //Properties

        #region Utilities

        /// <summary>
        /// Creates from.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>StorageUsage.</returns>
        internal static StorageUsage CreateFrom(StorageUsageRow row) {
            // Copies only period and the two sizes from the row; a null row throws here, since it
            // is dereferenced without a check.
            return new StorageUsage(row.Period, row.FileSize, row.ImageSize);
        }
        #endregion //Utilities
    }
}
