/*
 * Holds one message in a conversation with its sender, read flag, sequence, posting time and a Via
 * string.
 */
using System;

namespace Pulse.Data
{
    public class DirectMessageRow
    {
        public DirectMessageRow()
        {
        }

        /// <summary>
        /// Files and From are set by neither constructor, so they stay null until a caller assigns
        /// them; From is dynamic, so member access on it is checked only at run time.
        /// </summary>
        public DirectMessageRow(Guid id, Guid conversationId, string text, bool isRead, Guid fromAccountId, DateTime postedUtc, string via, long sequence)
        {
            Id = id;
            Text = text;
            IsRead = isRead;
            FromAccountId = fromAccountId;
            PostedUtc = postedUtc;
            Sequence = sequence;
            ConversationId = conversationId;
            Via = via;
        }

        public string Via { get; set; }
        public FileRow[] Files { get; set; }
        public Guid ConversationId { get; set; }
        public Guid Id { get; set; }
        public bool IsRead { get; set; }
        public string Text { get; set; }
        public Guid FromAccountId { get; set; }
        public long Sequence { get; set; }
        public dynamic From { get; set; }
        public DateTime PostedUtc { get; set; }
    }
}
