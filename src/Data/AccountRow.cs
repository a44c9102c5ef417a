/*
 * Pairs an account id with its feed id; Deleted starts false and changes only when it is set.
 */
using System;

namespace Pulse.Data
{
    public class AccountRow
    {
        public AccountRow(Guid feedId, Guid id)
        {
            FeedId = feedId;
            Id = id;
        }

        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public bool Deleted { get; set; }
    }
}
