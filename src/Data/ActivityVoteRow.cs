using System;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an Activity Vote
    /// </summary>
    public class ActivityVoteRow
    {
        /// <summary>
        /// Activity Vote identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// UTC date and time the Vote was cast on the Activity
        /// </summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>
        /// The identifier of the Account that cast the Vote on the Activity
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// Indicates whether the Vote has been deleted
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// The identifier of the Activity the Vote was applied to
        /// </summary>
        public Guid ReferencedActivityId { get; set; }

        /// <summary>
        /// The sequence number of the Vote.  Allows proper ordering when selecting Activity Votes
        /// </summary>
        public long Sequence { get; set; }

        /// <summary>
        /// The value assigned to the Vote.  May be -1 for "down", 0 for undo, or 1 for "up"
        /// </summary>
        public int Vote { get; set; }

        /// <summary>
        /// The identifier of the instance from which the Vote originated.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Constructs a new instance of the ActivityVoteRow class.
        /// </summary>
        /// <param name="id">Activity Vote identifier</param>
        /// <param name="referencedActivityId">Activity identifier</param>
        /// <param name="createdBy">Account identifier of the Account that cast the Vote</param>
        /// <param name="vote">Value of the Vote.  May be -1 for "down", 0 for undo, or 1 for "up"</param>
        /// <param name="sourceId">Identifier of the Instance that the Vote originated from</param>
        /// <param name="postedUtc">UTC date and time Vote was cast</param>
        /// <param name="sequence">Sequence number of the Vote.  Allows proper ordering when selecting Activity Votes</param>
        public ActivityVoteRow(Guid id, Guid referencedActivityId, Guid createdBy, int vote,
                        string sourceId, DateTime postedUtc, long sequence)
            : this(id, referencedActivityId, createdBy, vote, sourceId)
        {
            // Only this overload sets PostedUtc and Sequence. Through the shorter constructor they
            // stay at DateTime.MinValue and 0, so a Vote built that way cannot be ordered by
            // Sequence.
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
        }

        /// <summary>
        /// Constructs a new instance of the ActivityVoteRow class.
        /// </summary>
        /// <param name="id">Activity Vote identifier</param>
        /// <param name="referencedActivityId">Activity identifier</param>
        /// <param name="createdBy">Account identifier of the Account that cast the Vote</param>
        /// <param name="vote">Value of the Vote.  May be -1 for "down", 0 for undo, or 1 for "up"</param>
        /// <param name="sourceId">Identifier of the Instance that the Vote originated from</param>
        public ActivityVoteRow(Guid id, Guid referencedActivityId, Guid createdBy, int vote, string sourceId)
        {
            // The vote value is stored without checking that it is -1, 0 or 1. Deleted is never
            // set by either constructor, so it stays false until assigned.
            this.Id = id;
            this.ReferencedActivityId = referencedActivityId;
            this.CreatedBy = createdBy;
            // A 0 marks an undone vote rather than a missing one, so code that totals votes sees 0
            // for both.
            this.Vote = vote;
            this.SourceId = sourceId;
        }
    }
}
