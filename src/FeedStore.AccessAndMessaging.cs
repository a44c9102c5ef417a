using Nordetra.Data;
using Nordetra.Diagnostics;
using Pulse.Data;
using Pulse.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;

namespace Pulse
{
    public partial class FeedStore
    {
        #region Feed Access

        /// <summary>
        /// Determines if the requested account has the required access for the specified feed filter.
        /// </summary>
        /// <param name="accessLevel">The required access level.</param>
        /// <param name="getFeedFilterRow">A function to retrieve the feed filter row if needed.</param>
        /// <param name="requestor">The account requesting access.</param>
        /// <param name="checkAdmins">Ensure that admins go through external security checks.</param>
        /// <returns>True if the feed filter is accessible.</returns>
        private bool canAccessFeedFilter(AccessLevel accessLevel, Func<FeedFilterRow> getFeedFilterRow, Account requestor = null, bool checkAdmins = false)
        {
            // Make sure that this is a legitimate access level request
            if (accessLevel == AccessLevel.None)
            {
                // A request for no access is granted before the requestor is even resolved.
                return true;
            }

            // Retrieve the requestor
            if (requestor == null)
            {
                requestor = PulseContext.Current.SecurityContext.Account;
            }

            // Ensure that system accounts always have access
            if (requestor is SystemAccount)
            {
                return true;
            }

            // Administrators always have access to everything except external aggregation
            if (!checkAdmins && _accountStore.IsAdministrator(requestor))
            {
                // Administrators skip every check below unless checkAdmins is set. Only then do
                // they go through the provider and database rules like anyone else.
                return true;
            }

            // Retrieve the feed filter if we were passed a method
            FeedFilterRow feedFilterRow = getFeedFilterRow();

            // Retrieve the parent feed
            var feed = GetFeed(feedFilterRow.FeedId);

            // Anyone can view a tag
            if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Tag
                && accessLevel == AccessLevel.Viewer
                && canViewPublicContent(requestor))
            {
                return true;
            }

            // Check to see if we have a domain security provider registered with the settings for system aggregation
            if (feed.EntityTypeId == DatabaseConstants.EntityTypes.System)
            {
                DomainSecurity domainSecurity = GetDomainSecurity(feedFilterRow.DomainSecurityId);

                if (domainSecurity.DomainSecurityProviderId.HasValue)
                {
                    // Accounts that may not view public content are denied outright on
                    // provider-secured system feeds, whatever level they ask for.
                    if (!canViewPublicContent(requestor))
                    {
                        return false;
                    }

                    // For a system feed with a domain security provider, the decision is only this
                    // enum comparison. The database grants and the own-feed check below are never
                    // consulted. A request for Viewer or any level ordered above it passes, and
                    // one ordered below fails.
                    bool value = accessLevel >= AccessLevel.Viewer;

                    return value;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(feed.ExternalKey))
                {

                    // retrieve the external domain security
                    DomainSecurity domainSecurity = GetDomainSecurity(feedFilterRow.DomainSecurityId);

                    if (domainSecurity.DomainSecurityProviderId.HasValue)
                    {
                        // Retrieve the settings
                        DomainSecurityProviderDescription provider = _settingsStore.GetSettings().DomainSecurityProviders.FirstOrDefault(x => x.Id == domainSecurity.DomainSecurityProviderId);
                        // An external provider decides the result on its own. Once a provider is
                        // registered, this return skips the own-feed shortcut and the database
                        // check below.
                        return provider.CreateDomainSecurityProvider().CanAccess(accessLevel, requestor, feed.Url, feed.ExternalKey, feed.EntityTypeId, _accountStore, this);
                    }
                }
            }

            // Check if it is my feed they are requesting if so, they have owner access
            if (requestor.Id == PulseContext.Current.SecurityContext.Account.Id &&
                feedFilterRow.FeedId == PulseContext.Current.FeedContext.MyFeed.FeedId)
            {
                // This applies only when the requestor is the current context account and the
                // filter belongs to that account's own feed. A different requestor asking about
                // the same feed goes to the database.
                return true;
            }

            // Check the feed filter
            return _database.CanAccessFeedFilter(feedFilterRow.Id, requestor.Id, (int)accessLevel);
        }

