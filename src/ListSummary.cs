using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Represents the primary data elements of a List
    /// </summary>
    public class ListSummary : IHasFeed
    {   
        /// <summary>
        /// List identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The unique name of the List
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A short description of the List
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The Feed identifier of the List
        /// </summary>
        public Guid FeedId { get; set; }

        /// <summary>
        /// Constructs a new instance of the ListSummary class.
        /// </summary>
        /// <param name="id">List identifier</param>
        /// <param name="name">List name</param>
        /// <param name="description">List description</param>
        /// <param name="feedId">Feed identifier</param>
        internal ListSummary(Guid feedId, Guid id, string name, string description)
        {
            this.Id = id;
            this.Name = name;
            this.Description = description;
            this.FeedId = feedId;
        }

        /// <summary>
        /// A null row gives a null summary. This lets callers such as
        /// MessageQueryListRelatedActivityRow pass on a missing List without a check.
        /// </summary>
        public static ListSummary CreateFrom(ListRow row)
        {
            if (row == null){
                return null;
            }
            return new ListSummary(row.FeedId, row.Id, row.Name, row.Description);
        }
    }

    /// <summary>
    /// Treats two summaries as the same List when their Ids match, ignoring name, description and
    /// FeedId, so it can be used to remove duplicate Lists.
    /// </summary>
    public class ListSummaryComparer : IEqualityComparer<ListSummary>
    {
        public bool Equals(ListSummary x, ListSummary y){

			// Two nulls count as equal here. One null and one non-null count as unequal below.
			if (Object.ReferenceEquals(x, y)){
                return true;
            }

            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null)){
                return false;
            }

            return (x.Id == y.Id);
        }

        /// <summary>
        /// Throws NullReferenceException for a null argument. The hash uses only Id, which keeps it
        /// consistent with Equals.
        /// </summary>
        public int GetHashCode(ListSummary obj)
        {
            int hashId = obj.Id.GetHashCode();

            return hashId;
        }
    }
}
