using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Represents a static view of a page.
    /// </summary>
    public class PageSummary : IHasFeed
    {
        /// <summary>
        /// CreateFrom never sets this field, so it stays 0 unless the constructor is called with a
        /// value.
        /// </summary>
        public int RowsTotal;

        /// <summary>
        /// Create a new instance of the PageSummary class.
        /// </summary>
        /// <param name="id">The ID of the page.</param>
        /// <param name="name">The name of the page.</param>
        /// <param name="description">The description of the page.</param>
        internal PageSummary(Guid feedId, Guid id, string name, string description, DateTime createdUtc, string emailAddress = null, bool isBrowsable = true, ExternalAccessLevel externalAccessLevel = Pulse.ExternalAccessLevel.None, int rowsTotal = 0)
        {
            // Followers and Updates are not set here and stay null until assigned.
            this.FeedId = feedId;
            this.Id = id;
            this.Name = name;
            this.Description = description;
            this.IsBrowsable = isBrowsable;
            this.ExternalAccessLevel = externalAccessLevel;
            this.RowsTotal = rowsTotal;
            this.EmailAddress = emailAddress;
            this.CreatedUtc = createdUtc;
        }

        /// <summary>
        /// Gets or sets the email address of the page.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// The level reachable by outside users; it defaults to None when not given.
        /// </summary>
        public ExternalAccessLevel ExternalAccessLevel { get; set; }

        /// <summary>
        /// Gets the ID of the page.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets or sets the name of the page.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description of the page.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// False keeps the page out of page search and lists; it defaults to true.
        /// </summary>
        public bool IsBrowsable { get; set; }

        /// <summary>
        /// Gets or sets the non-formatted count of followers for this page
        /// </summary>
        public Int32? Followers { get; set; }

        /// <summary>
        ///  Gets or sets the non-formatted count of activities that this page received
        /// </summary>
        public Int32? Updates { get; set; }



        /// <summary>
        /// Creates a new instance of the PageSummary class from a page row.
        /// </summary>
        /// <param name="row">The page row to use to create a new instance.</param>
        /// <returns>A new instance of the PageSummary class.</returns>
        public static PageSummary CreateFrom(PageRow row)
        {
            // A missing row gives null rather than throwing, so callers must check the result.
            if (row == null)
                return null;

            // The stored integer is cast to the enum without a range check, so an unknown value
            // passes through unchanged.
            return new PageSummary(row.FeedId, row.Id, row.Name, row.Description, row.CreatedUtc, row.EmailAddress, row.IsBrowsable,
                (ExternalAccessLevel)row.ExternalAccessLevel);
        }

        public DateTime CreatedUtc { get; set; }



        public Guid FeedId { get; set; }
    }
}