        /// <summary>
        /// Determines if the requested account has the required access for the specified feed.
        /// </summary>
        /// <param name="accessLevel">The required access level.</param>
        /// <param name="getFeedRow">A function to retrieve the feed row if needed.</param>
        /// <param name="requestor">The account requesting access.</param>
        /// <param name="checkAdmins">Ensure that admins go through external security checks.</param>
        /// <returns>True if the feed filter is accessible.</returns>
        private bool canAccessFeed(AccessLevel accessLevel, Func<FeedRow> getFeedRow, Account requestor = null, bool checkAdmins = false)
        {
            // Make sure that this is a legitimate access level request
            if (accessLevel == AccessLevel.None)
            {
                return true;
            }

            // Retrieve the requestor
            if (requestor == null)
            {
                requestor = PulseContext.Current.SecurityContext.Account;
            }

            // Ensure that system accounts always have access
            if (requestor is SystemAccount)
            {
                return true;
            }

            // Administrators always have access to everything except external aggregation
            if (!checkAdmins && _accountStore.IsAdministrator(requestor))
            {
                return true;
            }

            // Retrieve the feed filter if we were passed a method
            var feedRow = getFeedRow();

            // Anyone can view a tag
            if (feedRow.EntityTypeId == DatabaseConstants.EntityTypes.Tag
                && accessLevel == AccessLevel.Viewer
                && canViewPublicContent(requestor))
            {
                return true;
            }


            // Check to see if we have a domain security provider registered with the settings for system aggregation
            if (feedRow.EntityTypeId == DatabaseConstants.EntityTypes.System)
            {
                DomainSecurity domainSecurity = GetDomainSecurity(feedRow.DomainSecurityId);

                if (domainSecurity.DomainSecurityProviderId.HasValue)
                {
                    if (!canViewPublicContent(requestor))
                    {
                        return false;
                    }

                    // Same rule as the feed filter path: with a provider on a system feed, access
                    // depends only on whether the requested level is ordered at or above Viewer.
                    bool value = accessLevel >= AccessLevel.Viewer;

                    return value;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(feedRow.ExternalKey))
                {

                    // retrieve the external domain security
                    DomainSecurity domainSecurity = GetDomainSecurity(feedRow.DomainSecurityId);

                    if (domainSecurity.DomainSecurityProviderId.HasValue)
                    {
                        // Retrieve the settings
                        DomainSecurityProviderDescription provider = _settingsStore.GetSettings().DomainSecurityProviders.FirstOrDefault(x => x.Id == domainSecurity.DomainSecurityProviderId);
                        // The provider's answer is final for externally keyed feeds. Nothing below
                        // this point runs for them.
                        return provider.CreateDomainSecurityProvider().CanAccess(accessLevel, requestor, feedRow.Url, feedRow.ExternalKey, feedRow.EntityTypeId, _accountStore, this);
                    }
                }
            }

            // Check if it is my feed they are requesting if so, they have owner access
            if (requestor.Id == PulseContext.Current.SecurityContext.Account.Id &&
                feedRow.Id == PulseContext.Current.FeedContext.MyFeed.FeedId)
            {
                return true;
            }

            // Check the feed filter
            return _database.CanAccessFeed(feedRow.Id, requestor.Id, (int)accessLevel);
        }

        private bool canViewPublicContent(Account requestor)
        {
            // System accounts override everything, they can view stuff no matter what
            if (requestor is SystemAccount)
            {
                return true;
            }

            // For an account other than the current one, the flag comes from the account store.
            // The current account uses the value already held by the security context.
            if (requestor.Id != PulseContext.Current.SecurityContext.Account.Id)
            {
                return _accountStore.CanViewPublicContent(requestor.Id);
            }

            return PulseContext.Current.SecurityContext.CanViewPublicContent;
        }

