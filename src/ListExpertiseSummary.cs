/*
 * Public view of a List's expertise ranking: identity, feed, text, owner Account, vote total and
 * rank. Its constructor is internal, so outside the assembly instances come only from CreateFrom,
 * which copies every field from a ListExpertiseRow.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using Pulse.Data;

namespace Pulse
{
    public class ListExpertiseSummary
    {
        public Guid Id { get; set; }

        public Guid FeedId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        
        public Guid AccountId { get; set; }
        
        public int Votes { get; set; }

        public int Rank { get; set; }

        internal ListExpertiseSummary(Guid id, Guid feedId, string name,
                                          string description, Guid accountId, int votes, int rank)
        {
            this.Id = id;
            this.FeedId = feedId;
            this.Name = name;
            this.Description = description;
            this.AccountId = accountId;
            this.Votes = votes;
            this.Rank = rank;
        }

        /// <summary>
        /// A null row throws NullReferenceException here, unlike ListSummary.CreateFrom, which
        /// returns null.
        /// </summary>
        public static ListExpertiseSummary CreateFrom(ListExpertiseRow row)
        {
          return new ListExpertiseSummary(row.Id, row.FeedId, row.Name, row.Description, row.AccountId, row.Votes, row.Rank);
        }
    }
}
