/*
 * Holds one activity count per account and period, with the account holder's names. It is built
 * either directly through the constructors or from an AccountActivityRow by CreateFrom.
 */
using System;
using System.Linq;
using Pulse.Data;

namespace Pulse {
    /// <summary>
    /// The AccountActivityStatistic class tracks account-level activity.
    /// </summary>
    public class AccountActivityStatistic {

        /// <summary>
        /// Leaves AccountId at its default, since its setter is private and only the full
        /// constructor assigns it.
        /// </summary>
        public AccountActivityStatistic() {
        }

        public AccountActivityStatistic(Guid accountId, string firstName, string lastName, DateTime period, int count) {

            AccountId = accountId;
            FirstName = firstName;
            LastName = lastName;
            Period = period;
            Count = count;
        }

        /// <summary>
        /// Copies each row field into the full constructor, so a null row throws
        /// NullReferenceException on the first member access.
        /// </summary>
        internal static AccountActivityStatistic CreateFrom(AccountActivityRow row) {

            AccountActivityStatistic activity = new AccountActivityStatistic(row.AccountId, row.FirstName, row.LastName, row.Period, row.Count);

            return activity;
        }

        /// <summary>
        /// Gets the account id.
        /// </summary>
        public Guid AccountId { get; private set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime Period { get; set; }

        public int Count { get; set; }
    }
}