        public AccessLevel GetFeedAccessLevel(IFeed feed, Account requestor = null)
        {
            // Retrieve the requestor from the context
            if (requestor == null)
            {
                requestor = PulseContext.Current.SecurityContext.Account;
            }

            // System accounts, their own feed and administrators always have full access
            if (requestor is SystemAccount || feed.FeedId == requestor.FeedId || _accountStore.IsAdministrator(requestor))
            {
                // This owner shortcut runs before any provider lookup. Administrators therefore
                // always get Owner here, even on externally secured feeds, unlike the canAccess
                // helpers when checkAdmins is set.
                return AccessLevel.Owner;
            }

            // Check to see if we have a domain security provider registered with the settings for system aggregation
            if (feed.EntityTypeId == DatabaseConstants.EntityTypes.System)
            {
                DomainSecurity domainSecurity = GetDomainSecurity(feed);

                if (domainSecurity.DomainSecurityProviderId.HasValue)
                {
                    if (!canViewPublicContent(requestor))
                    {
                        // Without public content rights, the account gets no access to a
                        // provider-secured system feed, before any grant is looked at.
                        return AccessLevel.None;
                    }

                    // Note that this is different than using the provider.GetAccess
                    // as this determines access level to the feed vs what the actual content
                    // will return in terms of its own lower access level.
                    return AccessLevel.Contributor;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(feed.ExternalKey))
                {
                    // retrieve the external domain security
                    DomainSecurity domainSecurity = GetDomainSecurity(feed);

                    if (domainSecurity.DomainSecurityProviderId.HasValue)
                    {
                        // Retrieve the settings
                        DomainSecurityProviderDescription provider = _settingsStore.GetSettings().DomainSecurityProviders.FirstOrDefault(x => x.Id == domainSecurity.DomainSecurityProviderId);
                        // For externally keyed feeds, the provider's level is returned as is, and
                        // direct database grants are not read.
                        return provider.CreateDomainSecurityProvider().GetAccess(requestor, feed.Url, feed.ExternalKey, feed.EntityTypeId, _accountStore, this);
                    }
                }
            }

            // Check and see if the current requestor has direct permission to this feed.
            int value = _database.GetFeedAccountAccessLevel(feed.FeedId, requestor.Id);

            // The stored value is a plain int. Only values that name an AccessLevel member are
            // returned. Any other value, such as a missing grant, falls through to the tag rule.
            if (Enum.IsDefined(typeof(AccessLevel), value))
            {
                // Parsing the value's string gives the same member as a direct cast, because the
                // value was just checked to be defined.
                return (AccessLevel)Enum.Parse(typeof(AccessLevel), value.ToString());
            }

            // Anyone can view a tag
            if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Tag
                && canViewPublicContent(requestor))
            {
                // Tags reach Viewer only when the account has no defined direct grant. A direct
                // grant, even a lower one, wins over this rule.
                return AccessLevel.Viewer;
            }

