using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an List Related Activity.
    /// </summary>
    public class ListRelatedActivityRow
    {
        /// <summary>
        /// List Related Activity identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// UTC date and time the List Related Activity occurred.
        /// </summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>
        /// The identifier of the Account that created the List Related Activity
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// The identifier of the List associated with the List Related Activity.
        /// </summary>
        public Guid ReferencedListId { get; set; }

        /// <summary>
        /// Listing of possible List Related Activity Types.
        /// 1 = Create; 2 = Delete;
        /// </summary>
        public int ActivityType { get; set; }

		/// <summary>
		/// The object representing the Account that created the List.
		/// </summary>
		public object CreatedByAccount { get; set; }

        /// <summary>
        /// The identifier of the instance from which the List Related Activity originated.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Constructs a new instance of the ListRelatedActivityRow class.
        /// </summary>
        /// <param name="id">List Related Activity identifier</param>
        /// <param name="referencedListId">List identifier</param>
        /// <param name="activityType">Type of activity that occurred.</param>
        /// <param name="createdBy">Account identifier of the Account that created the Activity</param>
        /// <param name="sourceId">Identifier of the Instance that the Activity originated from</param>
        /// <param name="postedUtc">UTC date and time Activity was created</param>
        public ListRelatedActivityRow(Guid id, Guid referencedListId, int activityType, Guid createdBy, string sourceId, DateTime postedUtc)
            : this(id, referencedListId, activityType, createdBy, sourceId)
        {
            // Only this overload sets PostedUtc. Through the shorter constructor it stays at
            // DateTime.MinValue.
            this.PostedUtc = postedUtc;
        }

        /// <summary>
        /// Constructs a new instance of the ListRelatedActivityRow class.
        /// </summary>
        /// <param name="id">List Related Activity identifier</param>
        /// <param name="referencedListId">List identifier</param>
        /// <param name="activityType">Type of activity that occurred.</param>
        /// <param name="createdBy">Account identifier of the Account that created the Activity</param>
        /// <param name="sourceId">Identifier of the Instance that the Activity originated from</param>
        public ListRelatedActivityRow(Guid id, Guid referencedListId, int activityType, Guid createdBy, string sourceId)
        {
            // The activityType is not checked against the values in the doc comment (1 = Create, 2
            // = Delete).
            this.Id = id;
            this.ReferencedListId = referencedListId;
            this.ActivityType = activityType;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
        }
    }
}
