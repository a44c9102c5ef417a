/*
 * Handles invitations to pages, accounts, lists and activities, checks whether an account follows
 * a page, and routes access requests to owners. It also reads column names from a CRM saved view
 * and creates or renames the default feed and feed filter behind pages and lists. All data goes
 * through the injected IDatabase and the account, mail, notification and settings stores. The
 * acting user is read from PulseContext.Current.SecurityContext. Most invite methods follow one
 * pattern: load the target's access entries, add Contributor entries for users who lack access
 * (only when the caller is an owner), skip users already subscribed, write an invite row, send a
 * notification, then write the access entries back with UpdateAccess.
 */
using Newtonsoft.Json;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;
using Pulse.Data;
using Pulse.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Syndication;
using System.ServiceModel.Channels;
using Nordetra.Data;

namespace Pulse
{
    /// <summary>
    /// Provides methods to manage feeds, posts, comments and related content.
    /// </summary>
    public partial class FeedStore
    {
        IDatabase _database;
        ISchedulingDatabase _schedulingDatabase;
        /// <summary>
        /// Built in the constructor only when a scheduling database is supplied, so it stays null
        /// otherwise and anything using it needs that database.
        /// </summary>
        Scheduler _scheduler;
        NotificationStore _notificationStore;
        AccountStore _accountStore;
        MailStore _mailStore;
        SettingsStore _settingsStore;
        /// <summary>
        /// Kept as a field and also passed to the Scheduler at construction, so both use the same
        /// queue connection.
        /// </summary>
        string _queueConnectionString;
        IQueue _queue;

        public FeedStore(IDatabase database, ISchedulingDatabase schedulingDatabase, string queueConnectionString, IQueue queue,
            AccountStore accountStore, MailStore mailStore, NotificationStore notificationStore, SettingsStore settingsStore)
        {
            _database = database;
            _schedulingDatabase = schedulingDatabase;
            // The null check lets callers build the store without scheduling support and avoids
            // handing a null database to the Scheduler.
            if (_schedulingDatabase != null)
                _scheduler = new Scheduler(_schedulingDatabase, queueConnectionString, PulseTaskInformation.Instance);
            _notificationStore = notificationStore;
            _accountStore = accountStore;
            _settingsStore = settingsStore;
            _mailStore = mailStore;
            _queueConnectionString = queueConnectionString;
            _queue = queue;
        }

        public Boolean IsFollowing(Page page, Account account = null)
        {
            // When no account is passed, the check falls back to the signed-in account, so the
            // caller must be authenticated or the Account dereference below fails.
            if (account == null)
                account = PulseContext.Current.SecurityContext.Account;

            // Following is defined as having a subscription row on the page's primary feed filter.
            // Subscriptions to other filters of the same feed do not count.
            FeedSubscriptionRow subscriptionRow = _database.GetFeedFilterSubscription(account.Id, GetPrimaryPageFeedFilter(page).FeedFilterId);
            return subscriptionRow == null ? false : true;
        }

        public Boolean IsFollowing(PageSummary page, Account account = null)
        {
            // Same fallback as the Page overload. The two overloads differ only in the page type
            // passed to GetPrimaryPageFeedFilter.
            if (account == null)
                account = PulseContext.Current.SecurityContext.Account;

            FeedSubscriptionRow subscriptionRow = _database.GetFeedFilterSubscription(account.Id, GetPrimaryPageFeedFilter(page).FeedFilterId);
            return subscriptionRow == null ? false : true;
        }

