/*
 * Represents a vote as an activity whose kind string is "vote" and stores the integer vote with no
 * range check. The other fields pass to the base Activity.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Pulse
{
    public class VoteActivity : Activity
    {
        public int Vote { get; set; }

        public VoteActivity(Guid id, ActivityDestination to, int vote, DateTime postedUtc, long sequence, Account author, string source)
            : base("vote", id, to, null, postedUtc, sequence, author, source)
        {
            Vote = vote;
        }
    }
}
