/*
 * Holds an account's running counters for comments, likes, follows, words, posts, questions,
 * answers and votes. A row can be read from a SqlDataReader row or subtracted from another
 * snapshot, and subtracting two snapshots yields the change between them. CreateFrom and the
 * subtraction operator both build their result through the optional-argument constructor and pass
 * every value by position, so their argument order must match its parameter order.
 */
using System;
using System.Data.SqlClient;

namespace Pulse.Data
{
    public class AccountStatsRow
    {
        public Guid AccountId { get; set; }
        public Guid Id { get; set; }
        public long TotalComments { get; set; }
        public long TotalCommented { get; set; }
        public long TotalLikes { get; set; }
        public long TotalLiked { get; set; }
        public long TotalFirstFollows { get; set; }
        public long TotalFollows { get; set; }
        public long TotalUnfollows { get; set; }
        public long TotalFollowed { get; set; }
        public long TotalUnfollowed { get; set; }
        public long TotalWords { get; set; }
        public long TotalPosts { get; set; }
        public long TotalQuestions { get; set; }
        public long TotalAnswers { get; set; }
        public long TotalVotes { get; set; }
        public long TotalVoted { get; set; }

        /// <summary>
        /// Subtracts counter by counter and keeps Id and AccountId from the left operand, ignoring
        /// y's ids. For example, TotalLikes of 120 minus 100 gives 20, and a counter that is larger
        /// in y gives a negative result rather than an error. Because arguments go in by position,
        /// reordering the constructor's parameters would silently swap counters here.
        /// </summary>
        public static AccountStatsRow operator -(AccountStatsRow x, AccountStatsRow y)
        {
            var totalComments = x.TotalComments - y.TotalComments;
            var totalCommented = x.TotalCommented - y.TotalCommented;
            var totalFirstFollows = x.TotalFirstFollows - y.TotalFirstFollows;
            var totalFollows = x.TotalFollows - y.TotalFollows;
            var totalFollowed = x.TotalFollowed - y.TotalFollowed;
            var totalLikes = x.TotalLikes - y.TotalLikes;
            var totalLiked = x.TotalLiked - y.TotalLiked;
            var totalPosts = x.TotalPosts - y.TotalPosts;
            var totalUnfollows = x.TotalUnfollows - y.TotalUnfollows;
            var totalUnfollowed = x.TotalUnfollowed - y.TotalUnfollowed;
            var totalWords = x.TotalWords - y.TotalWords;
            var totalQuestions = x.TotalQuestions - y.TotalQuestions;
            var totalAnswers = x.TotalAnswers - y.TotalAnswers;
            var totalVotes = x.TotalVotes - y.TotalVotes;
            var totalVoted = x.TotalVoted - y.TotalVoted;

            return new AccountStatsRow(x.Id, x.AccountId, totalComments, totalCommented, totalLikes, totalLiked,
                totalFirstFollows, totalFollows, totalUnfollows, totalFollowed, totalUnfollowed, totalWords, totalPosts,
                totalQuestions, totalAnswers, totalVotes, totalVoted);
        }

        /// <summary>
        /// The ids are nullable so that a caller can build a row of zeros without ids; when id or
        /// accountId is null, the matching Guid property keeps its default value. Every counter
        /// defaults to zero.
        /// </summary>
        public AccountStatsRow(Guid? id = null, Guid? accountId = null, long totalComments = 0,
            long totalCommented = 0, long totalLikes = 0, long totalLiked = 0, long totalFirstFollows = 0,
            long totalFollows = 0, long totalUnfollows = 0, long totalFollowed = 0, long totalUnfollowed = 0, long totalWords = 0, long totalPosts = 0,
            long totalQuestions = 0, long totalAnswers = 0, long totalVotes = 0, long totalVoted = 0)
        {
            if (id.HasValue) Id = id.Value;
            if (accountId.HasValue) AccountId = accountId.Value;
            TotalComments = totalComments;
            TotalCommented = totalCommented;
            TotalLikes = totalLikes;
            TotalLiked = totalLiked;
            TotalFirstFollows = totalFirstFollows;
            TotalFollows = totalFollows;
            TotalUnfollows = totalUnfollows;
            TotalFollowed = totalFollowed;
            TotalUnfollowed = totalUnfollowed;
            TotalWords = totalWords;
            TotalPosts = totalPosts;
            TotalQuestions = totalQuestions;
            TotalAnswers = totalAnswers;
            TotalVotes = totalVotes;
            TotalVoted = totalVoted;
        }

        /// <summary>
        /// Reads one row by column name and unboxes each value with a direct cast. Each column must
        /// therefore hold a non-null uniqueidentifier or 64-bit integer; a DBNull or an int column
        /// throws InvalidCastException. The reader must already be positioned on a row.
        /// </summary>
        public static AccountStatsRow CreateFrom(SqlDataReader reader)
        {
            var row = new AccountStatsRow(
                (Guid)reader["Id"],
                (Guid)reader["AccountId"],
                (long)reader["TotalComments"],
                (long)reader["TotalCommented"],
                (long)reader["TotalLikes"],
                (long)reader["TotalLiked"],
                (long)reader["TotalFirstFollows"],
                (long)reader["TotalFollows"],
                (long)reader["TotalUnfollows"],
                (long)reader["TotalFollowed"],
                (long)reader["TotalUnfollowed"],
                (long)reader["TotalWords"],
                (long)reader["TotalPosts"],
                (long)reader["TotalQuestions"],
                (long)reader["TotalAnswers"],
                (long)reader["TotalVotes"],
                (long)reader["TotalVoted"]
            );

            return row;
        }
    }
}
