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
    public class ListRow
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
        /// The Feed identifier associated with the List.  Represents the identifier that can be followed.
        /// </summary>
        public Guid FeedId { get; set; }

        /// <summary>
        /// Constructs a new instance of the ListRow class.
        /// </summary>
        /// <param name="id">List identifier</param>
        /// <param name="name">List name</param>
        /// <param name="description">List description</param>
        /// <param name="feedId">Feed identifier</param>
        public ListRow(Guid feedId, Guid id, string name, string description)
        {
            // feedId comes first here, ahead of id. Callers must keep that order, because both are
            // Guids and a swap would not cause a compile error.
            this.FeedId = feedId;
            this.Id = id;
            this.Name = name;
            this.Description = description;
        }
    }
}
