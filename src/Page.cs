using System;
using System.Linq.Expressions;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Represents a user page.
    /// </summary>
    public class Page
        : IHasFeed
    {

        public Guid FeedId { get; set; }

        /// <summary>
        /// Gets the page ID.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets the page name.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Gets the page description.
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Indictes whether the page is visible in page search/list.
        /// </summary>
        public Boolean IsBrowsable { get; set; }

        /// <summary>
        /// Gets the external access level.
        /// </summary>
        public ExternalAccessLevel ExternalAccessLevel { get; set; }

        /// <summary>
        /// Gets the page email address.
        /// </summary>
        public String EmailAddress { get; set; }

        /// <summary>
        /// Create a new instance of the Page class.
        /// </summary>
        internal Page(Guid feedId, Guid id, string name, string description, DateTime createdUtc, string emailAddress, bool isBrowsable, ExternalAccessLevel externalAccessLevel)
        {
            this.FeedId = feedId;
            this.Id = id;
            this.Name = name;
            this.Description = description;
            this.IsBrowsable = isBrowsable;
            this.ExternalAccessLevel = externalAccessLevel;
            this.EmailAddress = emailAddress;
            this.CreatedUtc = createdUtc;
        }

        /// <summary>
        /// Returns null for a null row; the stored access level is cast without validation.
        /// </summary>
        public static Page CreateFrom(Pulse.Data.PageRow row)
        {
            if (row == null) return null;
            return new Page(row.FeedId, row.Id, row.Name, row.Description, row.CreatedUtc, row.EmailAddress, row.IsBrowsable, (ExternalAccessLevel)row.ExternalAccessLevel);
        }

        public DateTime CreatedUtc { get; set; }
    }
}