        /// <summary>
        /// Accepts an invitation, which creates a feed
        /// subscription.
        /// </summary>
        /// <param name="invite">The invitation.</param>
        /// <remarks>
        /// You cannot set <see cref="Invite.Accepted"/> to <b>True</b> 
        /// in order to accept an invite.  You have to call this method.
        /// </remarks>
        public void AcceptInvite(Invite invite)
        {
            // Dispatches on the runtime type of the invite target, because page and activity
            // invites are stored separately. Any other target type raises NotSupportedException
            // and nothing is written.
            if (invite.Target is Page)
                _database.AcceptPageInvite(invite.Id);
            else if (invite.Target is Activity)
                _database.AcceptActivityInvite(invite.Id);
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes an invitation.
        /// </summary>
        /// <param name="invite">The invitation.</param>
        public void DeleteInvite(Invite invite)
        {
            // Mirrors AcceptInvite. Deleting uses the same type dispatch and likewise rejects
            // unsupported target types.
            if (invite.Target is Page)
                _database.DeletePageInvite(invite.Id);
            else if (invite.Target is Activity)
                _database.DeleteActivityInvite(invite.Id);
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the list of fields from a specifed CRM view
        /// </summary>
        /// <param name="userName">Username to access CRM data</param>
        /// <param name="password">Password to access CRM data</param>
        /// <param name="version">CRM version</param>
        /// <param name="domain">CRM domain</param>
        /// <param name="organizationName">CRM organization name</param>
        /// <param name="viewName">CRM view name</param>
        /// <param name="url">CRM endpoint URL</param>
        public string[] GetCrmFields(string userName, string password, string version, string domain, string organizationName, string viewName, string url)
        {
            Nordetra.ServiceModel.Channels.Crm.CrmEntityServiceClient crmClient = null;
            Nordetra.ServiceModel.Channels.Crm.CrmOnlineClient crmOlClient = null;
            System.Net.NetworkCredential credential = null;
            string stsUrl;

            // Versions "5" and "5C" use the online client, which authenticates through a discovery
            // service. Every other version string uses the entity service client with
            // Windows-style network credentials.
            if (version == "5" || version == "5C")
            {
                if (version == "5C")
                {
                    // "5C" uses a fixed discovery endpoint and passes the bare user name with no
                    // domain prefix.
                    stsUrl = "https://dev.crm.dynamics.com/XRMServices/2011/Discovery.svc";
                    crmOlClient = new Nordetra.ServiceModel.Channels.Crm.CrmOnlineClient(url, stsUrl, organizationName, userName, password);
                }
                else
                {
                    stsUrl = string.Format("https://dev.{0}/XRMServices/2011/Discovery.svc", new Uri(url).Host);
                    crmOlClient = new Nordetra.ServiceModel.Channels.Crm.CrmOnlineClient(url, stsUrl, organizationName, domain + @"\" + userName, password);
                }
            }
            else
            {
                // A blank or whitespace-only domain selects the two-argument credential. The
                // domain must not be null here, because Trim is called on it directly.
                if (domain.Trim() != "")
                    credential = new System.Net.NetworkCredential(userName, password, domain);
                else
                    credential = new System.Net.NetworkCredential(userName, password);
                crmClient = new Nordetra.ServiceModel.Channels.Crm.CrmEntityServiceClient(url, organizationName, credential);
            }

            string[] viewFields = null;

            // Only one of the two clients is ever set, so a null entity client means the online
            // branch was taken.
            if (crmClient == null)
                viewFields = crmOlClient.GetColumnList("savedquery", "$filter=name eq '" + (viewName ?? "").Replace("'", "''") + "'");
            else
            {
                List<string> fieldsList = new List<string>();
                // The same name filter is sent through the entity service, and the field names are
                // read from the dynamic entity's dictionary keys.
                foreach (dynamic entity in crmClient.Query("savedquery", "$filter=name eq '" + (viewName ?? "").Replace("'", "''") + "'"))
                {
                    dynamic entityObj = (IDictionary<string, Object>)entity;
                    // The loop collects key names, not values. For example, keys name, querytype
                    // and layout_xml yield name and querytype.
                    foreach (dynamic e in ((IDictionary<string, Object>)entityObj).Keys.Cast<string>())
                    {
                        // Dropping all system fields containing "_"
                        if (!((string)e).Contains('_'))
                            fieldsList.Add(e);
                    }
                    // Only the first matching saved view is read. If no view matches, the loop
                    // never runs and an empty array is returned.
                    break;
                }
                viewFields = fieldsList.ToArray() as string[];
            }
            // The online branch returns whatever GetColumnList produced. The entity branch always
            // returns a non-null array.
            return viewFields;
        }

        public List<Invite> ListInvites()
        {
            List<Invite> list = new List<Invite>();

            // Lists the signed-in account's page invites. For each row, the inviting account and
            // the page are looked up separately.
            List<PageInviteRow> invites = _database.ListPageInvitesByAccountId(PulseContext.Current.SecurityContext.Account.Id);
            foreach (PageInviteRow invite in invites)
                list.Add(new Invite(invite.Id, _accountStore.GetAccount(invite.AccountId), invite.CreatedUtc, invite.Accepted, invite.AcceptedUtc, this.GetPage(invite.PageId)));

            return list;
        }

        public List<Invite> ListInvites(Page target)
        {
            List<Invite> list = new List<Invite>();

            // Lists invites for a given page. The passed page object is reused as each invite's
            // target instead of being loaded again per row.
            List<PageInviteRow> invites = _database.ListPageInvitesByPageId(target.Id);
            foreach (PageInviteRow invite in invites)
                list.Add(new Invite(invite.Id, _accountStore.GetAccount(invite.AccountId), invite.CreatedUtc, invite.Accepted, invite.AcceptedUtc, target));

            return list;
        }

        /// <summary>
        /// Invites a list of email addresses to a page.
        /// </summary>
        /// <param name="emailAddresses">The list of email addresses to invite.</param>
        /// <param name="customMessage">An optional custom message.</param>
        /// <param name="groupIds">A list of group IDs to grant access.</param>
        /// <param name="target">The page to join.</param>
        public void Invite(IEnumerable<string> emailAddresses, string customMessage, Guid[] groupIds, PageSummary target)
        {
            // Loads the full Page for the summary's Id and defers to the Page overload, so all
            // checks happen there.
            this.Invite(emailAddresses, customMessage, groupIds, this.GetPage(target.Id));
        }

        /// <summary>
        /// Invites a list of email addresses to a page.
        /// </summary>
        /// <param name="emailAddresses">The list of email addresses to invite.</param>
        /// <param name="customMessage">An optional custom message.</param>
        /// <param name="groupIds">A list of group IDs to grant access.</param>
        /// <param name="target">The page to join.</param>
        public void Invite(IEnumerable<string> emailAddresses, string customMessage, Guid[] groupIds, Page target)
        {
            // Fails before any address is examined when notification mail cannot be sent, so no
            // invites are written in that case.
            if (!_mailStore.CanSendNotificationEmail)
                throw new ValidationPulseException("Cannot send mail.  Please make sure Pulse is configured to use your SMTP server, and a notification email address has been specified.");

            // Every address is parsed with MailAddress up front. One malformed address aborts the
            // whole call before any transaction starts.
            foreach (string emailAddress in emailAddresses)
            {
                try { new MailAddress(emailAddress); }
                catch (Exception) { throw new ValidationPulseException("Email address " + emailAddress + " is not valid."); }
            }

            Settings settings = _settingsStore.GetSettings();
            string author = PulseContext.Current.SecurityContext.Account.DisplayName;
            string subjectTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "subject");
            string registerBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "registerBody");
            // Ownership and the current access entries are read once, outside the per-address
            // loop. Entries added for one address therefore carry over into the UpdateAccess calls
            // of later addresses.
            bool isCurrentUserOwner = CanAccess(AccessLevel.Owner, target, null, false);
            Access allowedPrincipals = GetStreamAccess(target);

            foreach(string emailAddress in emailAddresses)
            {
                Guid verificationNonce = Guid.NewGuid();

                // Each address gets its own Retry.SnapshotTransaction call. Addresses handled
                // before a later one throws have already been through their own call.
                Retry.SnapshotTransaction(new Action(delegate
                {
                    UserAccount user = _accountStore.GetAccountByEmail(emailAddress);
                    if (user != null)
                    {
                        // A known user who cannot view the page is added as Contributor when the
                        // caller owns the page. A non-owner inviting such a user gets
                        // ForbiddenPulseException.
                        if (!CanAccess(AccessLevel.Viewer, target, user))
                        {
                            if (isCurrentUserOwner)
                            {
                                // The Id check keeps the same user from being added twice to the
                                // shared access entries.
                                if (!allowedPrincipals.PrincipalAccess.Any(x => x.Principal is UserAccount && ((UserAccount)x.Principal).Id == user.Id))
                                    allowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(user, AccessLevel.Contributor));
                            }
                            else
                                throw new ForbiddenPulseException();
                        }

                        IFeed pageFeed = GetFeedByStream(target, AccessLevel.None);
                        FeedFilterRow pageFeedFilter = _database.GetPrimaryFeedFilter(pageFeed.FeedId);
                        if (pageFeedFilter != null)
                        {
                            List<FeedSubscriptionRow> feedSubscriptions = _database.ListFeedSubscriptionsByFeedFilter(pageFeedFilter.Id);
                            // Returning here leaves only the delegate, not the loop. That address
                            // is skipped, including its UpdateAccess call, and the next address
                            // still runs. SingleOrDefault expects at most one subscription per
                            // account on the filter and throws if there are more.
                            if (feedSubscriptions.SingleOrDefault(x => x.AccountId == user.Id) != null)
                                return;
                        }

                        // Writes an account invite with the page's Id and sends an account-invite
                        // notification, not a page invite.
                        _database.CreateAccountInvite(Guid.NewGuid(), target.Id, PulseContext.Current.SecurityContext.Account.Id, user.Id);
                        
                        _notificationStore.SendPageNotification(NotificationType.AccountInviteNotification, user, target, null);
                    }
                    else
                    {
                        // Addresses that match no registered account are rejected instead of being
                        // invited by mail.
                        throw new ForbiddenPulseException();
                    }

                    // Writes the accumulated access entries back after each address, so every
                    // processed address saves the list as it stands at that point.
                    this.UpdateAccess(target, allowedPrincipals);
                }));
            }
        }

