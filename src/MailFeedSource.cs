/*
 * Turns mail messages, read through a client that each subclass supplies via GetClient, into
 * rendered text updates for a polling feed. GetUpdates lists message ids, fetches each message,
 * skips those without a body or sender, splits the sender, decodes the first body part, fills the
 * "Pop3Feed" post template, then deletes the message and yields the text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Nordetra.ServiceModel;
using Nordetra.Text;

namespace Pulse
{
    public abstract class MailFeedSource : PollingFeedSource
    {
        public MailFeedSource(FeedStore feedStore) : base(feedStore) { }

        /// <summary>
        /// Display is everything before the first '&lt;', trailing spaces included; address is the
        /// text between that '&lt;' and the next '&gt;'.
        /// </summary>
        static Regex emailRegex = new Regex(@"(?<display>[^\<]*)\<(?<address>[^\>]*)\>");

        protected abstract EntityServiceClient GetClient();

        public override IEnumerable<string> GetUpdates()
        {
            DynamicTemplate template = NotificationStore.GetTemplateSection("Pop3Feed", "post", "body");

            EntityServiceClient client = GetClient();

            try
            {
            IEnumerable<dynamic> messageIds = client.Query(null, null);
            // The method is an iterator, so each message is fetched, deleted and yielded only as
            // the caller advances, and the client is closed when enumeration ends or is disposed.
            foreach (string messageId in messageIds)
            {
                dynamic message = client.Fetch(null, messageId);
                // Skipped messages are never deleted, so later polls see them again.
                if (!(DynamicItem.ContainsKey(message, "BodyCollection") && DynamicItem.ContainsKey(message, "From")))
                    continue;

                // These defaults remain when the sender has no angle-bracketed address.
                string fromDisplay = "unknown";
                string fromEmail = "unknown";

                string from = message.From.ToString();
                if (emailRegex.IsMatch(from))
                {
                    Match match = emailRegex.Match(message.From.ToString());
                    fromEmail = match.Groups["address"].Value;
                    fromDisplay = match.Groups["display"].Value;
                }

                ArrayList bodyCollection = (ArrayList)message.BodyCollection;
                string body = IncomingMailPoller.DecodeBody(bodyCollection[0]);

                Dictionary<string, string> templateValues = new Dictionary<string, string>();
                templateValues.Add("From-Display", fromDisplay);
                templateValues.Add("From-Email", fromEmail);
                templateValues.Add("Body", body);

                // Without a subject, the template gets no "Subject" key at all.
                if (DynamicItem.ContainsKey(message, "Subject"))
                    templateValues.Add("Subject", message.Subject.ToString());

                string result = template.ApplyTemplate(templateValues, null, null, null);

                // Deletion follows rendering, so a template failure leaves the message on the
                // server.
                client.Delete(null, messageId);
                yield return result;
            }
            }
            finally
            {
                client.Close();
            }
        }
    }
}
