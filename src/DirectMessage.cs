/*
 * Represents one direct message in a conversation, built from a stored DirectMessageRow with its
 * sender converted to an Account and its files turned into attachment summaries.
 */
using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse
{
    public class DirectMessage
    {
        /// <summary>
        /// Attachments has a private setter and is created here, and the full constructor chains to
        /// this one, so Attachments is never null on any instance.
        /// </summary>
        public DirectMessage()
        {
            Attachments = new List<FileSummary>();
        }

        public DirectMessage(System.Guid id, string text, DateTime postedUtc, Account from, long sequence, bool isRead, string via)
            : this()
        {
            this.Id = id;
            this.Text = text;
            this.PostedUtc = postedUtc;
            this.From = from;
            this.Sequence = sequence;
            this.IsRead = isRead;
            this.Via = via;
        }

        /// <summary>
        /// Returns null for a null row; each file summary gets 0 and null for its last two
        /// arguments, and a null Files list leaves Attachments empty.
        /// </summary>
        public static DirectMessage CreateFrom(DirectMessageRow row)
        {
            if (row == null)
                return null;

            var m = new DirectMessage(row.Id, row.Text, row.PostedUtc, Account.CreateFrom(row.From), row.Sequence, row.IsRead, row.Via);
            m.ConversationId = row.ConversationId;
            if(row.Files != null)
                foreach (var f in row.Files)
                m.Attachments.Add(new FileSummary(f.Id, f.FileName, f.ContentType, f.CreatedBy, f.PostedUtc, 0, null));
            return m;
        }

        public string Text { get; set; }
        public DateTime PostedUtc { get; set; }
        public Account From { get; set; }
        public List<FileSummary> Attachments { get; private set; }
        public long Sequence { get; set; }
        public bool IsRead { get; set; }
        public Guid Id { get; set; }
        public string Via { get; set; }
        public Guid ConversationId { get; set; }
    }
}
