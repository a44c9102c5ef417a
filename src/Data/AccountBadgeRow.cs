/*
 * Links an account to a badge under a row id of its own, with all three ids set through the single
 * constructor.
 */
using System;

namespace Pulse.Data
{
    public class AccountBadgeRow
    {
        public Guid Id { get; set; }
        public Guid AccountId { get; set; }
        public Guid BadgeId { get; set; }
        public AccountBadgeRow(Guid id, Guid accountId, Guid badgeId)
        {
            Id = id;
            AccountId = accountId;
            BadgeId = badgeId;
        }
    }
}
