/*
 * Reads inbound mail from a POP3, EWS or Sfs mailbox and turns each message into a post: a comment
 * on an activity, a post to an account or page feed, or a direct-message reply. Poll opens the
 * configured client and passes each fetched message to processMessage. processMessage looks for a
 * reference id in the recipient address or the body text, finds the sending account, sets the
 * current PulseContext to that account and then routes the message by the kind of id it found.
 * Messages that carry only an old 64-hex reference go through processMessageBackCompat instead.
 * Bodies pass through DecodeBody and StripQuotedReply before posting. Most failure paths trace an
 * error, delete the message and queue a templated failure reply through sendFailureReply.
 */
using Nordetra.Diagnostics;
using Nordetra.ServiceModel;
using Nordetra.ServiceModel.Channels.Mail.Ews;
using Nordetra.ServiceModel.Channels.Mail.Pop3;
using Nordetra.ServiceModel.Channels.Mail.Sfs;
using Nordetra.Text;
using Pulse.Data;
using HtmlAgilityPack;
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace Pulse
{
    /// <summary>
    /// Holds one settings snapshot plus static, stateless regexes. Each Poll opens and closes its
    /// own mail client, so one instance can be polled repeatedly.
    /// </summary>
    public class IncomingMailPoller
    {
        /// <summary>
        /// Event ids passed to Diag.Utility.Trace: the first is used by processMessage, the second
        /// by processMessageBackCompat, and the third by sendFailureReply.
        /// </summary>
        private const int IncomingMailEventId = 10010;
        private const int BackCompatIncomingMailEventId = 10011;
        private const int FailureReplyEventId = 10004;

        /// <summary>
        /// Read once in the constructor. Settings changed later, including the mailbox type and
        /// host used by Poll, are not seen by this instance.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Captures the text between the first '&lt;' and the following '&gt;', so a header value
        /// of the form 'Name &lt;addr&gt;' yields 'addr'.
        /// </summary>
        private static Regex emailRegex = new Regex(@"\<(?<address>[^\>]*)\>");
        /// <summary>
        /// Matches the label, then any run of newlines, whitespace, dots or '&gt;' quoting marks,
        /// then exactly 25 letters or digits followed by one more non-newline character. Only the
        /// 25-character group is passed to EmailGuidEncoding.ToGuid.
        /// </summary>
        private static Regex emailIdRegex = new Regex(@"Pulse Reference Id:[\n\r\s.>]*(?<emailId>[a-zA-Z0-9]{25}).");
        /// <summary>
        /// Older reference format: the same label and prefix, then exactly 64 hexadecimal digits
        /// followed by one non-newline character. The group is passed to
        /// OldNotificationReferenceId.FromString.
        /// </summary>
        private static Regex oldRegex = new Regex(@"Pulse Reference Id:[\n\r\s.>]*(?<id>[A-Fa-f0-9]{64}).");
        /// <summary>
        /// Markers that begin the quoted part of a reply, tried in this order by StripQuotedReply.
        /// Each match cuts the body at the match start, so the body can only get shorter as the
        /// list is walked. The patterns are loose: any 'From: ' or any run of three or more dashes
        /// or underscores counts as a marker.
        /// </summary>
        private static Regex[] quoteRegexes = new Regex[] {
            new Regex(@"-+Original Message-+"), 
            new Regex(@"From: "),
            new Regex(@"___+"), 
            new Regex(@"---+"), 
            new Regex(@"On .* at .*, .*\W*\<.*\> wrote:"),
            new Regex(@".* wrote:\s?\r\n")
            };

        /// <summary>
        /// Settings come from the backend at construction, so Backend.Current must be ready before
        /// an instance is created.
        /// </summary>
        public IncomingMailPoller()
        {
            _settings = Backend.Current.Settings.GetSettings();
        }

        /// <summary>
        /// Chooses the mail client from IncomingMailType, lists message ids with Query, then
        /// fetches and processes the messages one at a time. processMessage deletes messages
        /// through this same client, so the client stays open until the loop ends and is closed
        /// only afterwards.
        /// </summary>
        public void Poll()
        {
            EntityServiceClient client;

            if (_settings.IncomingMailType == IncomingMailType.Pop3)
            {
                client = new Pop3EntityServiceClient(string.Format("pop3://{0}", _settings.IncomingMailHost), new NetworkCredential(_settings.IncomingMailUsername ?? "", _settings.IncomingMailPassword ?? ""), _settings.Pop3EnableSsl);
            }
            else if (_settings.IncomingMailType == IncomingMailType.Ews)
            {
                // EWS also passes the configured domain in the credential.
                client = new EwsEntityServiceClient(_settings.IncomingMailHost, new NetworkCredential(_settings.IncomingMailUsername ?? "", _settings.IncomingMailPassword ?? "", _settings.EwsDomain));
            }
            else if (_settings.IncomingMailType == IncomingMailType.Sfs)
            {
                // Sfs takes no credential. The Uri constructor throws for a host setting that is
                // not an absolute URI, before any message is read.
                client = new SfsEntityServiceClient(new Uri(_settings.IncomingMailHost).AbsoluteUri);
            }
            else
                throw new NotSupportedException(string.Format("Cannot poll with unknown IncomingMailType setting.  Expected Pop3, Ews or Sfs; got '{0}'", _settings.IncomingMailType));

            var results = client.Query(null, null);

            foreach (string messageId in results)
            {
                // Each message comes back as a dynamic item. processMessage probes its headers and
                // BodyCollection by name.
                var message = client.Fetch(null, messageId);

                processMessage(client, messageId, message);
            }

            client.Close();
        }

        /// <summary>
        /// Returns the address inside angle brackets when there is one, otherwise the whole value
        /// as text. ToString is called on the input, so a null value throws; inside processMessage
        /// that exception ends in the catch.
        /// </summary>
        private string stripEmailAddress(object input)
        {
            if (emailRegex.IsMatch(input.ToString()))
            {
                var match = emailRegex.Match(input.ToString());

                return match.Groups["address"].Value;
            }

            return input.ToString();
        }

        /// <summary>
        /// Works out where one message belongs and posts it there. The search order is: a reference
        /// id parsed from the recipient address, else one found in the body parts. A new-format id
        /// leads to notification or direct-message handling, an id in only the old format goes to
        /// processMessageBackCompat, and no id at all falls back to routing by recipient address.
        /// from, body and skipReply are declared outside the try so the catch can still build a
        /// failure reply from whatever was parsed before an exception.
        /// </summary>
        private void processMessage(EntityServiceClient client, string messageId, dynamic message)
        {
            string from = null;
            string body = null;
            Boolean skipReply = false;

            try
            {
                // Both a body collection and a From header are required. Without them the message
                // is dropped, and sendFailureReply is called while from is still null.
                if (DynamicItem.ContainsKey(message, "BodyCollection") && DynamicItem.ContainsKey(message, "From"))
                {
                    // From is reduced to the bare address so it can be matched against account
                    // emails.
                    from = stripEmailAddress(message.From);

                    // Holds the address the message was sent to: the To header, replaced by the
                    // Sender header when that header exists. Both reference-id parsing and the
                    // my-feed and page matching below use this value.
                    string sender = null;

                    if (DynamicItem.ContainsKey(message, "To"))
                    {
                        sender = stripEmailAddress(message.To);
                    }

                    if (DynamicItem.ContainsKey(message, "Sender"))
                    {
                        sender = stripEmailAddress(message.Sender);
                    }

                    Guid? emailId = null;

                    OldNotificationReferenceId id = null;

                    // Any value other than empty or 'None' (compared case-insensitively) sets
                    // skipReply, so no failure reply is sent for this message on any path.
                    if (DynamicItem.ContainsKey(message, "X-Auto-Response-Suppress"))
                    {
                        var autoResponseSuppress = DynamicItem.GetFromKey(message, "X-Auto-Response-Suppress").ToString();

                        if (!string.IsNullOrWhiteSpace(autoResponseSuppress) && String.Compare(autoResponseSuppress, "None", StringComparison.InvariantCultureIgnoreCase) != 0)
                        {
                            skipReply = true;
                        }
                    }

                    // Both id formats are tried on the recipient address first. The body is
                    // scanned only when neither parse produced an id.
                    emailId = _settings.NotificationEmailConfig.ParseNotificationAddress(sender);

                    id = OldNotificationReferenceId.ParseNotificationAddress(sender);

                    if (!emailId.HasValue && id == null)
                    {
                        // Scans body parts in order and stops at the first part that yields a
                        // usable id. Within a part the new format is tried before the old one. A
                        // new-format match that ToGuid cannot convert falls through to the
                        // old-format check on the same part. For example, a part containing the
                        // label, a space, 25 alphanumerics and a period sets emailId and stops the
                        // scan.
                        for (int x = 0; x < message.BodyCollection.Count; x++)
                        {
                            string bodyPart = DecodeBody(message.BodyCollection[x]);

                            var match = emailIdRegex.Match(bodyPart);

                            if (match.Success)
                            {
                                emailId = EmailGuidEncoding.ToGuid(match.Groups["emailId"].Value);

                                if (emailId.HasValue)
                                    break;
                            }

                            var matchOld = oldRegex.Match(bodyPart);

                            if (matchOld.Success)
                            {
                                id = OldNotificationReferenceId.FromString(oldRegex.Match(bodyPart).Groups["id"].Value);

                                if (id != null)
                                    break;
                            }
                        }
                    }

                    // The old path is taken only when no new-format id was found. When both kinds
                    // were found, the new id wins and the old one is ignored.
                    if (!emailId.HasValue && null != id)
                    {
                        processMessageBackCompat(client, id, from, message, messageId, skipReply, sender);                        
                        return;
                    }

                    // Only the first body part is posted, even when the id came from a later part.
                    // The full decoded body is kept for failure replies so the sender sees what
                    // they sent; only the quote-stripped text is posted.
                    body = DecodeBody(message.BodyCollection[0]);

                    var strippedBody = StripQuotedReply(body);

                    // The author is the account that owns the From address. An unknown sender is
                    // deleted with no failure reply.
                    var account = Backend.Current.Accounts.GetAccountByEmail(from);

                    if (account == null)
                    {
                        Diag.Utility.Trace(TraceEventType.Error,
                                    IncomingMailEventId, null, null,
                                    "Error processing inbound email message. Could not find user for sender {0}.",
                                    from);

                        client.Delete(null, messageId);
                        
                        return;
                    }

                    // The current context is set to the sending account before any backend write,
                    // so the posts below run as that account. Admin status comes from membership
                    // in the Administrators group, and the account's primary feed becomes the feed
                    // context. The context is not reset here, so it stays in place until the next
                    // message sets its own.
                    var localFeedFilter = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account);
                    var isCurrentUserAdmin = Backend.Current.Accounts.IsInGroup(account, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));

                    PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, isCurrentUserAdmin), new FeedContext(localFeedFilter)));

                    // A new-format id is looked up both as a notification and as a conversation of
                    // this account. A notification match takes precedence over the conversation.
                    if (emailId.HasValue)
                    {
                        var thisNotification = Backend.Current.Activities.GetNotification(emailId.Value);
                        var directMessage = Backend.Current.Feeds.GetConversation(account.Id, emailId.Value);

                        if (thisNotification != null)
                        {
                            // Only the account the notification was addressed to may answer it. A
                            // reply from any other account is dropped with a failure reply.
                            if (account.Id == thisNotification.To.Id)
                            {
                                if (thisNotification is ActivityNotification)
                                {
                                    // Add Comment
                                    var activityNotification = (ActivityNotification)thisNotification;
                                    // Replies attach to the thread root. Parent is followed until
                                    // a TopLevelActivity is reached, so a notification that
                                    // references a nested activity still gets its comment on the
                                    // top-level one.
                                    var topLevel = activityNotification.ReferencedActivity;

                                    while (!(topLevel is TopLevelActivity) && topLevel != null)
                                    {
                                        topLevel = topLevel.Parent;
                                    }

                                    if (topLevel != null)
                                    {
                                        // The message is deleted only after AddComment returns. If
                                        // AddComment throws, deletion and the failure reply happen
                                        // in the catch.
                                        Backend.Current.Activities.AddComment(topLevel.Id, strippedBody, null);

                                        client.Delete(null, messageId);
                                    }
                                }
                                else if (thisNotification is AccountNotification)
                                {
                                    // Post To Feed of Owner
                                    var accountNotification = (AccountNotification)thisNotification;

                                    // The text is shared into the referenced account's primary
                                    // feed, with the replying account as author.
                                    var feedFilter = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(accountNotification.ReferencedAccount);

                                    if (feedFilter != null)
                                    {
                                        Backend.Current.Activities.ShareText(strippedBody, feedFilter.FeedFilterId, account.Id);

                                        client.Delete(null, messageId);
                                    }
                                    else
                                    {
                                        Diag.Utility.Trace(TraceEventType.Error,
                                            IncomingMailEventId, null, null,
                                            "Error processing inbound email message. Could not find feed for account id '{0}'. Discard it, move on.",
                                            accountNotification.ReferencedAccount.Id);

                                        client.Delete(null, messageId);

                                        // Send a message to the original sender letting them know it wasn't posted.
                                        sendFailureReply(from, body, "Couldn't find a feed for the account.", skipReply);
                                    }
                                }
                            }
                            else
                            {
                                Diag.Utility.Trace(TraceEventType.Error,
                                    IncomingMailEventId, null, null,
                                    "Error processing inbound email message. Original notification was sent to account with id '{0}', got reply from account with mismatched email '{1}'. Discard it, move on.",
                                    thisNotification.To.Id,
                                    from);

                                client.Delete(null, messageId);

                                // Send a message to the original sender letting them know they replied to the wrong address.
                                sendFailureReply(from, body, "You replied to a notification from the wrong email address, or you replied to someone else's notification.", skipReply);
                            }
                        }
                        else if (directMessage != null) // Reply to direct message
                        {
                            // Posts the stripped text into the conversation that GetConversation
                            // found for this account and id.
                            Backend.Current.Feeds.CreateDirectMessage(directMessage.Id, strippedBody, new Guid[0], "Email");

                            client.Delete(null, messageId);
                        }
                        else
                        {
                            // Neither a notification nor a conversation exists for this id, so the
                            // message is dropped and the sender is told.
                            Diag.Utility.Trace(TraceEventType.Error,
                                    IncomingMailEventId, null, null,
                                    "Error processing inbound email message. Could not find notification or direct message conversation with emailId '{0}' in database.",
                                    emailId, from);

                            client.Delete(null, messageId);

                            // Send a message to the original sender letting them know the notification isn't there. (Probably time expired)
                            sendFailureReply(from, body, "Could not find the correct notification.", skipReply);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(sender))
                    {
                        // Post segment group or my feed
                        var myAddress = _settings.NotificationEmailConfig.GetMyFeedAddress();
                        // No reference id was found, so the recipient address decides the target.
                        // The my-feed address posts to the sender's own primary feed. Otherwise,
                        // an address that parses as a page address posts to that page's primary
                        // feed.
                        var pageEmailAddress = _settings.NotificationEmailConfig.ParsePageAddress(sender.Trim());

                        // When no my-feed address is configured, this branch matches every
                        // recipient, so page addresses are only checked when a my-feed address
                        // exists.
                        if (myAddress == null || string.Compare(sender.Trim(), myAddress.Address, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            var feedFilter = Backend.Current.Feeds.GetFeedFilter(localFeedFilter.FeedFilterId, AccessLevel.None);
                            Backend.Current.Activities.ShareText(strippedBody, feedFilter.FeedFilterId, account.Id);

                            client.Delete(null, messageId);
                        }
                        else if (pageEmailAddress != null)
                        {
                            // Each lookup step (the page, its primary feed filter, then the filter
                            // itself) that returns null ends with a trace, a delete and a failure
                            // reply naming the missing piece.
                            var page = Backend.Current.Feeds.GetPageByEmailAddress(pageEmailAddress);

                            if (page != null)
                            {
                                var primaryGroupFilter = Backend.Current.Feeds.GetPrimaryPageFeedFilter(page);

                                if (primaryGroupFilter != null)
                                {
                                    var feedFilter = Backend.Current.Feeds.GetFeedFilter(primaryGroupFilter.FeedFilterId, AccessLevel.None);

                                    if (feedFilter != null)
                                    {
                                        Backend.Current.Activities.ShareText(strippedBody, feedFilter.FeedFilterId, account.Id);

                                        client.Delete(null, messageId);
                                    }
                                    else
                                    {
                                        Diag.Utility.Trace(TraceEventType.Error,
                                        IncomingMailEventId, null, null,
                                        "Error processing inbound email message. Couldn't find group feed for page '{0}' with feed filter '{1}' and email address '{2}'. Discard it, move on.",
                                        page.Id,
                                        primaryGroupFilter.FeedFilterId,
                                        sender);

                                        client.Delete(null, messageId);

                                        // Send a message to the original sender letting them know
                                        // the group feed isn't there.
                                        sendFailureReply(from, body, "Couldn't find the group feed in Pulse.", skipReply);
                                    }
                                }
                                else
                                {
                                    Diag.Utility.Trace(TraceEventType.Error,
                                        IncomingMailEventId, null, null,
                                        "Error processing inbound email message. Couldn't find group feed filter for page '{0}' with email address '{1}'. Discard it, move on.",
                                        page.Id,
                                        sender);

                                    client.Delete(null, messageId);

                                    // Send a message to the original sender letting them know
                                    // the group isn't there.
                                    sendFailureReply(from, body, "Couldn't find the group feed filter in Pulse.", skipReply);
                                }
                            }
                            else
                            {
                                Diag.Utility.Trace(TraceEventType.Error,
                                            IncomingMailEventId, null, null,
                                            "Error processing inbound email message. Couldn't find group by email address '{0}'. Discard it, move on.",
                                            sender);

                                client.Delete(null, messageId);

                                // Send a message to the original sender letting them know
                                // the group isn't there.
                                sendFailureReply(from, body, "Couldn't find the group in Pulse.", skipReply);
                            }
                        }
                        else
                        {
                            // The recipient is neither the my-feed address nor a page address.
                            Diag.Utility.Trace(TraceEventType.Error,
                                            IncomingMailEventId, null, null,
                                            "Error processing inbound email message. Don't know where to post this message.");

                            client.Delete(null, messageId);

                            // Send a message to the original sender letting them know
                            // Group mail isn't there.
                            sendFailureReply(from, body, "Don't know where to post this message.", skipReply);
                        }
                    }
                    else
                    {
                        // Neither a To nor a Sender header gave a non-blank address.
                        Diag.Utility.Trace(TraceEventType.Error,
                                    IncomingMailEventId, null, null,
                                    "Error processing inbound email message. Couldn't parse email address '{0}'. Discard it, move on.",
                                    sender);

                        client.Delete(null, messageId);

                        // Send a message to the original sender letting them know we couldn't parse the address for some reason.
                        sendFailureReply(from, body, "Couldn't parse the incoming email address.", skipReply);
                    }

                }
                else
                {
                    Diag.Utility.Trace(TraceEventType.Error,
                                    IncomingMailEventId, null, null,
                                    "Error processing inbound email message. Couldn't find a From header or a Body in this message. Discard it, move on.");

                    client.Delete(null, messageId);

                    // Send a message to the original sender letting them know we couldn't find the sender.
                    sendFailureReply(from, body, "Couldn't determine the sender or message body.", skipReply);
                }
            }
            catch (Exception e)
            {
                // Any exception from the steps above lands here, including decoding and backend
                // writes. The message is deleted rather than left in the mailbox. body may still
                // be null if the failure happened before it was decoded.
                Diag.Utility.Trace(TraceEventType.Error,
                                    IncomingMailEventId, null, null,
                                    "Error processing inbound email message. Caught exception; discard it, move on.  Details: {0}",
                                    e.ToString());

                client.Delete(null, messageId);

                // Send a message to the original sender letting them know that 
                // Something unexpected happened while processing their email.
                sendFailureReply(from, body, "An exception occurred.", skipReply);
            }
        }

        /// <summary>
        /// Queues a templated reply telling the sender why their mail was not posted. It returns
        /// without sending when skipReply is set or when from does not parse as an address.
        /// Exceptions while building or queuing the reply are traced at Information level and
        /// swallowed, so template or queue problems do not reach the caller.
        /// </summary>
        private void sendFailureReply(string from, string originalMessageBody, string friendlyErrorDescription, Boolean skipReply)
        {
            if (skipReply)
            {
                Diag.Utility.Trace(TraceEventType.Information, FailureReplyEventId, null, null, "sendFailureReply skipping send to '{0}'", from);
                return;
            }

            MailAddress fromAddress = NotificationEmailConfig.TryParse(from);

            if (fromAddress == null)
            {
                Diag.Utility.Trace(TraceEventType.Information, FailureReplyEventId, null, null, "sendFailureReply skipping, from is '{0}', which failed email address parse", from);
                return;
            }

            try
            {

                if (from != null)
                {
                    // Sent from the default notification address to the parsed sender.
                    var mailMessage = new MailMessage(_settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(), fromAddress);

                    var replacements = new Dictionary<string, string>();
                    // Template placeholders: the full decoded original body and the reason text.
                    // originalMessageBody can be null when the failure came before decoding.
                    replacements.Add("Original-Message-Body", originalMessageBody);
                    replacements.Add("Friendly-Error-Description", friendlyErrorDescription);

                    // Both the subject and the body come from the email section of the
                    // IncomingMailFailureResponse template.
                    DynamicTemplate bodyTemplate = NotificationStore.GetTemplateSection("IncomingMailFailureResponse", "email", "body");
                    DynamicTemplate subjectTemplate = NotificationStore.GetTemplateSection("IncomingMailFailureResponse", "email", "subject");

                    mailMessage.Subject = subjectTemplate.ApplyTemplate(replacements, null, null, null);
                    mailMessage.Body = bodyTemplate.ApplyTemplate(replacements, null, null, null);
                    // If this reply lands back in a polled mailbox, the header makes
                    // processMessage set skipReply for it, so no failure reply answers the reply.
                    mailMessage.Headers["X-Auto-Response-Suppress"] = "All";

                    Backend.Current.Mail.QueueMailMessage(mailMessage);
                }
            }
            catch (Exception failureMessageException)
            {
                Diag.Utility.Trace(TraceEventType.Information,
                                    FailureReplyEventId, failureMessageException, null,
                                    "Exception encountered in sendFailureReply()");
            }
        }

        public static string DecodeBody(object body)
        {
            if (body is MessageAttachment)
            {
                var attachment = (MessageAttachment)body;

                if (attachment.ContentType.MediaType.StartsWith("text/"))
                {
                    // Decode message body using the right character set
                    var charSet = attachment.ContentType.CharSet;                    
                    var encoding = string.IsNullOrWhiteSpace(charSet) ? Encoding.UTF8 : Encoding.GetEncoding(charSet);

                    // The reader and its stream are disposed after the single ReadToEnd.
                    using (var sr = new StreamReader(attachment.GetStream(), encoding))
                    {
                        // Strip HTML
                        if (attachment.ContentType.MediaType == "text/html")
                            return stripHtml(sr.ReadToEnd());

                        return sr.ReadToEnd();
                    }
                }
            }
            else if (body is XmlValue)
            {
                var xmlBody = (XmlValue)body;

                if (xmlBody.ContentType != null)
                {
                    if (xmlBody.ContentType.MediaType == "text/plain")
                    {
                        return xmlBody.ToString();
                    }
                    if (xmlBody.ContentType.MediaType == "text/html")
                    {
                        return stripHtml(xmlBody.ToString());              
                    }
                }
            }

            return body.ToString();
        }

        /// <summary>
        /// Converts HTML to readable text. Pre blocks get a trailing line break, br tags become
        /// CRLF, then the inner text is taken and entities are decoded. When a body element exists
        /// only its text is returned, so text in head elements such as title is dropped. Without a
        /// body element, the whole document's text is used.
        /// </summary>
        private static string stripHtml(string html)
        {
            HtmlDocument doc = new HtmlDocument();

            doc.LoadHtml(html);

            var body = doc.DocumentNode.Descendants("body").FirstOrDefault();

            if (body == null)
            {
                replacePre(doc.DocumentNode);
                replaceBreaksWithNewlines(doc.DocumentNode);
                // &nbsp; is turned into a plain space before DeEntitize, which would otherwise
                // produce a non-breaking space character.
                return HtmlEntity.DeEntitize(doc.DocumentNode.InnerText.Replace("&nbsp;", " "));
            }
            else
            {
                // Pre handling covers the whole document even here, but br replacement runs only
                // inside body.
                replacePre(doc.DocumentNode);
                replaceBreaksWithNewlines(body);
                return HtmlEntity.DeEntitize(body.InnerText.Replace("&nbsp;", " "));
            }
        }

        /// <summary>
        /// Gives each pre block a trailing CRLF on its last text child so its content does not run
        /// into the following text once tags are gone. Renaming the handled node to span is what
        /// ends the loop: each new search from the root finds only pre elements that have not been
        /// processed yet.
        /// </summary>
        private static void replacePre(HtmlNode htmlNode)
        {
            HtmlNode pre = null;

            while ((pre = htmlNode.DescendantNodes().Where((x) => x.Name == "pre").FirstOrDefault()) != null)
            {
                var textNode = pre.ChildNodes.LastOrDefault((x) => x.NodeType == HtmlNodeType.Text);

                if (textNode != null && !textNode.InnerText.EndsWith("\r\n"))
                {
                    pre.ReplaceChild(HtmlNode.CreateNode(string.Format("{0}\r\n", textNode.InnerText)), textNode);
                }

                pre.Name = "span";
            }
        }

        /// <summary>
        /// Replaces every br with a CRLF text node. The search restarts from the root after each
        /// replacement because the tree has changed, and the loop ends once no br remains.
        /// </summary>
        private static void replaceBreaksWithNewlines(HtmlNode htmlNode)
        {
            HtmlNode br = null;

            while ((br = htmlNode.DescendantNodes().Where((x) => x.Name == "br").FirstOrDefault()) != null)
            {
                br.ParentNode.ReplaceChild(HtmlNode.CreateNode("\r\n"), br);
            }
        }

        /// <summary>
        /// Cuts a reply down to the text above the quote markers. For 'Thanks\r\n-----Original
        /// Message-----\r\nFrom: x', the first pattern matches at index 8, leaving 'Thanks\r\n'.
        /// None of the later patterns match that text, and Trim returns 'Thanks'. A body whose
        /// first matching marker sits at the very start comes back empty.
        /// </summary>
        public static string StripQuotedReply(string messageBody)
        {
            string strippedBody = messageBody;

            foreach (Regex regex in quoteRegexes)
            {
                if (regex.IsMatch(strippedBody))
                {
                    var match = regex.Match(messageBody);

                    strippedBody = strippedBody.Substring(0, match.Index);
                }
            }

            return strippedBody.Trim();
        }

        /// <summary>
        /// Handles messages whose only reference is an old 64-hex id; the sole caller passes a
        /// non-null id. The id's ReferenceId is tried in turn as an activity (add a comment), an
        /// account (post to that account's primary feed) and a conversation (direct message), and
        /// the first kind found wins. The account lookup, context setup and recipient-address
        /// branches repeat processMessage, with traces under the back-compat event id.
        /// </summary>
        private void processMessageBackCompat(EntityServiceClient client, OldNotificationReferenceId id, string from, dynamic message, string messageId, Boolean skipReply, string sender)
        {
            // Decoding happens before this method's try, so a decoding exception reaches
            // processMessage's catch instead and is traced under processMessage's event id.
            string body = DecodeBody(message.BodyCollection[0]);

            var strippedBody = StripQuotedReply(body);

            try
            {
                var account = Backend.Current.Accounts.GetAccountByEmail(from);

                if (account == null)
                {
                    Diag.Utility.Trace(TraceEventType.Error,
                                BackCompatIncomingMailEventId, null, null,
                                "Error processing inbound email message. Could not find user for sender {0}.",
                                from);

                    client.Delete(null, messageId);

                    return;
                }

                var localFeedFilter = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account);
                var isCurrentUserAdmin = Backend.Current.Accounts.IsInGroup(account, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));

                PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, isCurrentUserAdmin), new FeedContext(localFeedFilter)));

                if (id != null)
                {
                    // Only the account the old notification was addressed to may use its id.
                    if (account.Id == id.ToAccountId)
                    {
                        // Unlike the new path, the activity found is commented on directly,
                        // without walking up to a top-level parent.
                        var thisActivity = Backend.Current.Activities.GetSingleActivity(id.ReferenceId, false);

                        if (thisActivity != null)
                        {
                            // Add Comment
                            Backend.Current.Activities.AddComment(thisActivity.Id, strippedBody, null);

                            client.Delete(null, messageId);
                        }
                        else
                        {
                            var account2 = Backend.Current.Accounts.GetAccount(id.ReferenceId);

                            if (account2 != null)
                            {
                                // Post To Feed of Owner
                                var feedFilter = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account2);

                                if (feedFilter != null)
                                {
                                    Backend.Current.Activities.ShareText(strippedBody, feedFilter.FeedFilterId, account.Id);

                                    client.Delete(null, messageId);
                                }
                                else
                                {
                                    Diag.Utility.Trace(TraceEventType.Error,
                                                BackCompatIncomingMailEventId, null, null,
                                                "Error processing inbound email message. Could not find feed for account id '{0}'. Discard it, move on.",
                                                id);

                                    client.Delete(null, messageId);

                                    // Send a message to the original sender letting them know
                                    // their feed wasn't there.
                                    sendFailureReply(from, body, "Couldn't find a feed for the account.", skipReply);
                                }
                            }
                            else
                            {
                                // Last fallback: the id is treated as a conversation id and looked
                                // up without the account id, unlike the new path.
                                var conversation = Backend.Current.Feeds.GetConversation(id.ReferenceId);

                                if (conversation != null)
                                {
                                    Backend.Current.Feeds.CreateDirectMessage(conversation.Id, strippedBody, new Guid[0], "Email");

                                    client.Delete(null, messageId);
                                }
                                else
                                {
                                    Diag.Utility.Trace(TraceEventType.Error,
                                                BackCompatIncomingMailEventId, null, null,
                                                "Error processing inbound email message. Could not find activity id, account id, or conversation id '{0}' in '{1}'. Discard it, move on.",
                                                id.ReferenceId, id);

                                    client.Delete(null, messageId);

                                    // Send a message to the original sender letting them know
                                    // the account or activity wasn't there.
                                    sendFailureReply(from, body, "Couldn't find the activity or account in your notification.", skipReply);
                                }
                            }
                        }
                    }
                    else
                    {
                        Diag.Utility.Trace(TraceEventType.Error,
                                    BackCompatIncomingMailEventId, null, null,
                                    "Error processing inbound email message. Original notification was sent to account with id '{0}', got reply from account with mismatched email '{1}'. Discard it, move on.",
                                    id.ToAccountId,
                                    from);

                        client.Delete(null, messageId);

                        // Send a message to the original sender letting them know they replied to the wrong address.

                        sendFailureReply(from, body, "You replied to a notification from the wrong email address, or you replied to someone else's notification.", skipReply);
                    }

                }
                else if (!string.IsNullOrWhiteSpace(sender))
                {
                    var pageEmailAddress = _settings.NotificationEmailConfig.ParsePageAddress(sender.Trim());
                    var myAddress = _settings.NotificationEmailConfig.GetMyFeedAddress();

                    if (myAddress == null || string.Compare(sender.Trim(), myAddress.Address, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        var feedFilter = Backend.Current.Feeds.GetFeedFilter(localFeedFilter.FeedFilterId, AccessLevel.None);
                        Backend.Current.Activities.ShareText(strippedBody, feedFilter.FeedFilterId, account.Id);

                        client.Delete(null, messageId);
                    }
                    else if (pageEmailAddress != null)
                    {
                        var page = Backend.Current.Feeds.GetPageByEmailAddress(pageEmailAddress);

                        if (page != null)
                        {
                            var primaryGroupFilter = Backend.Current.Feeds.GetPrimaryPageFeedFilter(page);

                            if (primaryGroupFilter != null)
                            {
                                var feedFilter = Backend.Current.Feeds.GetFeedFilter(primaryGroupFilter.FeedFilterId, AccessLevel.None);

                                if (feedFilter != null)
                                {
                                    Backend.Current.Activities.ShareText(strippedBody, feedFilter.FeedFilterId, account.Id);

                                    client.Delete(null, messageId);
                                }
                                else
                                {
                                    Diag.Utility.Trace(TraceEventType.Error,
                                        BackCompatIncomingMailEventId, null, null,
                                        "Error processing inbound email message. Couldn't find group feed for page '{0}' with feed filter '{1}' and email address '{2}'. Discard it, move on.",
                                        page.Id,
                                        primaryGroupFilter.FeedFilterId,
                                        sender);

                                    client.Delete(null, messageId);

                                    // Send a message to the original sender letting them know
                                    // the group feed isn't there.
                                    sendFailureReply(from, body, "Couldn't find the group feed in Pulse.", skipReply);
                                }
                            }
                            else
                            {
                                Diag.Utility.Trace(TraceEventType.Error,
                                    BackCompatIncomingMailEventId, null, null,
                                    "Error processing inbound email message. Couldn't find group feed filter for page '{0}' with email address '{1}'. Discard it, move on.",
                                    page.Id,
                                    sender);

                                client.Delete(null, messageId);

                                // Send a message to the original sender letting them know
                                // the group isn't there.
                                sendFailureReply(from, body, "Couldn't find the group feed filter in Pulse.", skipReply);
                            }
                        }
                        else
                        {
                            Diag.Utility.Trace(TraceEventType.Error,
                                        BackCompatIncomingMailEventId, null, null,
                                        "Error processing inbound email message. Couldn't find group by email address '{0}'. Discard it, move on.",
                                        sender);

                            client.Delete(null, messageId);

                            // Send a message to the original sender letting them know
                            // the group isn't there.
                            sendFailureReply(from, body, "Couldn't find the group in Pulse.", skipReply);
                        }
                    }
                    else
                    {
                        Diag.Utility.Trace(TraceEventType.Error,
                                        BackCompatIncomingMailEventId, null, null,
                                        "Error processing inbound email message. Don't know where to post this message.");

                        client.Delete(null, messageId);

                        // Send a message to the original sender letting them know
                        // Group mail isn't there.
                        sendFailureReply(from, body, "Don't know where to post this message.", skipReply);
                    }
                }
                else
                {
                    Diag.Utility.Trace(TraceEventType.Error,
                                    BackCompatIncomingMailEventId, null, null,
                                    "Error processing inbound email message. Couldn't parse email address '{0}'. Discard it, move on.",
                                    sender);

                    client.Delete(null, messageId);

                    // Send a message to the original sender letting them know we couldn't parse the address for some reason.
                    sendFailureReply(from, body, "Couldn't parse the incoming email address.", skipReply);
                }
            }
            catch (Exception e)
            {
                // As in processMessage, an exception deletes the message and sends a failure reply
                // unless suppressed. Here body has already been decoded, because decoding ran
                // before the try.
                Diag.Utility.Trace(TraceEventType.Error,
                                    BackCompatIncomingMailEventId, null, null,
                                    "Error processing inbound email message. Caught exception; discard it, move on.  Details: {0}",
                                    e.ToString());

                client.Delete(null, messageId);

                // Send a message to the original sender letting them know that 
                // Something unexpected happened while processing their email.
                sendFailureReply(from, body, "An exception occurred.", skipReply);
            }
        }
    }
}
