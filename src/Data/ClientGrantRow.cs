/*
 * Data row for a grant that ties one client to one account, with its own Id and a long Value. Both
 * constructors just store the fields, and no combination of values is checked.
 */
using System;

namespace Pulse.Data
{
    public class ClientGrantRow
    {
        public ClientGrantRow()
        { }

        public ClientGrantRow(Guid id, Guid clientId, Guid accountId, long value)
        {
            this.Id = id;
            this.ClientId = clientId;
            this.AccountId = accountId;
            this.Value = value;
        }

        public Guid ClientId
        {
            get;
            set;
        }

        public Guid AccountId
        {
            get;
            set;
        }

        public Guid Id
        {
            get;
            set;
        }

        public long Value
        {
            get;
            set;
        }

    }
}