            return AccessLevel.None;
        }

        public bool IsPublic(Account resource)
        {
            return IsPublic(_database.GetPrimaryFeedFilter(resource.FeedId));
        }

        public bool IsPublic(Page resource)
        {
            return IsPublic(_database.GetPrimaryFeedFilter(resource.FeedId));
        }

        public bool IsPublic(PageSummary resource)
        {
            return IsPublic(_database.GetPrimaryFeedFilter(resource.FeedId));
        }

        public bool IsPublic(ListDetail resource)
        {
            return IsPublic(_database.GetFeed(resource.FeedId));
        }

        public bool IsPublic(ListSummary resource)
        {
            return IsPublic(_database.GetFeed(resource.FeedId));
        }

        public bool IsPublic(IFeedFilter resource)
        {
            DomainSecurity domainSecurity = GetDomainSecurity(_database.GetFeedFilter(resource.FeedFilterId).DomainSecurityId);
            // Public means the domain security lists the Employees or the AllUsers group. The
            // access level given to that group plays no part.
            return _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.Employees) ||
                   _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.AllUsers);
        }

        public bool IsPublic(IFeed resource)
        {
            DomainSecurity domainSecurity = GetDomainSecurity(_database.GetFeed(resource.FeedId).DomainSecurityId);
            return _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.Employees) ||
                   _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.AllUsers);
        }

        public bool IsPublic(FeedFilterRow resource)
        {
            DomainSecurity domainSecurity = GetDomainSecurity(resource.DomainSecurityId);
            return _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.Employees) ||
                   _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.AllUsers);
        }

        public bool IsPublic(FeedRow resource)
        {
            DomainSecurity domainSecurity = GetDomainSecurity(resource.DomainSecurityId);
            return _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.Employees) ||
                   _database.DomainSecurityContainsGroup(domainSecurity.Id, DatabaseConstants.GroupIds.AllUsers);
        }

        /// <summary>
        /// Determines if the current feed is a system feed 
        /// </summary>
        public bool IsSystemFeed(Guid feedId)
        {
            IFeed feed = GetParentFeed(feedId);
            if (feed != null)
            {
                return feed.EntityTypeId.Equals(DatabaseConstants.EntityTypes.System);
            }

            return false;
        }

        #endregion

        #region Domain Security

        /// <summary>
        /// Returns a domain security instance.
        /// </summary>
        /// <param name="id">The domain security id.</param>
        /// <returns>A domain security instance.</returns>
        public DomainSecurity GetDomainSecurity(Guid id)
        {
            DomainSecurityRow row = _database.GetDomainSecurity(id);

            if (row != null)
            {
                // Members are filled groups first, then accounts. Callers that scan Members see
                // that order.
                DomainSecurity domainSecurity = new DomainSecurity() { Id = row.Id, DomainSecurityProviderId = row.DomainSecurityProviderId };

                // Load groups
                foreach (DomainSecurityGroupRow groupRow in _database.ListDomainSecurityGroups(domainSecurity.Id))
                {
                    domainSecurity.Members.Add(new DomainSecurityGroupMember() { Id = groupRow.Id, AccessLevel = groupRow.AccessLevel, Group = Group.CreateFrom(groupRow.Group) });
                }

                // Load accounts
                foreach (DomainSecurityAccountRow accountRow in _database.ListDomainSecurityAccounts(domainSecurity.Id))
                {
                    domainSecurity.Members.Add(new DomainSecurityAccountMember() { Id = accountRow.Id, AccessLevel = accountRow.AccessLevel, Account = Account.CreateFrom(accountRow.Account) });
                }

                return domainSecurity;
            }

            // An unknown id gives null rather than an empty instance.
            return null;
        }

        /// <summary>
        /// Returns a domain security instance using the domain security id of the requested feed.
        /// </summary>
        /// <param name="feed">The feed to retrieve the domain security of.</param>
        /// <returns>A domain security instance.</returns>
        public DomainSecurity GetDomainSecurity(IFeed feed)
        {
            // Note, we need to do this because in interesting cases we do not get the domain security id back when 
            // retrieving the IFeed instance;
            FeedRow currentFeedRow = _database.GetFeed(feed.FeedId);

            // The feed row is reloaded because an IFeed may come back without its domain security
            // id.
            return GetDomainSecurity(currentFeedRow.DomainSecurityId);
        }
        #endregion

        #region Feed Filters and Feeds

        /// <summary>
        /// Returns the Feed's children
        /// </summary>
        /// <param name="feed">The feed to list children for</param>
        /// <param name="accountId">The optional id of the account behind this feed. If specified then the list will be limited to only 
        /// subscribed children</param>
        public List<IFeed> ListFeedChildren(IFeed feed, Guid? accountId = null)
        {
            if (accountId.HasValue)
            {
                // With an account id, only children that account subscribes to are listed. Without
                // one, all children are listed.
                return _database.ListFeedSubscribedChildren(feed.FeedId, accountId.Value).Select(x => Feed.CreateFrom(x)).ToList<IFeed>();
            }

            return _database.ListFeedChildren(feed.FeedId).Select(x => Feed.CreateFrom(x)).ToList<IFeed>();
        }

        #endregion

        #region Feed Sources

        /// <summary>
        /// Updates credentials (service targets, etc.), for all sources under system folders. This is normally done due to a password change of the new settings.
        /// </summary>
        /// <param name="newSettings">The new encrypted settings.</param>
        /// <param name="oldSettings">The old encrypted settings.</param>
        public void UpdateFeedSourceCredentials(Settings newSettings, Settings oldSettings)
        {
            int totalCount = 0;

            // Get all the systems
            List<SystemAccount> systems = _accountStore.ListSystems(out totalCount, EntityListViewType.All);

            // Update each source under that folder
            Retry.SnapshotTransaction(() =>
            {
                // Now list all of the sources
                foreach (var system in systems)
                {
                    Console.WriteLine("Updating system: " + system.Name);
                    // AccessLevel.None is passed on purpose. The access helpers in this class
                    // grant None without any check, so every system folder is reached.
                    List<IFeed> sources = ListFeedChildren(GetFeedByStream(system, AccessLevel.None));

                    foreach (var source in sources)
                    {
                        FeedFilterRow filterStream = _database.GetPrimaryFeedFilter(source.FeedId);

                        // Sources that already decrypt with the new settings are left as they are.
                        // A rerun after a partial pass therefore only rewrites sources still under
                        // the old settings.
                        try
                        {
                            // see if it can be decrypted with new settings
                            FeedSource feedSource = FeedSource.CreateFrom(_database.GetFeedFilterSourceByFeedFilterId(filterStream.Id), this, newSettings);
                        }
                        catch (CryptographicException)
                        {
                            // can't decrypt with new settings, but can it be decrypted with old settings?
                            FeedSource feedSource = FeedSource.CreateFrom(_database.GetFeedFilterSourceByFeedFilterId(filterStream.Id), this, oldSettings);

                            if (feedSource != null)
                            {
                                // The source is written back encrypted under the new settings, so
                                // the next pass takes the try branch for it.
                                SetFeedSource(filterStream.Id, feedSource, newSettings);
                            }
                        }
                    }
                }
            });
        }
        #endregion
