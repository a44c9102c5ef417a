/*
 * Plain holder for four public fields, an id, a direct-message id, a Via string and an account id.
 * The full constructor sets them together, and the empty one leaves them at their defaults.
 */
using System;

namespace Pulse.Data
{
    public class DirectMessageDeliveryRow
    {
        public Guid Id;
        public Guid DirectMessageId;
        public string Via;
        public Guid AccountId;

        public DirectMessageDeliveryRow(Guid id, Guid directMessageId, string via, Guid accountId)
        {
            this.Id = id;
            this.DirectMessageId = directMessageId;
            this.Via = via;
            this.AccountId = accountId;
        }

        public DirectMessageDeliveryRow()
        {
        }
    }
}
