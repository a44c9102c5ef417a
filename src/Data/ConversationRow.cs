/*
 * Summarises a conversation with its message counts, the text, time and sequence of its latest
 * message, and an optional page id.
 */
using System;
using System.Collections.Generic;

namespace Pulse.Data
{
	public class ConversationRow
	{
        /// <summary>
        /// Members starts as an empty list, and the full constructor chains here, so both
        /// constructors leave it non-null, though the setter can still replace it with null.
        /// </summary>
        public ConversationRow()
        {
            Members = new List<object>();
        }

        /// <summary>
        /// ReadMessages and TotalMessages are stored as given; nothing keeps ReadMessages at or
        /// below TotalMessages.
        /// </summary>
        public ConversationRow(Guid id, Guid? pageId, long lastMessageSequence, long totalMessages, long readMessages, string lastMessageText, DateTime? lastMessagePostedUtc): this()
        {
            this.TotalMessages = totalMessages;
            this.ReadMessages = readMessages;
            this.LastMessagePostedUtc = lastMessagePostedUtc;
            this.LastMessageText = lastMessageText;
            this.Id = id;
            this.PageId = pageId;
            this.LastMessageSequence = lastMessageSequence;
        }

        public Guid? PageId { get; set; }
        public Guid Id { get; set; }
        public List<Object> Members { get; set; }
        public long TotalMessages { get; set; }
        public long ReadMessages { get; set; }
        public string LastMessageText { get; set; }
        public DateTime? LastMessagePostedUtc { get; set; }
        public long LastMessageSequence { get; set; }
    }
}
