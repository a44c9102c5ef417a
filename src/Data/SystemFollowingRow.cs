/*
 * Pairs an Account, held as an untyped object, with a FeedFilterRow; both are stored exactly as
 * passed, including null.
 */
using System;
using System.Data.SqlClient;
using System.Web;

namespace Pulse.Data
{
    public class SystemFollowingRow
    {
        public Object Account { get; set; }
        public FeedFilterRow FeedFilter { get; set; }

        public SystemFollowingRow(Object account, FeedFilterRow feedFilter)
        {
            this.Account = account;
            this.FeedFilter = feedFilter;
        }
    }
}
