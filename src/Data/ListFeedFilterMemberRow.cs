using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an List Feed Filter Member
    /// </summary>
    public class ListFeedFilterMemberRow
    {
        /// <summary>
        /// List Feed Filter Member identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The List identifier that the Feed Filter is a member of
        /// </summary>
        public Guid ListId { get; set; }

        /// <summary>
        /// The Feed Filter identifier associated with the List
        /// </summary>
        public Guid FeedFilterId { get; set; }

        /// <summary>
        /// Additional data that may be required from the linked Feed Filter
        /// </summary>
        public FeedFilterRow FeedFilterRow { get; set; }

        /// <summary>
        /// Constructs a new instance of the ListFeedFilterMemberRow class.
        /// </summary>
        /// <param name="id">List Feed Filter Member identifier</param>
        /// <param name="listId">List identifier</param>
        /// <param name="feedFilterId">Feed Filter identifier</param>
        public ListFeedFilterMemberRow(Guid id, Guid listId, Guid feedFilterId)
            : this(id, listId, feedFilterId, null)
        {
        }

        /// <summary>
        /// Constructs a new instance of the ListFeedFilterMemberRow class.
        /// </summary>
        /// <param name="id">List Feed Filter Member identifier</param>
        /// <param name="listId">List identifier</param>
        /// <param name="feedFilterId">Feed Filter identifier</param>
        /// <param name="feedFilterRow">Additional data that may be required from the linked Feed Filter</param>
        public ListFeedFilterMemberRow(Guid id, Guid listId, Guid feedFilterId, FeedFilterRow feedFilterRow)
        {
            // The FeedFilterRow may be null when built through the three-argument overload.
            // ListDetail.CreateFrom passes it on to FeedFilter.CreateFrom.
            this.Id = id;
            this.ListId = listId;
            this.FeedFilterId = feedFilterId;
            this.FeedFilterRow = feedFilterRow;
        }


    }
}