        /// <summary>
        /// Invites a list of users to an account
        /// </summary>
        /// <param name="users">List of users to invite</param>
        /// <param name="customMessage">Custom message in the invite</param>
        /// <param name="target">Account to invite users to</param>
        public void Invite(IEnumerable<UserAccount> users, string customMessage, Account target)
        {
            Settings settings = _settingsStore.GetSettings();
            string verificationNonce = Guid.NewGuid().ToString();

            // All users are processed inside one delegate. A ForbiddenPulseException for any user
            // stops the loop, and the UpdateAccess call at the end is never reached.
            Retry.SnapshotTransaction(new Action(delegate
            {
                Access allowedPrincipals = GetStreamAccess(target);
                // Ownership is read once per call, so the result for the caller applies to every
                // user in the batch.
                bool isCurrentUserOwner = CanAccess(AccessLevel.Owner, target, null);

                foreach (UserAccount user in users)
                {
                    if (!CanAccess(AccessLevel.Viewer, target, user))
                    {
                        if (isCurrentUserOwner)
                        {
                            if (!allowedPrincipals.PrincipalAccess.Any(x => x.Principal is UserAccount && ((UserAccount)x.Principal).Id == user.Id))
                                allowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(user, AccessLevel.Contributor));
                        }
                        else
                            throw new ForbiddenPulseException();
                    }

                    // The target's feed and primary filter are looked up again for each user, even
                    // though they do not change between iterations.
                    IFeed accountFeed = GetFeedByStream(target, AccessLevel.None);
                    FeedFilterRow accountFeedFilter = _database.GetPrimaryFeedFilter(accountFeed.FeedId);
                    if (accountFeedFilter != null)
                    {
                        List<FeedSubscriptionRow> feedSubscriptions = _database.ListFeedSubscriptionsByFeedFilter(accountFeedFilter.Id);
                        // An already-subscribed user is skipped with continue. That user still
                        // keeps any access entry added above, and it is saved by the final
                        // UpdateAccess.
                        if (feedSubscriptions.SingleOrDefault(x => x.AccountId == user.Id) != null)
                            continue;
                    }

                    _database.CreateAccountInvite(Guid.NewGuid(), target.Id, PulseContext.Current.SecurityContext.Account.Id, user.Id);

                    _notificationStore.SendAccountNotification(NotificationType.AccountInviteNotification, user, target);
                }

                // Writes the access entries once, after all users, with every Contributor entry
                // added in the loop.
                UpdateAccess(target, allowedPrincipals);
            }));
        }

