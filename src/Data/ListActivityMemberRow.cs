using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an List Activity Member
    /// </summary>
    public class ListActivityMemberRow
    {
        /// <summary>
        /// List Activity Member identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The List identifier that the Activity is a member of
        /// </summary>
        public Guid ListId { get; set; }

        /// <summary>
        /// The Activity identifier associated with the List
        /// </summary>
        public Guid ActivityId { get; set; }

        /// <summary>
        /// Constructs a new instance of the ListActivityMemberRow class.
        /// </summary>
        /// <param name="id">List Activity Member identifier</param>
        /// <param name="listId">List identifier</param>
        /// <param name="activityId">Activity identifier</param>
        public ListActivityMemberRow(Guid id, Guid listId, Guid activityId)
        {
            // A row whose ActivityId ListDetail.CreateFrom collects into ListDetail.Activities.
            this.Id = id;
            this.ListId = listId;
            this.ActivityId = activityId;
        }
    }
}
