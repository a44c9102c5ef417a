using System;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an Answer
    /// </summary>
    public class AnswerRow
    {
        /// <summary>
        /// Answer identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Text of the Answer
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// UTC date and time of the Answer was created
        /// </summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>
        /// The identifier of the Account that created the Answer
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// The identifier of the Question associated with the Answer created
        /// </summary>
        public Guid QuestionId { get; set; }

        /// <summary>
        /// The identifier of the instance from which the Answer originated.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Constructs a new instance of the AnswerRow class.
        /// </summary>
        /// <param name="id">Answer identifier</param>
        /// <param name="questionId">Question identifier</param>
        /// <param name="text">Answer text</param>
        /// <param name="createdBy">Account identifier of the Account that created the Answer</param>
        /// <param name="sourceId">Identifier of the Instance that the Post originated from</param>
        /// <param name="postedUtc">UTC date and time Answer was created</param>
        public AnswerRow(Guid id, Guid questionId, string text, Guid createdBy,
                        string sourceId, DateTime postedUtc)
            : this(id, questionId, text, createdBy, sourceId)
        {
            // Only this overload sets PostedUtc. The shorter constructor leaves it at
            // DateTime.MinValue, so a row built that way has no real posting time.
            this.PostedUtc = postedUtc;
        }

        /// <summary>
        /// Constructs a new instance of the AnswerRow class.
        /// </summary>
        /// <param name="id">Answer identifier</param>
        /// <param name="questionId">Question identifier</param>
        /// <param name="text">Answer text</param>
        /// <param name="createdBy">Account identifier of the Account that created the Answer</param>
        /// <param name="sourceId">Identifier of the Instance that the Post originated from</param>
        public AnswerRow(Guid id, Guid questionId, string text, Guid createdBy, string sourceId)
        {
            // Holds the fields known before the row is stored. PostedUtc is added by the longer
            // overload, which chains to this one.
            this.Id = id;
            this.QuestionId = questionId;
            this.Text = text;
            this.CreatedBy = createdBy;
            this.SourceId = sourceId;
        }
    }
}
