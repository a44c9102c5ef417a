using System;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    /// <summary>
    /// Represents the structural elements of an Question
    /// </summary>
    public class QuestionRow
    {
        /// <summary>
        /// Sets the fields known before the Question is stored. PostedUtc stays at
        /// DateTime.MinValue and Sequence at 0.
        /// </summary>
        public QuestionRow(Guid id, string text, Guid createdBy, string html, string sourceId)
        {
            this.Id = id;
            this.Text = text;
            this.CreatedBy = createdBy;
            this.Html = html;
            this.SourceId = sourceId;
        }

        /// <summary>
        /// The argument order differs from the shorter overload: postedUtc and sequence come before
        /// html and sourceId.
        /// </summary>
        public QuestionRow(Guid id, string text, Guid createdBy, DateTime postedUtc, long sequence, string html, string sourceId)
            : this(id, text, createdBy, html, sourceId)
        {
            // Set after the chained constructor has run, so these values are added to the base
            // fields and overwrite nothing.
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
        }

        /// <summary>
        /// Question identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Text of the Question
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// UTC date and time the Question was created
        /// </summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>
        /// The identifier of the Account that created the Question
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// The sequence number of the Post.  Allows proper ordering when selecting Posts.
        /// </summary>
        public long Sequence { get; set; }

        /// <summary>
        /// The HTML version of the Text of the Question
        /// </summary>
        public string Html { get; set; }

        /// <summary>
        /// The identifier of the instance from which the Question originated.
        /// </summary>
        public string SourceId { get; set; }
    }
}
