/*
 * Builds a full view of a List: its identity, name, description and feed, plus three member
 * collections for feed filters, search phrases and Activity identifiers. CreateFrom sorts a mixed
 * list of member rows into those collections by runtime type, and the public constructor makes a
 * new, empty List.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using Pulse.Data;

namespace Pulse
{
	// List of Feed Filters is stored in Feeds
	// List of Searches is stored in Searches
	// List of Activities is stored in Activities

	public class ListDetail : IHasFeed
	{
		public Guid Id { get; set; }
        public string Name { get; set; }
		public string Description { get; set; }
        public List<IFeedFilter> Feeds { get; private set; }
        public List<string> Searches { get; private set; }
        public List<Guid> Activities { get; private set; }

        public Guid FeedId { get; set; }

		/// <summary>
        /// Constructs a new basic instance of the ListDetail class.
        /// </summary>
        /// <param name="name">Name of the List</param>
        /// <param name="description">Description of the List</param>
		private ListDetail(Guid feedId, Guid id, string name, string description, List<IFeedFilter> feeds, List<string> searches, List<Guid> activities)
		{
            this.FeedId = feedId;
			this.Id = id;
			this.Name = name;
			this.Description = description;
            this.Feeds = feeds;
            this.Searches = searches;
            this.Activities = activities;
        }

        /// <summary>
        /// A new List gets a fresh random Id but its FeedId stays Guid.Empty, and all three member
        /// lists start empty rather than null.
        /// </summary>
        public ListDetail(string name, string description) : this(Guid.Empty, Guid.NewGuid(),
                                                                        name, description, 
                                                                        new List<IFeedFilter>(), new List<string>(),
                                                                        new List<Guid>())
        {
        }
        
        public static ListDetail CreateFrom(ListRow row, List<Object> members)
		{
            var feeds = new List<IFeedFilter>();
            var searches = new List<string>();
            var activities = new List<Guid>();

            // Items of any other type are skipped without error, and since each check stands alone
            // the input order is kept within each collection; a null members list throws.
            foreach(var item in members)
            {
                // The member's FeedFilterRow is null when it was built with the three-argument
                // ListFeedFilterMemberRow constructor, and that null goes straight to
                // FeedFilter.CreateFrom.
                if (item is ListFeedFilterMemberRow)
                    feeds.Add(FeedFilter.CreateFrom(((ListFeedFilterMemberRow)item).FeedFilterRow));

                if (item is SearchFeedFilterRow)
                    searches.Add(((SearchFeedFilterRow)item).Phrase);

                if (item is ListActivityMemberRow)
                    activities.Add(((ListActivityMemberRow)item).ActivityId);
            }

            return new ListDetail(row.FeedId, row.Id, row.Name, row.Description, feeds, searches, activities);
		}
	}

}
