/*
 * Plain data row linking a mentioned Account to the Activity it appears in; the parameterless
 * constructor leaves all three identifiers at Guid.Empty.
 */
using System;

namespace Pulse.Data
{
    /// <summary>
    /// Represents an Account mentioned in an Activity
    /// </summary>
    public class AccountMentionRow
    {
        public AccountMentionRow()
        {
        }

        public AccountMentionRow(Guid id, Guid accountId, Guid activityId)
        {
            this.Id = id;
            this.AccountId = accountId;
            this.ActivityId = activityId;
        }

        public Guid Id { get; set; }

        public Guid AccountId { get; set; }

        public Guid ActivityId { get; set; }
    }
}
