using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an Activity Subscription
    /// </summary>
    public class ActivitySubscriptionRow
    {
        /// <summary>
        /// Activity identifier
        /// </summary>
        public Guid ActivityId { get; set; }

        /// <summary>
        /// The identifier of the Account that created the Activity Subscription
        /// </summary>
        public Guid AccountId { get; set; }

        /// <summary>
        /// Activity Subscription identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Constructs a new instance of the ActivitySubscriptionRow class.
        /// </summary>
        /// <param name="id">Activity Subscription identifier</param>
        /// <param name="activityId">Activity identifier</param>
        /// <param name="accountId">Account identifier of the Account that created the Activity Subscription</param>
        public ActivitySubscriptionRow(Guid id, Guid activityId, Guid accountId)
        {
            // Links one Account to one Activity. Nothing here prevents two rows with the same
            // Account and Activity pair.
            this.Id = id;
            this.ActivityId = activityId;
            this.AccountId = accountId;
        }
    }
}
