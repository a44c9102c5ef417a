/*
 * Wire format for a conversation event, made of a type string, the conversation id and its
 * recipients, serialized with Json.NET under the names type, to and conversationId. ToJson and
 * FromJson turn it into that JSON and back, and each recipient Account is wrapped in a
 * DirectMessageEventMember when the event is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Pulse
{
    /// <summary>
    /// Represents a direct message event to be delivered to the member's feed,
    /// or to the members of the conversation.
    /// </summary>
    public class ConversationEvent
    {
        public ConversationEvent()
        { }

        public ConversationEvent(string type, Guid conversationId, IEnumerable<Account> to)
        {
            this.Type = type;
            // Recipients are copied into an array at construction, so later changes to the source
            // sequence don't reach the event.
            this.To = to.Select(x => new DirectMessageEventMember(x)).ToArray();
            this.ConversationId = conversationId;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Takes its recipients from the conversation's members but leaves Type null, so the caller
        /// sets it afterwards if one is needed.
        /// </summary>
        public ConversationEvent(Conversation conversation)
        {
            this.To = conversation.Members.Select(x => new DirectMessageEventMember(x)).ToArray();
            this.ConversationId = conversation.Id;
        }

        public static ConversationEvent FromJson(string json)
        {
            return (ConversationEvent)JsonConvert.DeserializeObject(json, typeof(ConversationEvent));
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("to")]
        public DirectMessageEventMember[] To { get; set; }

        [JsonProperty("conversationId")]
        public Guid ConversationId { get; set; }
    }
}
