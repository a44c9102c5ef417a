using System;
using System.Collections.Generic;
using System.ServiceModel;


namespace Pulse
{
    /// <summary>
    /// Provides information about suggested feeds.
    /// </summary>
    public class SuggestedFeed
    {
        /// <summary>
        /// Created once and exposed only through a read-only property, so callers fill the list in
        /// place instead of replacing it.
        /// </summary>
        private List<IFeedFilter> _feeds = new List<IFeedFilter>();

        public SuggestedFeed()
        {
        }

        /// <summary>
        /// Fields match SuggestedFeedSummary one for one, but the feeds list starts empty.
        /// </summary>
        public SuggestedFeed(Guid id, string name, Guid groupId, bool forced)
        {
            Id = id;
            Name = name;
            GroupId = groupId;
            Forced = forced;
        }
        #region Properties

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        public Guid GroupId { get; set; }

        public bool Forced { get; set; }

        /// <summary>
        /// Gets the feeds.
        /// </summary>
        /// <value>The feeds.</value>
        public List<IFeedFilter> Feeds
        {
            get
            {
                return _feeds;
            }
        }

        #endregion //Properties

    }

    /// <summary>
    /// Provides summary information about suggested feeds.
    /// </summary>
    public class SuggestedFeedSummary
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        public Guid GroupId { get; set; }

        public bool Forced { get; set; }

        public SuggestedFeedSummary() { }

        /// <summary>
        /// Summary form without the feed list; its four fields mirror SuggestedFeed.
        /// </summary>
        public SuggestedFeedSummary(Guid id, string name, Guid groupId, bool forced)
        {
            Id = id;
            Name = name;
            GroupId = groupId;
            Forced = forced;
        }
    }
}