        /// <summary>
        /// Invites a list of users to a list
        /// </summary>
        /// <param name="users">Lit of users to invite</param>
        /// <param name="customMessage">Custom message in the invite</param>
        /// <param name="target">List to invite users to</param>
        public void Invite(IEnumerable<UserAccount> users, string customMessage, ListSummary target)
        {
            // Loads the full list for the summary's Id and defers to the ListDetail overload.
            this.Invite(users, customMessage, GetList(target.Id));
        }

        /// <summary>
        /// Invites a list of users to a list
        /// </summary>
        /// <param name="users">Lit of users to invite</param>
        /// <param name="customMessage">Custom message in the invite</param>
        /// <param name="target">List to invite users to</param>
        public void Invite(IEnumerable<UserAccount> users, string customMessage, ListDetail target)
        {
            Settings settings = _settingsStore.GetSettings();
            string verificationNonce = Guid.NewGuid().ToString();

            Retry.SnapshotTransaction(new Action(delegate
            {
                Access allowedPrincipals = GetStreamAccess(target);
                bool isCurrentUserOwner = CanAccess(AccessLevel.Owner, target, null);

                foreach (UserAccount user in users)
                {
                    if (!CanAccess(AccessLevel.Viewer, target, user))
                    {
                        if (isCurrentUserOwner)
                        {
                            if (!allowedPrincipals.PrincipalAccess.Any(x => x.Principal is UserAccount && ((UserAccount)x.Principal).Id == user.Id))
                                allowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(user, AccessLevel.Contributor));
                        }
                        else
                            throw new ForbiddenPulseException();
                    }

                    // Lists carry their FeedId directly, so the primary filter is read without
                    // resolving a feed object first.
                    FeedFilterRow listFeedFilter = _database.GetPrimaryFeedFilter(target.FeedId);
                    if (listFeedFilter != null)
                    {
                        List<FeedSubscriptionRow> feedSubscriptions = _database.ListFeedSubscriptionsByFeedFilter(listFeedFilter.Id);
                        if (feedSubscriptions.SingleOrDefault(x => x.AccountId == user.Id) != null)
                            continue;
                    }


                    // Uses the list-specific invite row and list-invite notification, unlike the
                    // account overload above.
                    _database.CreateListInvite(Guid.NewGuid(), target.Id, PulseContext.Current.SecurityContext.Account.Id, user.Id);

                    _notificationStore.SendListNotification(NotificationType.ListInviteNotification, user, target);
                }

                UpdateAccess(target, allowedPrincipals);
            }));
        }

        /// <summary>
        /// Invites a list of users to a page.
        /// </summary>
        /// <param name="users">The list of users to invite.</param>
        /// <param name="customMessage">An optional custom message.</param>
        /// <param name="target">The page to join.</param>
        public void Invite(IEnumerable<UserAccount> users, string customMessage, PageSummary target)
        {
            // Loads the full Page and defers to the Page overload.
            this.Invite(users, customMessage, GetPage(target.Id));
        }

        /// <summary>
        /// Invites a list of users to a page.
        /// </summary>
        /// <param name="users">The list of users to invite.</param>
        /// <param name="customMessage">An optional custom message.</param>
        /// <param name="target">The page to join.</param>
        public void Invite(IEnumerable<UserAccount> users, string customMessage, Page target)
        {
            Settings settings = _settingsStore.GetSettings();
            string verificationNonce = Guid.NewGuid().ToString();

            Retry.SnapshotTransaction(new Action(delegate
            {
                Access allowedPrincipals = GetStreamAccess(target);
                bool isCurrentUserOwner = CanAccess(AccessLevel.Owner, target, null, false);

                foreach (UserAccount user in users)
                {
                    // Pages require Contributor access rather than Viewer. A viewer-only user is
                    // therefore treated like an outsider and gets a Contributor entry when the
                    // caller owns the page.
                    if (!CanAccess(AccessLevel.Contributor, target, user, true))
                    {
                        if (isCurrentUserOwner)
                        {
                            if (!allowedPrincipals.PrincipalAccess.Any(x => x.Principal is UserAccount && ((UserAccount)x.Principal).Id == user.Id))
                                allowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(user, AccessLevel.Contributor));
                        }
                        else
                            throw new ForbiddenPulseException();
                    }

                    FeedFilterRow pageFeedFilter = _database.GetPrimaryFeedFilter(target.FeedId);
                    if (pageFeedFilter != null)
                    {
                        List<FeedSubscriptionRow> feedSubscriptions = _database.ListFeedSubscriptionsByFeedFilter(pageFeedFilter.Id);
                        if (feedSubscriptions.SingleOrDefault(x => x.AccountId == user.Id) != null)
                            continue;
                    }


                    _database.CreatePageInvite(Guid.NewGuid(), target.Id, PulseContext.Current.SecurityContext.Account.Id, user.Id);

                    _notificationStore.SendPageNotification(NotificationType.PageInviteNotification, user, target, PulseContext.Current.SecurityContext.Account);
                    // Users for whom canViewPublicContent is false are subscribed to the page's
                    // primary filter straight away. The earlier skip check means no second
                    // subscription is created for someone already subscribed.
                    if(!canViewPublicContent(user))
                        _database.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), GetPrimaryPageFeedFilter(target).FeedFilterId, user.Id, true));
                }

                // Access entries are written once, after all users have been processed.
                UpdateAccess(target, allowedPrincipals);
            }));
        }

        /// <summary>
        /// Lists all pending activity invitations.
        /// </summary>
        /// <param name="target">The activity to query for pending invitations on.</param>
        /// <returns>A list of activity invitations.</returns>
        public List<Invite> ListInvites(Activity target)
        {
            List<Invite> list = new List<Invite>();

            // Lists invites stored for the activity and uses the passed activity as each invite's
            // target.
            List<ActivityInviteRow> invites = _database.ListActivityInvitesByActivityId(target.Id);
            foreach (ActivityInviteRow invite in invites)
                list.Add(new Invite(invite.Id, _accountStore.GetAccount(invite.AccountId), invite.CreatedUtc, invite.Accepted, invite.AcceptedUtc, target));

            return list;
        }

        /// <summary>
        /// Invites a user or group to a comment.
        /// </summary>
        /// <param name="users">The list of users to invite.</param>
        /// <param name="groups">The list of groups to invite.</param>
        /// <param name="target">The comment to add users and groups to.</param>
        public void Invite(IEnumerable<UserAccount> users, IEnumerable<Group> groups, string customMessage, Activity target)
        {
            Settings settings = _settingsStore.GetSettings();
            string verificationNonce = Guid.NewGuid().ToString();

            // The activity's To reference supplies both the filter whose access may be widened and
            // the feed whose current access entries are read.
            IFeedFilter feed = GetFeedFilter(target.To.FeedFilterId, AccessLevel.None);
            Access allowedPrincipals = GetFeedAccess(GetFeed(target.To.FeedId));
            List<IPulsePrincipal> deniedPrincipals = FindDeniedPrincipals(feed, users, groups, allowedPrincipals);
            // The permission check runs before any writes. If any principal lacks access and the
            // caller cannot grant access, nothing is changed.
            if (deniedPrincipals.Any() && !CanGrantAccess(feed))
                throw new ForbiddenPulseException();

            // Starts from the explicitly named users. Group members are appended only when they
            // are not already present, so a user named directly and through a group is invited
            // once.
            List<UserAccount> usersToInvite = users.ToList();

            if (groups != null)
            {
                foreach (Group group in groups)
                {
                    List<Account> members = _accountStore.ListMembers(group);
                    foreach (Account member in members)
                    {
                        if (!usersToInvite.Any(x => x.Id == member.Id) && member is UserAccount)
                        {
                            UserAccount ua = (UserAccount)member;
                            // Disabled accounts and accounts with a pending invite are left out of
                            // group expansion. Users passed directly are not filtered this way.
                            if (!ua.Disabled && !_accountStore.IsInvitePending(ua))
                                usersToInvite.Add(ua);
                        }
                    }
                }
            }

            Retry.SnapshotTransaction(new Action(delegate
            {
                if (deniedPrincipals.Any())
                {
                    // Builds a fresh Access from new PrincipalAccess entries copied from the
                    // existing ones, so the denied principals are added to this new collection
                    // rather than to allowedPrincipals.
                    Access newAllowedPrincipals = new Access(
                        allowedPrincipals.PrincipalAccess.Select(x => new PrincipalAccess(x.Principal, x.Level))
                    );

                    foreach (IPulsePrincipal principal in deniedPrincipals)
                    {
                        // Denied principals are added at Contributor level unless an entry with
                        // the same Id already exists.
                        if (!newAllowedPrincipals.PrincipalAccess.Any(x => x.Principal.Id == principal.Id))
                            newAllowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(principal, AccessLevel.Contributor));
                    }

                    // Access is updated on the feed filter, not on the feed whose entries were
                    // read.
                    UpdateAccess(feed, newAllowedPrincipals);
                }

                foreach (UserAccount user in usersToInvite)
                {
                    // One activity invite and one notification go to each user in the expanded
                    // list, including users who already had access.
                    _database.CreateActivityInvite(Guid.NewGuid(), target.Id, PulseContext.Current.SecurityContext.Account.Id, user.Id);

                    _notificationStore.SendActivityNotification(NotificationType.AskToAnswerNotification, user, target, target.Parent);
                }
            }));
        }

        /// <summary>
        /// Finds any users or groups that do not have access.
        /// </summary>
        /// <param name="feed">The stream.</param>
        /// <param name="users">The users to search.</param>
        /// <param name="groups">The groups to search.</param>
        /// <param name="access">The access entries to examine.</param>
        /// <returns>A complete list of users and groups that are denied.</returns>
        public List<IPulsePrincipal> FindDeniedPrincipals(IFeedFilter feed, IEnumerable<UserAccount> users, IEnumerable<Group> groups, Access access)
        {
            // Returns an empty list when both users and groups are null.
            List<IPulsePrincipal> deniedPrincipals = new List<IPulsePrincipal>();

            if (users != null || groups != null)
            {
                if (users != null)
                {
                    foreach (UserAccount user in users)
                    {
                        // A user counts as denied only when no explicit entry exists and CanAccess
                        // also refuses Viewer access on the filter. Access inherited some other
                        // way keeps the user off the list.
                        if (!access.PrincipalAccess.Any(x => x.Principal.Id == user.Id))
                        {
                            if (!CanAccess(AccessLevel.Viewer, feed, user))
                                deniedPrincipals.Add(user);
                        }
                    }
                }
                if (groups != null)
                {
                    foreach (Group group in groups)
                    {
                        //Denied principals should not contain the Administrators group, because
                        //if other groups give the user access this will grant access to members
                        //of the Administrators group that were otherwise unintended.
                        if (group == null || group.Id == DatabaseConstants.GroupIds.Administrators)
                            continue;
                        // Groups are checked only against explicit entries, with no CanAccess
                        // call, so any group without its own entry is reported as denied.
                        if (!access.PrincipalAccess.Any(x => x.Principal.Id == group.Id))
                            deniedPrincipals.Add(group);
                    }
                }
            }

            return deniedPrincipals;
        }

        /// <summary>
        /// Requests access to an item.
        /// </summary>
        /// <param name="feed">The feed of the item to request access.</param>
        public void RequestAccess(IFeed feed)
        {
            // Only group entity types are handled. Other feed types throw NotSupportedException.
            if (feed.EntityTypeId == DatabaseConstants.EntityTypes.Group)
            {
                // A caller who can already view the feed sends nothing, so repeated requests from
                // members have no effect.
                if (!CanAccess(AccessLevel.Viewer, feed, null, true))
                {
                    Page page = this.GetPageByFeedId(feed.FeedId);
                    // Every account at owner level, including members of owner groups, receives a
                    // page access-request notification naming the caller.
                    IEnumerable<Account> owners = ListAccountsByAccessLevel(feed, AccessLevel.Owner);
                    foreach (Account owner in owners)
                        _notificationStore.SendPageNotification(NotificationType.PageAccessRequestNotification, owner, page, PulseContext.Current.SecurityContext.Account);
                }
            }
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Lists the owners of a stream.
        /// </summary>
        /// <param name="feed">The stream.</param>
        /// <param name="accessLevel">The minimum access level.</param>
        /// <returns>A list of accounts that have the owner access level or better</returns>
        /// <remarks>
        /// This method is intended to be a service-level query.
        /// </remarks>
        public IEnumerable<Account> ListAccountsByAccessLevel(IFeed feed, AccessLevel accessLevel, bool matchAccessLevelExactly = false)
        {
            DomainSecurity security = GetDomainSecurity(feed);
            // Domains whose security comes from an external provider are rejected, because the
            // member list below would not reflect them.
            if (security.DomainSecurityProviderId.HasValue)
                throw new NotSupportedException();

            List<Account> accounts = new List<Account>();
            foreach (DomainSecurityMember member in security.Members)
            {
                // Without exact matching, a member is included when its AccessLevel compares less
                // than or equal to the requested level. With exact matching, only equal levels
                // qualify.
                if (matchAccessLevelExactly ? member.AccessLevel == accessLevel : member.AccessLevel <= accessLevel)
                {
                    if (member is DomainSecurityAccountMember)
                        accounts.Add(((DomainSecurityAccountMember)member).Account);
                    else if (member is DomainSecurityGroupMember)
                    {
                        // Group members are expanded one level through ListMembers and added
                        // individually.
                        List<Account> groupMembers = _accountStore.ListMembers(((DomainSecurityGroupMember)member).Group);
                        foreach (Account groupMember in groupMembers)
                            accounts.Add(groupMember);
                    }
                }
            }

            // Removes duplicate accounts by Id and keeps the first occurrence. For example, a user
            // listed directly and again through a group appears once.
            return accounts.GroupBy(x => x.Id).Select(g => g.First());
        }

        FeedRow createDefaultPageFeeds(PageRow page, Guid? parentFeedId, Guid entityTypeId, Guid? domainSecurityId, string url, string externalKey)
        {
            // A new security domain is created only when none is supplied. Otherwise the given
            // domain is shared, and the feed and filter both point to it.
            Guid domainSecurityIdentifier = Guid.NewGuid();
            if (domainSecurityId != null)
                domainSecurityIdentifier = domainSecurityId.Value;
            else
                _database.CreateDomainSecurity(domainSecurityIdentifier, null);

            Guid externalKeyGuid;
            // An external key that parses as a GUID is rewritten in the default lowercase
            // hyphenated form. For example, {6F9619FF-8B86-D011-B42D-00C04FC964FF} becomes
            // 6f9619ff-8b86-d011-b42d-00c04fc964ff. Other strings are kept as given.
            if (Guid.TryParse(externalKey, out externalKeyGuid))
                externalKey = externalKeyGuid.ToString();

            FeedRow feedRow = new FeedRow(Guid.NewGuid(), page.Name, domainSecurityIdentifier,
                entityTypeId, parentFeedId, url, externalKey);
            // The filter takes the page's name and description and the same security domain as the
            // feed it belongs to.
            FeedFilterRow feedFilterRow = new FeedFilterRow(Guid.NewGuid(), feedRow.Id, page.Name, page.Description, true, domainSecurityIdentifier, 0);

            // The feed row is written before the filter row, because the filter refers to the
            // feed's new Id.
            _database.CreateFeed(feedRow);
            _database.CreateFeedFilter(feedFilterRow);

            return feedRow;
        }

        FeedRow createDefaultListFeeds(ListRow list)
        {
            // Each list always gets its own new security domain. Its feed has the Tag entity type
            // and no parent, and its filter has an empty description.
            Guid domainSecurityId = Guid.NewGuid();
            _database.CreateDomainSecurity(domainSecurityId, null);
            FeedRow feedRow = new FeedRow(Guid.NewGuid(), list.Name, domainSecurityId,
                DatabaseConstants.EntityTypes.Tag, null);
            FeedFilterRow feedFilterRow = new FeedFilterRow(Guid.NewGuid(), feedRow.Id, feedRow.Name, "", true, domainSecurityId, 0);

            _database.CreateFeed(feedRow);
            _database.CreateFeedFilter(feedFilterRow);

            return feedRow;
        }

        void updateDefaultPageFeedNames(PageRow page)
        {
            updateDefaultFeedNames(page.FeedId, page.Name, page.Description);
        }

        void updateDefaultListFeedNames(ListRow list)
        {
            updateDefaultFeedNames(list.FeedId, list.Name, list.Description);
        }

        void updateDefaultFeedNames(Guid feedId, string name, string description)
        {
            // The primary filter must exist, because its Id is read before any rename. If the
            // lookup returns null, an exception is thrown and neither the feed nor the filter is
            // renamed.
            Guid defaultFeedFilterId = _database.GetPrimaryFeedFilter(feedId).Id;
            _database.UpdateFeedName(feedId, name);
            _database.UpdateFeedFilterName(defaultFeedFilterId, name, description);
        }

        public Page GetPageByUrl(string url)
        {
            // The row returned by the URL lookup is handed straight to Page.CreateFrom.
            return Page.CreateFrom(_database.GetPageByUrl(url));
        }

        public Page GetPageByName(string name)
        {
            // Same pattern as the URL lookup, keyed by page name.
            return Page.CreateFrom(_database.GetPageByName(name));
        }
    }
}
