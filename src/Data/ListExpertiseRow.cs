using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of a List
    /// </summary>
    public class ListExpertiseRow
    {
        /// <summary>
        /// List identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The Feed identifier associated with the List.  Represents the identifier that can be followed.
        /// </summary>
        public Guid FeedId { get; set; }

        /// <summary>
        /// The unique name of the List
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A short description of the List
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// The Account identifier of the List creator
        /// </summary>
        public Guid AccountId { get; set; }

		/// <summary>
		/// The total Votes placed on the List
		/// </summary>
		public int Votes { get; set; }

        /// <summary>
        /// The ranking of the List votes
        /// </summary>
        public int Rank { get; set; }

        /// <summary>
        /// Constructs a new instance of the ListExpertiseRow class.
        /// </summary>
        /// <param name="id">List identifier</param>
        /// <param name="feedId">Feed identifier</param>
        /// <param name="name">List name</param>
        /// <param name="description">List description</param>
        /// <param name="accountId">Account identifier of the Account that created the List</param>
        public ListExpertiseRow(Guid id, Guid feedId, string name, string description, Guid accountId, int votes, int rank)
        {
            // The votes and rank arguments are missing from the XML doc above but are stored like
            // the rest. ListExpertiseSummary.CreateFrom copies both fields.
            this.Id = id;
            this.FeedId = feedId;
            this.Name = name;
            this.Description = description;
            this.AccountId = accountId;
		    this.Votes = votes;
            this.Rank = rank;
        }
    }

}
