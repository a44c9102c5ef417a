/*
 * Models an answer as a top-level activity of type "answer" holding its votes; vote totals are
 * recomputed from that list on each read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Pulse
{
    public class AnswerActivity : TopLevelActivity
    {
        public AnswerActivity(System.Guid id, ActivityDestination to, string text, System.DateTime postedUtc, long sequence, Account postedBy, string sourceId, IEnumerable<CommentActivity> comments, 
            IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts, IEnumerable<VoteActivity> votes, 
            IEnumerable<ShareActivity> shares) : base(to, "answer", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
        {
            // Copies the votes, so later changes to the caller's sequence leave this answer
            // unchanged.
            Votes = new ReadOnlyCollection<VoteActivity>(new List<VoteActivity>(votes));
        }

        /// <summary>
        /// Total votes that the answer has received
        /// </summary>
        public int TotalVotes
        {
            // Votes of 1, 1 and -1 give 1; no votes give 0.
            get { return Votes.Sum(x => x.Vote); }
        }

        /// <summary>
        /// The customer (if signed in), vote they've made on this answer.
        /// </summary>
        public int CurrentAccountVote
        {
            // Returns the first vote posted by the current security context's account, or 0 when
            // it has none.
            get { return Votes.Where(x => x.PostedBy.Id == PulseContext.Current.SecurityContext.Account.Id).Select(x => x.Vote).FirstOrDefault(); }
        }

        public ReadOnlyCollection<VoteActivity> Votes { get; private set; }
    }
}
