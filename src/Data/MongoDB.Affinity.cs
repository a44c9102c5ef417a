/*
 * Scores how strongly other accounts engage with one parent account's content. Callers pass
 * activity BSON documents to IncludeActivity and follower rows to IncludeFollowingUsers, which
 * build per-account counters in a dictionary keyed by the engaging account's id, creating a zeroed
 * row on first touch. Calculate then divides each counter by its largest value across rows,
 * weights the results, and adds a bonus for following. Calculate belongs after all Include calls,
 * and because it adds to Affinity, calling it twice adds the scores twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace Pulse.Data
{
    internal class MongoAccountAffinityRow
    {
        private MongoAccountAffinityRow(Guid accountId, int comments, int likes, int votes, bool following, double affinity)
        {
            AccountId = accountId;
            TotalComments = comments;
            TotalLikes = likes;
            TotalVotes = votes;
            Following = following;
            Affinity = affinity;
        }

        public MongoAccountAffinityRow(Guid accountId)
            : this(accountId, 0, 0, 0, false, 0)
        {
        }

        public Guid AccountId { get; set; }

        public int TotalComments { get; set; }

        public int TotalLikes { get; set; }

        public int TotalVotes { get; set; }

        public bool Following { get; set; }

        public double Affinity { get; set; }
    }

    internal static class MongoAccountAffinityRowDictionaryExtensions
    {
        /// <summary>
        /// Inserts a zeroed row for an unseen id so the increment helpers can index the dictionary
        /// directly; an existing row is left untouched.
        /// </summary>
        private static void ensureRow(Dictionary<Guid, MongoAccountAffinityRow> dict, Guid id)
        {
            if (!dict.ContainsKey(id))
            {
                dict[id] = new MongoAccountAffinityRow(id);
            }
        }

        public static void IncrementComments(this Dictionary<Guid, MongoAccountAffinityRow> dict, Guid id)
        {
            ensureRow(dict, id);
            dict[id].TotalComments += 1;
        }

        public static void IncrementLikes(this Dictionary<Guid, MongoAccountAffinityRow> dict, Guid id)
        {
            ensureRow(dict, id);
            dict[id].TotalLikes += 1;
        }

        public static void IncrementVotes(this Dictionary<Guid, MongoAccountAffinityRow> dict, Guid id)
        {
            ensureRow(dict, id);
            dict[id].TotalVotes += 1;
        }

        /// <summary>
        /// Following is only a flag, so repeated calls for one id leave it true and change no
        /// counter.
        /// </summary>
        public static void SetFollower(this Dictionary<Guid, MongoAccountAffinityRow> dict, Guid id)
        {
            ensureRow(dict, id);
            dict[id].Following = true;
        }
    }

    internal class MongoAccountAffinityCollection
    {
        /// <summary>
        /// Keys are the ids of accounts that commented, liked, voted or follow, never the parent
        /// account itself.
        /// </summary>
        private Dictionary<Guid, MongoAccountAffinityRow> _collection = new Dictionary<Guid, MongoAccountAffinityRow>();

        public MongoAccountAffinityCollection(Guid parentAccountId)
        {

            ParentAccountId = parentAccountId;

        }

        #region Properties

        public IEnumerable<MongoAccountAffinityRow> Rows
        {
            get { return _collection.Values.AsEnumerable(); }
        }

        public Guid ParentAccountId { get; set; }

        #endregion Properties

        /// <summary>
        /// Counts the activity itself and then each entry in its "answers" array; an answer adds
        /// counts only if the parent account also created that answer.
        /// </summary>
        internal void IncludeActivity(BsonDocument activityDoc)
        {
            incrementCounters(activityDoc);

            if (BsonDocumentExtensions.ContainsNotNull(activityDoc, "answers"))
            {
                foreach (BsonDocument answer in activityDoc["answers"].AsBsonArray)
                {
                    incrementCounters(answer);
                }
            }
        }

        private void incrementCounters(BsonDocument activityDoc)
        {
            // Only content created by the parent account is counted; activities by anyone else add
            // nothing.
            if (activityDoc["createdBy"].AsGuid == ParentAccountId)
            {
                if (BsonDocumentExtensions.ContainsNotNull(activityDoc, "comments"))
                {
                    foreach (BsonDocument comment in activityDoc["comments"].AsBsonArray)
                    {
                        // Each comment counts once for its author, so one account commenting three
                        // times adds 3.
                        _collection.IncrementComments(comment["createdBy"].AsGuid);
                    }
                }
                if (BsonDocumentExtensions.ContainsNotNull(activityDoc, "likes"))
                {
                    foreach (BsonDocument like in activityDoc["likes"].AsBsonArray)
                    {
                        _collection.IncrementLikes(like["createdBy"].AsGuid);
                    }
                }
                // The "votes" array is read only on activities whose type equals
                // ActivityTypes.Vote; on any other type it is ignored.
                if (BsonDocumentExtensions.ContainsNotNull(activityDoc, "type") &&
                    activityDoc["type"].AsInt32 == (int) ActivityTypes.Vote)
                {
                    if (BsonDocumentExtensions.ContainsNotNull(activityDoc, "votes"))
                    {
                        foreach (BsonDocument vote in activityDoc["votes"].AsBsonArray)
                        {
                            _collection.IncrementVotes(vote["createdBy"].AsGuid);
                        }
                    }
                }


            }
        }

        internal void IncludeFollowingUsers(List<object> followers)
        {
            // The foreach casts each element to UserRow, so an element of any other type throws
            // InvalidCastException.
            foreach (UserRow follower in followers)
            {
                _collection.SetFollower(follower.AccountId);
            }
        }

        internal void Calculate()
        {
            // parentRow only holds the three divisors and is never added to the collection.
            MongoAccountAffinityRow parentRow = new MongoAccountAffinityRow(System.Guid.Empty);
            // Math.Max keeps each divisor at least 1, so a counter that is 0 for every row gives 0
            // divided by 1 rather than a division by zero.
            parentRow.TotalComments = Math.Max(Rows.MaxOrDefault(x => x.TotalComments, 1), 1);
            parentRow.TotalLikes = Math.Max(Rows.MaxOrDefault(x => x.TotalLikes, 1), 1);
            parentRow.TotalVotes = Math.Max(Rows.MaxOrDefault(x => x.TotalVotes, 1), 1);

            foreach (MongoAccountAffinityRow row in Rows)
            {
                // Example: with maxima of 4 comments and 10 likes, a following row with 2
                // comments, 5 likes and 0 votes scores 2/4*0.3 + 5/10*0.2 + 0 + 0.5 = 0.75; the
                // highest possible score is 1.1.
                row.Affinity += (double)row.TotalComments/parentRow.TotalComments*0.30;
                row.Affinity += (double)row.TotalLikes/parentRow.TotalLikes*0.2;
                row.Affinity += (double)row.TotalVotes/parentRow.TotalVotes*0.1;

                if (row.Following)
                {
                    row.Affinity += 0.5;
                }
            }
        }
    }
}