#region Instant Messaging


        public bool CanFollow(IFeedFilter feed)
        {
            // Following needs both the current account's public content right and Viewer access to
            // the filter.
            return (_accountStore.CanViewPublicContent()) && CanAccess(AccessLevel.Viewer, feed);
        }

        #endregion
        #region Conversation and Messaging

        public Conversation CreateConversation(Guid id, IEnumerable<Account> members, Guid? pageId = null)
        {
            _database.CreateConversation(id, pageId, members.Select(x => x.Id).ToArray());

            // queue the new conversation initiated notification
            if (_queue != null)
            {
                // The start event goes to both the local and the external messaging topics.
                // Nothing is published when no queue is configured.
                _queue.Publish(PulseConfiguration.Current.QueueTopics.Im, new ConversationEvent("start", id, members).ToJson());
                _queue.Publish(PulseConfiguration.Current.QueueTopics.ImExternal, new ConversationEvent("start", id, members).ToJson());
            }

            // A new conversation starts with zero counters and no last message.
            var conv = new Conversation(id, 0, 0, 0, null, null);
            conv.PageId = pageId;
            conv.Members.AddRange(members);

            return conv;
        }

        public DirectMessage GetDirectMessage(Guid id)
        {
            var dm = _database.GetDirectMessage(PulseContext.Current.SecurityContext.Account.Id, id);

            return DirectMessage.CreateFrom(dm);
        }

        public bool IsDelivered(DirectMessage message, Account account)
        {
            var d = _database.GetDirectMessageDelivery(message.Id, account.Id);
            // Any delivery row for the pair counts as delivered, whichever channel recorded it.
            return !(d == null);
        }

        public void MarkDelivered(DirectMessage message, Account account, string via)
        {
            // Each call adds a new delivery row. Nothing here stops a second row for the same
            // message and account.
            _database.CreateDirectMessageDelivery(new DirectMessageDeliveryRow(Guid.NewGuid(), message.Id, via, account.Id));

            // Send a delivery message with the specified via header
            if (_queue != null)
            {
                var settings = _settingsStore.GetSettings();
                _queue.Publish(PulseConfiguration.Current.QueueTopics.Im, new DirectMessageEvent(GetConversation(message.ConversationId), message, settings)
                {
                    Type = "delivery",
                    Via = via,
                    From = new DirectMessageEventMember(account)
                }.ToJson());

                _queue.Publish(PulseConfiguration.Current.QueueTopics.ImExternal,
                    new DirectMessageEvent(GetConversation(message.ConversationId), message, settings)
                    {
                        Type = "delivery",
                        Via = via,
                        From = new DirectMessageEventMember(account)
                    }.ToJson());
            }
        }

        public DirectMessage CreateDirectMessage(Guid conversationId, string text, IEnumerable<Guid> attachmentFiles, string via, bool suppressLocal = false)
        {
            var dm = new DirectMessageRow(Guid.NewGuid(), conversationId, text, false, PulseContext.Current.SecurityContext.Account.Id, DateTime.UtcNow, via, 0);
            var conv = GetConversation(conversationId);
            // Membership is checked before attachments are looked up or anything is written, so a
            // non-member leaves no trace.
            if (!conv.Members.Any(x => x.Id == PulseContext.Current.SecurityContext.Account.Id))
            {
                throw new ValidationPulseException("You do not have access to this conversation");
            }
            List<FileRow> files = new List<FileRow>();
            foreach (var item in attachmentFiles)
            {
                files.Add(_database.GetFile(item));
            }
            dm.Files = files.ToArray();
            _database.CreateDirectMessage(dm);

            // Decorate
            var dm2 = DirectMessage.CreateFrom(_database.GetDirectMessage(
                PulseContext.Current.SecurityContext.Account.Id,
                dm.Id));

            // The message is read back after the insert so the event and return value carry the
            // stored, decorated form rather than the raw row.
            if (_queue != null)
            {
                var dme = new DirectMessageEvent(conv, dm2, _settingsStore.GetSettings());
                if (conv.PageId != null)
                    dme.Page = new DirectMessageEventMember(GetPage(conv.PageId.Value, true));
                // suppressLocal only skips the local topic. The external topic always gets the
                // message when a queue exists.
                if (!suppressLocal)
                {
                    Diag.Utility.Trace(System.Diagnostics.TraceEventType.Verbose, 10008, null, null, "Sending local");
                    _queue.Publish(PulseConfiguration.Current.QueueTopics.Im, dme.ToJson());
                }
                Diag.Utility.Trace(System.Diagnostics.TraceEventType.Verbose, 10008, null, null, "Sending external");
                _queue.Publish(PulseConfiguration.Current.QueueTopics.ImExternal, dme.ToJson());
                // The sender's own copy is recorded as delivered via "Pulse". This also publishes
                // delivery events on both topics.
                MarkDelivered(dm2, dm2.From, "Pulse");
            }
            else
            {
                // Without a queue the message is still stored and returned, but no events or
                // delivery rows are created.
                Diag.Utility.Trace(System.Diagnostics.TraceEventType.Verbose, 10008, null, null, "No queue enabled. Skipping direct message send");
            }
            return dm2;
        }

        public void Notify(Conversation conversation, DirectMessage message, Account account)
        {
            sendDirectMessageEmail(account, message, conversation);
        }

        private void sendDirectMessageEmail(Account toAccount, DirectMessage dm, Conversation conversation)
        {
            var from = dm.From;

            if (toAccount is UserAccount)
            {
                UserAccount user = (UserAccount)toAccount;
                NotificationSetting settings = _accountStore.GetNotificationSettingByAccountId(user.Id);

                if (_mailStore.CanSendNotificationEmail && !String.IsNullOrWhiteSpace(user.EmailAddress))
                {
                    // A missing notification setting counts as enabled. Only an explicit global or
                    // direct message opt-out stops the e-mail.
                    if (settings == null || 
                        (!settings.Disabled && !settings.DirectMessageDisabled))
                    {
                        // retrieve some settings
                        Settings pulseSettings = _settingsStore.GetSettings();

                        var replacements = new Dictionary<string, string>()
                        {
                            {"Conversation-Id", conversation.Id.ToString() },
                            {"DirectMessage-Id", dm.Id.ToString() },
                            {"To-DisplayName", toAccount.DisplayName.ToString() },
                            {"To-AccountId", toAccount.Id.ToString() },
                            {"My-AccountId", toAccount.Id.ToString() },
                            {"From-DisplayName",from.DisplayName.ToString() },
                            {"Author-DisplayName",from.DisplayName.ToString() },
                            {"From-AccountId", from.Id.ToString() },
                            {"Author-Id",from.Id.ToString() },
                            {"Text", dm.Text },
                            {"Notification-Reference-Id", EmailGuidEncoding.FromGuid(conversation.Id) },
                            {"Site-Url", pulseSettings.SiteUrl },
                            {"To-StreamId", toAccount.FeedId.ToString() },
                            {"FileId", dm.Attachments.Count >0 ? dm.Attachments[0].Id.ToString() : String.Empty},
                            {"FileName", dm.Attachments.Count > 0 ? dm.Attachments[0].FileName : String.Empty}
                        };

                        // The body is HTML, so user-provided text is encoded before it is placed in the template
                        var bodyReplacements = new Dictionary<string, string>(replacements);
                        // Only the body gets HTML-encoded copies of the user-supplied text. The
                        // subject below is filled from the raw values, because a subject is not
                        // HTML.
                        foreach (var key in new[] { "Text", "To-DisplayName", "From-DisplayName", "Author-DisplayName", "FileName" })
                        {
                            bodyReplacements[key] = WebUtility.HtmlEncode(replacements[key]);
                        }

                        string body = NotificationStore.GetTemplateSection("DirectMessageEmail", "email", "body").ApplyTemplate(bodyReplacements);
                        string subject = NotificationStore.GetTemplateSection("DirectMessageEmail", "email", "subject").ApplyTemplate(replacements);

                        var msg = new MailMessage(pulseSettings.NotificationEmailConfig.GetDefaultNotificationFromAddress(), new MailAddress(user.EmailAddress, user.DisplayName));
                        // Replies go to an address tied to this conversation, so answers can be
                        // routed back into it.
                        msg.ReplyToList.Add(pulseSettings.NotificationEmailConfig.GetNotificationAddress(conversation.Id));
                        msg.Subject = subject;
                        msg.Body = body;
                        msg.IsBodyHtml = true;
                        // This header asks receiving mail systems not to send automatic replies,
                        // such as out-of-office notices, back to the notification address.
                        msg.Headers["X-Auto-Response-Suppress"] = "All";

                        _mailStore.QueueMailMessage(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the specified conversation 
        /// </summary>
        /// <param name="conversationId">The conversation to find</param>
        public Conversation GetConversation(Guid conversationId)
        {
            var c = Conversation.CreateFrom(_database.GetConversation(PulseContext.Current.SecurityContext.Account.Id, conversationId));
            // Unlike the overload that takes an account id, this one throws instead of returning
            // null when the current account may not view.
            if (!c.CanView())
            {
                throw new ForbiddenPulseException();
            }
            return c;
        }
        /// <summary>
        /// Gets the conversation for a given user. Returns null if they do not have access
        /// </summary>
        /// <param name="currentAccountId">The user's account id</param>
        /// <param name="conversationId">The conversation</param>
        /// <returns>Null if user does not have access, else the conversation info</returns>
        public Conversation GetConversation(Guid currentAccountId, Guid conversationId)
        {
            var c = Conversation.CreateFrom(_database.GetConversation(currentAccountId, conversationId));
            // A conversation is returned only if the given account is among its members. Otherwise
            // the result is null, with no exception.
            if (c != null && c.Members.Any(x => x.Id == currentAccountId))
            {
                return c;
            }
            return null;
        }

        /// <summary>
        /// Lists the members of a conversation
        /// </summary>
        public List<Account> GetConversationMember(Guid conversationId)
        {
            List<Account> members = new List<Account>();

            var accountRows = _database.ListConversationMembers(conversationId);
            foreach (var account in accountRows)
            {
                members.Add(Account.CreateFrom(account));
            }

            return members;
        }

        /// <summary>
        /// Retrieves a conversation for a given page.
        /// </summary>
        /// <param name="pageId">The id of the page for which the conversation should be retrieved.</param>
        /// <param name="createIfNull">Whether to create the conversation automatically if missing.</param>
        /// <returns>The Conversation object if it exists. Otherwise, null.</returns>
        public Conversation GetConversationByPage(Guid pageId, bool createIfNull = false)
        {
            // Get Conversation Id based on Page
            ConversationRow conversationRow = _database.GetConversationByPageId(PulseContext.Current.SecurityContext.Account.Id, pageId);
            Conversation conversation = Conversation.CreateFrom(conversationRow);

            // Potentially Create it if it's missing.
            if (createIfNull && conversation == null)
            {
                // The follower lookup and the creation run in one retried snapshot transaction. A
                // retry makes a fresh id.
                Retry.SnapshotTransaction(() =>
                {
                    // get the page followers and create the conversation
                    List<UserAccount> pageFollowers = ListUserFollowersForPage(pageId);
                    Guid id = Guid.NewGuid();
                    conversation = CreateConversation(id, pageFollowers, pageId);
                });
            }

            // The view check also applies to a conversation created just above.
            if (conversation != null && !conversation.CanView())
            {
                throw new AccessDeniedPulseException();
            }

            return conversation;
        }

        /// <summary>
        /// Gets the existing conversation for a set of members.
        /// </summary>
        /// <param name="members">The members of the conversation</param>
        /// <param name="createIfNull">Null if no conversation has these members, else a new conversation.</param>
        public Conversation GetConversation(IEnumerable<Account> members, bool createIfNull = false)
        {
            // The current account is always part of the member set. Union removes an entry equal
            // to it, so passing yourself does not duplicate it.
            members = members.Union(new Account[] { PulseContext.Current.SecurityContext.Account }).ToList();
            Conversation c = Conversation.CreateFrom(_database.GetConversation(PulseContext.Current.SecurityContext.Account.Id, members.Select(x => x.Id).ToArray()));
            if (createIfNull && c == null)
            {
                Guid id = Guid.NewGuid();
                // A conversation created here is returned without the view check below.
                return CreateConversation(id, members);
            }
            if (c != null && !c.CanView())
            {
                throw new AccessDeniedPulseException();
            }
            return c;
        }

        public List<Conversation> ListConversations(bool unread)
        {
            return _database.ListConversations(PulseContext.Current.SecurityContext.Account.Id, unread).Select(x => Conversation.CreateFrom(x)).ToList();
        }

        /// <summary>
        /// before and after are message sequence bounds, and 25 messages are returned when no page
        /// size is given.
        /// </summary>
        public List<DirectMessage> ListDirectMessages(Guid conversationId, long? before, long? after, int pageSize = 25)
        {
            return _database.ListDirectMessages(PulseContext.Current.SecurityContext.Account.Id, conversationId, before, after, pageSize).Select(x => DirectMessage.CreateFrom(x)).ToList();
        }

        public List<DirectMessage> FindDirectMessages(string p, long? before, long? after, int pageSize)
        {
            return _database.FindDirectMessages(PulseContext.Current.SecurityContext.Account.Id, p, before, after, pageSize).Select(x => DirectMessage.CreateFrom(x)).ToList();
        }

        public List<DirectMessage> FindDirectMessages(string p, Guid conversationId, long? before, long? after, int pageSize)
        {
            return _database.FindDirectMessages(PulseContext.Current.SecurityContext.Account.Id, conversationId, p, before, after, pageSize).Select(x => DirectMessage.CreateFrom(x)).ToList();
        }

        public void UpdateLastReadMessage(Conversation conversation, long last)
        {
            // Read state is tracked per account, so this only moves the current account's marker.
            _database.UpdateConversationLastReadSequence(conversation.Id, PulseContext.Current.SecurityContext.Account.Id, last);
        }

        public void HideMessages(Conversation conversation, long last)
        {
            // Hiding is per account: messages up to this sequence disappear only for the current
            // account.
            _database.UpdateConversationHideSequence(conversation.Id, PulseContext.Current.SecurityContext.Account.Id, last);
        }
        #endregion

        #region Favorites

        /// <summary>
        /// Determines if the specified account is a favorite.
        /// </summary>
        /// <param name="account">The account to determine if it is a favorite.</param>
        /// <returns>True if the account is a favorite.</returns>
        public bool IsFavorite(Account account)
        {
            // First() throws if the current account has no favourites view.
            FeedView feedView = GetFeedView(_database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)FeedViewType.Favorites).First().Id);

            IFeed feed = GetFeedByStream(account, AccessLevel.None);
            // Only IFeedFilter entries in the view are compared. Other feed types never count as
            // favourites.
            return feedView.Feeds
                .OfType<IFeedFilter>()
                .Any(x => x.FeedId == feed.FeedId);
        }

        /// <summary>
        /// Determines if the specified page is a favorite.
        /// </summary>
        /// <param name="page">The page to determine if it is a favorite.</param>
        /// <returns>True if the page is a favorite.</returns>
        public bool IsFavorite(Page page)
        {
            FeedView feedView = GetFeedView(_database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)FeedViewType.Favorites).First().Id);
            return feedView.Feeds
                .OfType<IFeedFilter>()
                .Any(x => x.FeedId == page.FeedId);
        }

        /// <summary>
        /// Determines if the specified page is a favorite.
        /// </summary>
        /// <param name="page">The page to determine if it is a favorite.</param>
        /// <returns>True if the page is a favorite.</returns>
        public bool IsFavorite(PageSummary page)
        {
            FeedView feedView = GetFeedView(_database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)FeedViewType.Favorites).First().Id);
            return feedView.Feeds
                .OfType<IFeedFilter>()
                .Any(x => x.FeedId == page.FeedId);
        }

        /// <summary>
        /// Determines if the specified list is a favorite.
        /// </summary>
        /// <param name="list">The list to determine if it is a favorite.</param>
        /// <returns>True if the list is a favorite.</returns>
        public bool IsFavorite(ListSummary list)
        {
            FeedView feedView = GetFeedView(_database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)FeedViewType.Favorites).First().Id);
            return feedView.Feeds
                .OfType<IFeedFilter>()
                .Any(x => x.FeedId == list.FeedId);
        }

        /// <summary>
        /// Determines if the specified list is a favorite.
        /// </summary>
        /// <param name="list">The list to determine if it is a favorite.</param>
        /// <returns>True if the list is a favorite.</returns>
        public bool IsFavorite(ListDetail list)
        {
            FeedView feedView = GetFeedView(_database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)FeedViewType.Favorites).First().Id);
            return feedView.Feeds
                .OfType<IFeedFilter>()
                .Any(x => x.FeedId == list.FeedId);
        }
        #endregion
    }
}
