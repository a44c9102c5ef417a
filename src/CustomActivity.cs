/*
 * Models a top-level activity of type "custom" that also carries an account it refers to; every
 * other argument passes unchanged to the base constructor.
 */
using System.Collections.Generic;

namespace Pulse
{
    public class CustomActivity : TopLevelActivity
    {
        public Account ReferencedAccount { get; set; }

        public CustomActivity(ActivityDestination to, System.Guid id, string text, Account referencedAccount, System.DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts, 
            IEnumerable<ShareActivity> shares) : base(to, "custom", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
        {
            // The account has a public setter, so callers can replace it after construction.
            ReferencedAccount = referencedAccount;
        }
    }
}
