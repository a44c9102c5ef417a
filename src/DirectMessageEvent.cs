/*
 * Shapes a direct message as a JSON event: DirectMessageEvent carries the sender, recipients,
 * text, timing, sequence and attachment links, and ToJson and FromJson convert it with Json.NET
 * using the lower-case names set by JsonProperty. Senders and recipients are reduced to
 * DirectMessageEventMember, a name and an id taken from an Account or a Page. Attachments are
 * reduced to a file name, a content type and a URL built from the site settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Pulse
{
    public class DirectMessageEventMember
    {
        public DirectMessageEventMember()
        {
        }
        /// <summary>
        /// Uses the account's display name; a page member uses the page name instead, so both kinds
        /// look alike in the JSON.
        /// </summary>
        public DirectMessageEventMember(Account account)
        {
            this.Name = account.DisplayName;
            this.Id = account.Id;
        }
        public DirectMessageEventMember(Page page)
        {
            this.Name = page.Name;
            this.Id = page.Id;
        }

        [JsonProperty("name")]
        public string Name { get; private set; }
        [JsonProperty("id")]
        public Guid Id { get; private set; }
    }

    public class DirectMessageEvent
    {
        /// <summary>
        /// No constructor here sets Type, so it is null unless assigned or read from JSON.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("from")]
        public DirectMessageEventMember From { get; set; }
        [JsonProperty("to")]
        public DirectMessageEventMember[] To { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("posted")]
        public DateTime PostedUtc { get; set; }
        [JsonProperty("page")]
        public DirectMessageEventMember Page { get; set; }
        [JsonProperty("conversationId")]
        public Guid ConversationId { get; set; }
        [JsonProperty("sequence")]
        public long Sequence { get; set; }
        [JsonProperty("attachments")]
        public DirectMessageEventAttachment[] Attachments { get; set; }
        [JsonProperty("via")]
        public string Via { get; set; }

        public DirectMessageEvent()
        {
        }

        /// <summary>
        /// Builds an event from raw parts; Attachments and Page stay null, and a null to sequence
        /// makes Select throw ArgumentNullException.
        /// </summary>
        public DirectMessageEvent(Guid conversationId, Guid messageId, long sequence, Account from, IEnumerable<Account> to, string text, DateTime postedUtc, string via)
        {
            this.Id = messageId;
            this.From = new DirectMessageEventMember(from);
            this.To = to.Select(x => new DirectMessageEventMember(x)).ToArray();
            this.Text = text;
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
            this.ConversationId = conversationId;
            this.Via = via;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public DirectMessageEvent(Conversation conversation, DirectMessage message, Settings settings)
        {
            this.Id = message.Id;
            this.To = conversation.Members.Select(x => new DirectMessageEventMember(x)).ToArray();
            this.From = new DirectMessageEventMember(message.From);
            this.Text = message.Text;
            this.PostedUtc = message.PostedUtc;
            this.Sequence = message.Sequence;
            this.ConversationId = conversation.Id;
            this.Via = message.Via;
            this.Attachments = message.Attachments.Select(x => new DirectMessageEventAttachment { ContentType = x.ContentType, FileName = x.FileName, Url = "" + settings.SiteUrl+"/services/public/streams/"+message.From.FeedId+"/files/"+x.Id}).ToArray();
        }

        /// <summary>
        /// Parses JSON such as ToJson produces back into an event, matching fields by their
        /// JsonProperty names.
        /// </summary>
        public static DirectMessageEvent FromJson(string json)
        {
            return (DirectMessageEvent)JsonConvert.DeserializeObject(json, typeof(DirectMessageEvent));
        }
    }

    public class DirectMessageEventAttachment
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }
        [JsonProperty("url")]
        public string Url { get; set; }
        [JsonProperty("contentType")]
        public string ContentType { get; set; }

        public DirectMessageEventAttachment()
        {
        }
    }

}
