using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse
{
    /// <summary>
    /// Represents a conversation between one or more accounts.
    /// </summary>
    public class Conversation
    {
        /// <summary>
        /// Constructs a new conversation.
        /// </summary>
        public Conversation() 
        {
            Members = new List<Account>();
        }

        /// <summary>
        /// Chains to this() so Members starts as an empty list. Callers add members afterwards, as
        /// CreateFrom does.
        /// </summary>
        public Conversation(Guid id, long lastMessageSequence, long totalMessages, long readMessages, string lastMessageText, DateTime? lastMessagePostedUtc)
            : this()
        {
            this.TotalMessages = totalMessages;
            this.ReadMessages = readMessages;
            this.LastMessageText = lastMessageText;
            this.LastMessagePostedUtc = lastMessagePostedUtc;
            this.LastMessageSequence = lastMessageSequence;
            this.Id = id;
        }

        /// <summary>
        /// With no PulseContext, as outside a request, this always returns true. Administrators can
        /// always view. Anyone else can view only if their account is in Members, so a conversation
        /// with no members is visible only in those first two cases.
        /// </summary>
        public bool CanView()
        {
            if (PulseContext.Current == null) 
                return true;

            if (PulseContext.Current.SecurityContext.IsAdministrator)
                return true;

            return this.Members.Any(x => x.Id == PulseContext.Current.SecurityContext.Account.Id);
        }


        /// <summary>
        /// The page, if any, that the conversation is bound to, or null if the conversation is not bound to a page.
        /// </summary>
        public Guid ? PageId { get; set; }

        /// <summary>
        /// Gets the ID of the conversation.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets the members in the conversation.
        /// </summary>
        public List<Account> Members { get; private set; }

        /// <summary>
        /// Gets the time the last message was posted to the conversation or null if no 
        /// message has been posted.
        /// </summary>
        public DateTime? LastMessagePostedUtc { get; set; }

        /// <summary>
        /// Gets the text of the last message posted.
        /// </summary>
        public string LastMessageText { get; set; }


        /// <summary>
        /// Gets the sequence of the most recent message.
        /// </summary>
        public long LastMessageSequence { get; set; }

        /// <summary>
        /// Gets the total number of messages in the conversation.
        /// </summary>
        public long TotalMessages { get; set; }
        

        /// <summary>
        /// Gets the number of messages read in the conversation.
        /// </summary>
        public long ReadMessages { get; set; }


        /// <summary>
        /// Gets the number of unread messages.
        /// </summary>
        public long UnreadMessages
        {
            // For example, 12 total and 9 read gives 3. Nothing clamps the result, so it is
            // negative if ReadMessages exceeds TotalMessages.
            get { return TotalMessages - ReadMessages; }
        }

        /// <summary>
        /// Creates a new conversation from a data row.
        /// </summary>
        public static Conversation CreateFrom(Pulse.Data.ConversationRow row)
        {
            // A null row gives null, so a lookup result can be passed straight in.
            if (row == null)
                return null;

            var result = new Conversation(row.Id, row.LastMessageSequence, row.TotalMessages, row.ReadMessages, row.LastMessageText, row.LastMessagePostedUtc);
            // PageId is not a constructor parameter, so it is copied separately. Members are added
            // in the row's order.
            result.PageId = row.PageId;
            foreach (var member in row.Members)
                result.Members.Add(Account.CreateFrom(member));

            return result;
        }
    }
}
