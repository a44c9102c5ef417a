using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Represents a page's statistic information
    /// </summary>
    public class PageActivityStatistic
    {
        /// <summary>
        /// Creates a new instance of <see cref="PageActivityStatistic" /> class in an empty state
        /// </summary>
        public PageActivityStatistic() { }

        /// <summary>
        /// Creates a new instance of <see cref="PageActivityStatistic" /> class
        /// </summary>
        /// <param name="pageId">The page id</param>
        /// <param name="name">The name of the page</param>
        /// <param name="count">The number of activities of the page</param>
        public PageActivityStatistic(System.Guid pageId, string name, int count)
        {
            PageId = pageId;
            Name = name;
            Count = count;
        }

        /// <summary>
        /// The row must not be null; unlike the page factories there is no guard here.
        /// </summary>
        internal static PageActivityStatistic CreateFrom(PageActivityRow row)
        {
            return new PageActivityStatistic(row.PageId, row.Name, row.Count);
        }

        /// <summary>
        /// The page id
        /// </summary>
        public System.Guid PageId { get; private set; }
        /// <summary>
        /// The name of the page
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The number of activities of the page
        /// </summary>
        public int Count { get; set; }
    }
}
