/*
 * Holds one account's activity count for one period, together with the account holder's first and
 * last name. The parameterless constructor leaves every property at its default so that it can be
 * assigned later.
 */
using System;

namespace Pulse.Data
{
    public class AccountActivityRow
    {
        public AccountActivityRow() { }
        public AccountActivityRow(Guid accountId, string firstName, string lastName, DateTime period, int count)
        {
            AccountId = accountId;
            FirstName = firstName;
            LastName = lastName;
            Period = period;
            Count = count;
        }

        public Guid AccountId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime Period { get; set; }
        public int Count { get; set; }
    }
}
