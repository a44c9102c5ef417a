/*
 * Manages accounts, groups, memberships, external-provider links, logins, invitations, per-account
 * settings and certificates on top of an IDatabase. It also mirrors users and groups from external
 * account providers into local accounts. Most methods convert between database rows and account or
 * group objects, and many read the caller from PulseContext.Current.SecurityContext, so they need
 * a current context. SynchronizeWith first calls getExternalUserGroupInformation, which creates or
 * refreshes linked groups and maps each external user to the local group rows they should be in;
 * it then creates, re-enables, updates and finally disables accounts against that map. A scheduler
 * task in AccountSyncTaskCategory drives periodic syncs, and a queue topic keeps the per-account
 * suggestion cache consistent across instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Nordetra.Data;
using Nordetra.Identity.Synchronization;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;
using Nordetra.Text;
using Pulse.Crypto;
using Pulse.Data;
using Pulse.IO;
using Pulse.Resources;
using Task = Nordetra.Scheduling.Data.Task;

namespace Pulse
{
    public class AccountStore
    {
        /// <summary>
        /// Scheduler category that identifies the account sync task. getTask, SyncEnabled and
        /// EnableSyncTask all look tasks up by this value, and more than one task in it is treated
        /// as an error.
        /// </summary>
        private const int AccountSyncTaskCategory = 2;

        private IDatabase _database;
        private ISchedulingDatabase _schedulingDatabase;
        private Scheduler _scheduler;
        private MailStore _mailStore;
        private SettingsStore _settingsStore;
        private string _queueConnectionString;
        private IQueue _queue;
        /// <summary>
        /// Per-account suggestion lists, filled lazily by ListAccountSuggestions with a two-hour
        /// lifetime. An entry is removed by InvalidateAccountSuggestions or by a queue message
        /// carrying that account's id.
        /// </summary>
        private Cache<Guid, List<Account>> _accountSuggestionsCache = new Cache<Guid, List<Account>>();

        /// <summary>
        /// Fallback period that SyncTaskPeriod reports while no sync task exists. EnableSyncTask
        /// gives this period to a newly scheduled task, and the SyncTaskPeriod setter also stores
        /// its value here.
        /// </summary>
        private TimeSpan _syncTaskPeriod = TimeSpan.FromSeconds(900); // in 15 mins

        /// <summary>
        /// Produces the root and per-account X.509 certificates that
        /// SetX509CertificateToCertificate stores.
        /// </summary>
        private CertificateGenerator _certGenerator = new CertificateGenerator();

        /// <summary>
        /// The scheduling database and the queue may each be null. Without a scheduling database
        /// _scheduler stays null, so getTask, SyncEnabled, SyncTaskPeriod, EnableSyncTask and
        /// GetLastSyncCompletedTime cannot be used. Without a queue, cache invalidation stays local
        /// to this instance.
        /// </summary>
        public AccountStore(IDatabase database, ISchedulingDatabase schedulingDatabase, string queueConnectionString, IQueue queue, MailStore mailStore, SettingsStore settingsStore)
        {
            _database = database;
            _schedulingDatabase = schedulingDatabase;

            if (_schedulingDatabase != null)
            {
                _scheduler = new Scheduler(_schedulingDatabase, queueConnectionString, PulseTaskInformation.Instance);
            }

            _mailStore = mailStore;
            _settingsStore = settingsStore;
            _queueConnectionString = queueConnectionString;
            _queue = queue;

            // Subscribe to queue messages
            if (_queue != null)
            {
                // Other instances publish an account id as text on this topic. A message that
                // parses as a Guid removes that key from this instance's suggestion cache, and
                // anything that does not parse is ignored.
                _queue.Subscribe(PulseConfiguration.Current.QueueTopics.InvalidateAccountSuggestionsCache, (s) =>
                {
                    Guid feedId;
                    if (Guid.TryParse(s, out feedId))
                        _accountSuggestionsCache.Remove(feedId);
                });
            }
        }

        /// <summary>
        /// Clears one account's cached suggestions here and publishes the id so subscribed
        /// instances clear theirs too. The next ListAccountSuggestions call then reloads the list
        /// from the database.
        /// </summary>
        public void InvalidateAccountSuggestions(Guid accountId)
        {
            Diag.Utility.Trace(TraceEventType.Verbose, 10013, null, null, "Invalidating account suggestions cache: {0}", accountId);

            // Publish message
            if (_queue != null)
            {
                _queue.Publish(PulseConfiguration.Current.QueueTopics.InvalidateAccountSuggestionsCache, accountId.ToString());
            }

            // The local removal does not depend on the queue, so this instance is consistent even
            // when no queue was configured.
            _accountSuggestionsCache.Remove(accountId);
        }

        /// <summary>
        /// Records activity for the caller's account. IsOnline and GetOnlineFollowedAccounts
        /// compare against this stored timestamp.
        /// </summary>
        public void UpdateLastOnline()
        {
            _database.UpdateAccountLastOnline(PulseContext.Current.SecurityContext.Account.Id);
        }

        /// <summary>
        /// An account counts as online only if its stored last-online time is within one minute of
        /// now in UTC. For example, a value written 45 seconds ago gives true, one written 90
        /// seconds ago gives false, and a missing value gives false.
        /// </summary>
        public bool IsOnline(Account account)
        {
            DateTime? lastOnline = _database.GetAccountLastOnline(account.Id);

            if (lastOnline.HasValue)
            {
                return (lastOnline.Value >= DateTime.UtcNow.AddMinutes(-1));
            }

            return false;
        }

        public DateTime? GetLastOnline(Account account)
        {
            return _database.GetAccountLastOnline(account.Id);
        }
        /// <summary>
        /// Lists accounts followed by the given account that have been active since sinceUtc.
        /// sinceUtc defaults to one minute ago, matching the IsOnline window.
        /// </summary>
        public List<Account> GetOnlineFollowedAccounts(Account account, DateTime? sinceUtc = null)
        {
            if (!sinceUtc.HasValue)
                sinceUtc = DateTime.UtcNow.AddMinutes(-1);

            var list = new List<Account>();
            foreach (object row in _database.ListOnlineFollowedAccounts(account.Id, sinceUtc.Value))
            {
                list.Add(Account.CreateFrom(row));
            }

            return list;
        }

        /// <summary>
        /// Checks the caller's own account. The two overloads below do the same for a given account
        /// or account id.
        /// </summary>
        public bool CanViewPublicContent()
        {
            return _database.CanViewPublicContent(PulseContext.Current.SecurityContext.Account.Id);
        }

        public bool CanViewPublicContent(Account account)
        {
            return _database.CanViewPublicContent(account.Id);
        }

        public bool CanViewPublicContent(Guid accountId)
        {
            return _database.CanViewPublicContent(accountId);
        }

        /// <summary>
        /// Adds the increment to the stored totals for increment.AccountId. What else happens
        /// depends on the caller: a user caller also gets badge checks against the totals returned
        /// by AccountStatsAdd, and a system caller only updates totals. A caller that is neither a
        /// user nor a system account changes nothing.
        /// </summary>
        public void IncrementStats(Guid feedId, AccountStatsRow increment)
        {
            if (PulseContext.Current.SecurityContext.Account is UserAccount)
            {
                // Keep track of new account badges (for stats that are actually changing)
                AccountStatsRow newStats = _database.AccountStatsAdd(increment);
                awardBadges(feedId, increment.AccountId, newStats, increment);
                return;
            }
            
            if (PulseContext.Current.SecurityContext.Account is SystemAccount)
            {
                _database.AccountStatsAdd(increment);
            }
        }

        /// <summary>
        /// Rebuilds the totals as they were before this increment by subtracting it from the new
        /// totals, then tests each badge for a threshold crossing. Thresholds are 1 for first
        /// follows and 100 for every other counter, so each badge is awarded only on the increment
        /// that crosses its threshold.
        /// </summary>
        public void awardBadges(Guid feedId, Guid accountId, AccountStatsRow newStats, AccountStatsRow increment)
        {
            AccountStatsRow oldStats = newStats - increment;

            awardBadgeIfAchieved(feedId, accountId, Badges.FirstFollowCount, 1, oldStats.TotalFirstFollows, newStats.TotalFirstFollows);
            awardBadgeIfAchieved(feedId, accountId, Badges.PostCount, 100, oldStats.TotalPosts, newStats.TotalPosts);
            awardBadgeIfAchieved(feedId, accountId, Badges.FollowsCount, 100, oldStats.TotalFollows, newStats.TotalFollows);
            awardBadgeIfAchieved(feedId, accountId, Badges.FollowedCount, 100, oldStats.TotalFollowed, newStats.TotalFollowed);
            awardBadgeIfAchieved(feedId, accountId, Badges.LikedCount, 100, oldStats.TotalLiked, newStats.TotalLiked);
            awardBadgeIfAchieved(feedId, accountId, Badges.CommentedCount, 100, oldStats.TotalCommented, newStats.TotalCommented);
            awardBadgeIfAchieved(feedId, accountId, Badges.VotedCount, 100, oldStats.TotalVoted, newStats.TotalVoted);
        }

        private void awardBadgeIfAchieved(Guid feedId, Guid accountId, Guid badgeId, int badgeRequirements, long oldAchievement, long newAchievement)
        {
            // The old value must be below the threshold and the new value at or above it, so a
            // badge is awarded once per crossing. With a threshold of 100, going from 99 to 101
            // awards it, while 100 to 105 or 40 to 60 does not. A negative increment never awards.
            if (oldAchievement < badgeRequirements && newAchievement >= badgeRequirements)
            {
                awardBadge(feedId, accountId, badgeId);
            }
        }

        /// <summary>
        /// Stores the badge row for the account and an activity row posted to the given feed, each
        /// with a fresh id. There is no check here for an existing badge; callers only award on a
        /// crossing.
        /// </summary>
        private void awardBadge(Guid feedId, Guid accountId, Guid badgeId)
        {
            _database.CreateAccountBadge(new AccountBadgeRow(Guid.NewGuid(), accountId, badgeId));
            _database.CreateBadgeRelatedActivity(new BadgeRelatedActivityRow(Guid.NewGuid(), badgeId, 0, accountId, null), new[] { feedId });
        }

        #region Account Methods

        /// <summary>
        /// Inserts a membership row without checking for an existing one, so callers such as
        /// ImportUsers test IsInGroup first.
        /// </summary>
        public void AddAccountToGroup(Account account, Group group)
        {
            _database.CreateGroupMember(new GroupMemberRow(Guid.NewGuid(), group.Id, account.Id));
        }

        public void RemoveAccountFromGroup(Account account, Group group)
        {
            _database.DeleteGroupMember(group.Id, account.Id);
        }

        /// <summary>
        /// Creates the security domain, feed and filters that every new account needs, and returns
        /// the primary filter. The caller must copy that filter's FeedId onto the account row
        /// before inserting the row. account is an object because CreateUser passes a UserRow and
        /// CreateSystem a SystemRow; only user rows get the extra filters and the Favorites view.
        /// </summary>
        private FeedFilterRow createDefaultAccountFeeds(object account, string feedName, string feedDescription, Guid accountId, Guid entityTypeId, Guid? domainSecurityProviderId)
        {
            Guid domainSecurityId = Guid.NewGuid();
            // The new domain security gets the Employees group attached with the value 2. The feed
            // and all of its filters share this domain.
            _database.CreateDomainSecurity(domainSecurityId, domainSecurityProviderId);
            _database.CreateDomainSecurityGroup(Guid.NewGuid(), DatabaseConstants.GroupIds.Employees, 2, domainSecurityId);

            FeedRow feedRow = new FeedRow(Guid.NewGuid(), feedName, domainSecurityId, entityTypeId);
            
            FeedFilterRow primaryFilter, newsFilter, deliveryFilter, readItLaterFilter;
            
            int sequenceNumber = 0;
            // The primary filter has sequence 0 and is the only filter created with the true flag.
            // For systems it carries the system's description; for users it carries an empty one.
            primaryFilter = new FeedFilterRow(Guid.NewGuid(), feedRow.Id, feedName, feedDescription, true, domainSecurityId, sequenceNumber);

            // The feed row is inserted before any filter that refers to feedRow.Id.
            _database.CreateFeed(feedRow);
            _database.CreateFeedFilter(primaryFilter);

            // The extra filters take sequence numbers 1 to 3, after the primary filter. Both
            // UserAccount and UserRow are tested here.
            if (account is UserAccount || account is UserRow)
            {

                sequenceNumber = 1;
                newsFilter = new FeedFilterRow(Guid.NewGuid(), feedRow.Id, feedName, "Top News", false, domainSecurityId, sequenceNumber);
                _database.CreateFeedFilter(newsFilter);

                sequenceNumber = 2;
                deliveryFilter = new FeedFilterRow(Guid.NewGuid(), feedRow.Id, feedName, "Deliveries", false, domainSecurityId, sequenceNumber);
                _database.CreateFeedFilter(deliveryFilter);

                sequenceNumber = 3;
                readItLaterFilter = new FeedFilterRow(Guid.NewGuid(), feedRow.Id, feedName, "Read It Later", false, domainSecurityId, sequenceNumber);
                _database.CreateFeedFilter(readItLaterFilter);

                // The Favorites view is keyed by the account id, not the feed id, and is created
                // only for users.
                _database.CreateFeedView(Guid.NewGuid(), "Favorites", accountId, 2);
            }

            return primaryFilter;
        }

        /// <summary>
        /// Renames a feed and its filters after an account's name changes. Update calls it with
        /// "First Last" for users, and with the name and description for systems.
        /// </summary>
        private void updateDefaultAccountFeedNames(object account, string feedName, string feedDescription, Guid feedId)
        {
            // Relies on GetPrimaryFeedFilter returning a row; a feed without a primary filter
            // fails when .Id is read.
            Guid primaryFilterId = _database.GetPrimaryFeedFilter(feedId).Id;

            _database.UpdateFeedName(feedId, feedName);
            _database.UpdateFeedFilterName(primaryFilterId, feedName, feedDescription);

            if (account is UserAccount || account is UserRow)
            {
                List<FeedFilterRow> filters = _database.ListFeedFilters(feedId);

                foreach (var filter in filters)
                {
                    // Only the top news and deliveries filters are renamed here. Other filters keep
                    // their descriptions.
                    if (filter.FeedType == (int)FeedType.TopNews)
                    {
                        _database.UpdateFeedFilterName(filter.Id, feedName, "Top News");

                    }
                    else if (filter.FeedType == (int)FeedType.Deliveries)
                    {
                        _database.UpdateFeedFilterName(filter.Id, feedName, "Deliveries");
                    }
                }
            }
        }

        public ICollection<Badge> GetBadgesAwarded(Account account)
        {
            return GetBadgesAwarded(account.Id);
        }

        /// <summary>
        /// Converts each badge row for the account into a Badge; an account without badges gives an
        /// empty list.
        /// </summary>
        public ICollection<Badge> GetBadgesAwarded(Guid accountId)
        {
            List<Badge> badgeList = new List<Badge>();

            foreach (BadgeRow row in _database.ListBadgesByAccountId(accountId))
            {
                badgeList.Add(Badge.CreateFrom(row));
            }
            return badgeList;
        }


        #endregion

        #region Group Methods

        /// <summary>
        /// Membership is checked in the database by account id and group id only.
        /// </summary>
        public bool IsInGroup(Account account, Group group)
        {
            return _database.AccountIsInGroup(account.Id, group.Id);
        }

        /// <summary>
        /// For the caller's own account, the answer comes from the security context's
        /// IsAdministrator flag. For any other account it is a live membership check against the
        /// Administrators group.
        /// </summary>
        public bool IsAdministrator(Account account)
        {
            if (account.Id == PulseContext.Current.SecurityContext.Account.Id)
                return PulseContext.Current.SecurityContext.IsAdministrator;

            return IsInGroup(account, GetGroup(DatabaseConstants.GroupIds.Administrators));
        }

        /// <summary>
        /// Counts distinct external users by running the full external read. That read also creates
        /// or updates linked local groups, so this call writes to the database.
        /// </summary>
        public int GetExternalUserGroupUserCount(IAccountProvider source)
        {
            var userInformation = getExternalUserGroupInformation(new IAccountProvider[] {source});
            return userInformation.Count;
        }

        /// <summary>
        /// Makes the group's membership equal to accounts, comparing by account id: missing members
        /// are added and members not listed are removed. For the Administrators group, every listed
        /// account is also put into Employees; removing someone from Administrators leaves their
        /// Employees membership alone. accounts is enumerated several times, so a lazily built
        /// sequence is re-evaluated each time.
        /// </summary>
        public void SetMembers(Group group, IEnumerable<Account> accounts)
        {
            // Snapshot of members taken before any changes. The removal loop works from this
            // snapshot, so members added just above are never removed.
            List<GroupMemberRow> members = _database.ListGroupMembers(group.Id);

            foreach (Account account in accounts)
            {
                if (members.FirstOrDefault(u => u.AccountId == account.Id) == null)
                {
                    GroupMemberRow member = new GroupMemberRow(Guid.NewGuid(), group.Id, account.Id);
                    _database.CreateGroupMember(member);
                }
            }

            foreach (GroupMemberRow member in members)
            {
                if (!accounts.Any(x => x.Id == member.AccountId))
                {
                    _database.DeleteGroupMember(group.Id, member.AccountId);
                }
            }

            if (group.Id == DatabaseConstants.GroupIds.Administrators)
            {
                Group employees = GetGroup(DatabaseConstants.GroupIds.Employees);

                foreach (var account in accounts)
                {
                    if (!IsInGroup(account, employees))
                    {
                        GroupMemberRow member = new GroupMemberRow(Guid.NewGuid(), employees.Id, account.Id);
                        _database.CreateGroupMember(member);
                    }
                }
            }
        }

        /// <summary>
        /// Converts each member row; Account.CreateFrom decides the concrete account type.
        /// </summary>
        public List<Account> ListMembers(Group group)
        {
            var result = new List<Account>();
            
            var list = _database.ListGroupMemberAccounts(group.Id);

            foreach (var i in list)
            { 
                result.Add(Account.CreateFrom(i));
            }

            return result;
        }

        /// <summary>
        /// Wraps a single provider in a list and runs the multi-provider sync.
        /// </summary>
        public void SynchronizeWith(IAccountProvider source, FeedStore feedStore)
        {
            SynchronizeWith(new List<IAccountProvider> {source}, feedStore);
        }

        /// <summary>
        /// Synchronize with a number of external acccount providers
        /// </summary>
        /// <param name="sources"></param>
        /// <param name="feedStore"></param>
        public void SynchronizeWith(IEnumerable<IAccountProvider> sources, FeedStore feedStore)
        {
            // Runs in fixed phases. It reads every source and builds the user-to-groups map,
            // checks the license, and drops linked local groups whose source or external group is
            // gone. It then reconciles each external user's account, profile, manager links and
            // memberships, and finally disables synced accounts that no source returned. The
            // counters only feed the summary trace.
            Stopwatch timer = new Stopwatch();
            timer.Start();

            Diag.Utility.Trace(TraceEventType.Information, 10001, null, null, Resource.TraceIdentitySyncStarting,
                    DateTime.UtcNow.ToShortDateString(),
                    DateTime.UtcNow.ToShortTimeString());

            int newAccountsSynced = 0;
            int updatedAccountsSynced = 0;
            int disabledAccountsSynced = 0;
            int accountGroupsAdded = 0;
            int accountGroupsRemoved = 0;

            // This read already creates and renames linked groups, so those writes happen even if
            // the license check below throws.
            Dictionary<UserInfo, List<GroupRow>> externalUserGroupInformation = getExternalUserGroupInformation(sources);
            // Active users are counted once, before the loop. The limit test below adds
            // newAccountsSynced to this value instead of recounting.
            int activeUsers = GetActiveUserCountTotal();

            var licenseManager = new PulseLicenseManager(_settingsStore);

            // if the license manager is not genuine, throw an exception
            if (!licenseManager.IsGenuine)
            {
                // The sync stops with an exception when the license is not genuine. The message
                // distinguishes an expired serial number from one that was never activated.
                throw licenseManager.IsExpired
                    ? new Exception("Serial number has expired.  Please obtain a new serial number from Nordetra.")
                    : new Exception("Serial number is not activated.  Please activate your serial number.");
            }

            // Remove external groups that no longer exist
            foreach (Group group in ListGroups())
            {
                // The link's key is the external group id, and its AuthenticationProviderId is the
                // source the group came from.
                var idLink = _database.ListGroupLinksForGroup(group.Id).FirstOrDefault(x => x.ExternalSystem == "AccountProvider/Id");
                if (idLink == null)
                {
                    // the group was not linked to an account provider so we know it was created here
                    continue;
                }

                // Providers are matched by Id against this call's sources only. Running with fewer
                // sources than usual therefore deletes the groups linked to the missing providers.
                IAccountProvider accountProvider = sources.FirstOrDefault(x => x.Id == idLink.AuthenticationProviderId);
                if (accountProvider == null)
                {
                    // the account provider no longer exists or is enabled so delete this group link and the group
                    Delete(group);
                }
                else if (idLink.AuthenticationProviderId == accountProvider.Id)
                {
                    // the account provider exists so now see if the group exists in it and delete this local group only if not
                    Nordetra.Identity.Synchronization.GroupInfo externalGroup = accountProvider.GetGroupById(idLink.ExternalSystemKey);
                    if (externalGroup == null)
                    {
                        // the external group no longer exists so delete the group link and then the group
                        Delete(group);
                    }
                }
            }

            //sync account props, roles, groups, etc
            foreach (UserInfo externalUser in externalUserGroupInformation.Keys)
            {
                bool createdUser = false;
                // Existing accounts are found through the "AccountProvider/Id" link that
                // createUser stored, keyed by external id and source id.
                AccountLinkRow accountLink = _database.GetAccountLink("AccountProvider/Id", externalUser.Id, externalUser.Source.Id, true);

                // A new account is allowed when the license has no user limit, or when the active
                // count plus the accounts created or re-enabled so far in this run is within
                // MaxUsers. Only account creation is gated here; re-enabling an existing linked
                // account below is not.
                bool allowAnotherUser = !licenseManager.MaxUsers.HasValue || (activeUsers + newAccountsSynced <= licenseManager.MaxUsers.Value);
                Account pulseAccount;

                // if there is no account link, create an account
                if (accountLink == null && allowAnotherUser)
                {                    
                    try 
                    {
                        // if this account doesn't exist, create it
                        pulseAccount = createUser(externalUser);

                        //sync photo
                        if (externalUser.Source is IPhotoProvider)
                        {
                            // The photo is fetched only for providers that also implement
                            // IPhotoProvider. A null stream means no photo, and the avatar is left
                            // unset.
                            using (Stream stream = ((IPhotoProvider) externalUser.Source).GetPhoto(externalUser))
                            {
                                if (stream != null)
                                {
                                    // While the avatar is stored, the current context is
                                    // temporarily the new account, so SetAccountAvatar sees that
                                    // account as the caller. The finally block restores the
                                    // caller's context even if decoding or storing the image
                                    // throws.
                                    PulseContext old = PulseContext.Current;
                                    try
                                    {
                                        PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(pulseAccount, false), null));

                                        // Only DuplicateUserException is caught below. Any other
                                        // exception, including a failure to decode or cast the
                                        // image, leaves SynchronizeWith.
                                        using (Bitmap bitmap = (Bitmap)Image.FromStream(stream))
                                        {
                                            feedStore.SetAccountAvatar(bitmap, pulseAccount.Id);
                                        }
                                    }
                                    finally
                                    {
                                        PulseContext.SetCurrentContext(old);
                                    }
                                }
                            }
                        }
                    }
                    catch (DuplicateUserException ex)
                    {
                        const TraceEventType traceEventType = TraceEventType.Information;
                        const int eventId = 10003;

                        // A user whose email already belongs to another account is logged and
                        // skipped for the rest of this pass. No profile, manager or group work is
                        // done for that user.
                        Diag.Utility.Trace(traceEventType, eventId, ex, null, "Exception encountered syncing account with username '{0}'. ", externalUser.UserName);
                        continue;
                    }

                    // A creation counts toward the license total through newAccountsSynced and
                    // counts one group addition. createdUser makes the code skip the property
                    // comparison, since createUser has just written those properties.
                    newAccountsSynced++;
                    accountGroupsAdded++;
                    createdUser = true;
                }
                else
                {
                    // Reached only when the license limit blocks a new account. The user is logged
                    // together with the limit and skipped.
                    if (accountLink == null)
                    {
                        // we're sync'ing a new record, but we don't have the license to accept 

                        Diag.Utility.Trace(TraceEventType.Warning, 10009, null, null, "Cannot sync account with username '{0}',  Licensed for {1} users. Change configuration to decrease the number of users, or contact Nordetra for a new license.", externalUser.UserName, licenseManager.MaxUsers);

                        continue;
                    }

                    // GetAccount may return null here. Both that case and a disabled account are
                    // re-enabled, counted as new for the license total, and reloaded so the object
                    // reflects the enabled state.
                    pulseAccount = GetAccount(accountLink.AccountId);

                    // if the account is disabled, update it to enabled
                    if (pulseAccount == null || pulseAccount.Disabled)
                    {
                        EnableAccount(accountLink.AccountId);
                        newAccountsSynced++;

                        pulseAccount = GetAccount(accountLink.AccountId);
                    }
                }

                if (!createdUser)
                {
                    // if this account isn't newly created, then check the properties to see if they changed, and if so update
                    bool bAccountWasUpdatedAtExternalAccountProvider = false;
                    // Linked accounts are assumed to be users; the cast throws for a system
                    // account. UserAccount.Equals, called with a UserInfo argument, decides
                    // whether the profile fields are copied.
                    if (!((UserAccount) pulseAccount).Equals(externalUser))
                    {
                        UserAccount pulseUser = (UserAccount) pulseAccount;

                        pulseUser.FirstName = externalUser.GivenName;
                        // Example: with GivenName and SurName blank and DisplayName "Ops Team",
                        // FirstName becomes "Ops Team" and LastName is set from the blank SurName.
                        // If DisplayName is also blank, the user name is used instead.
                        if (string.IsNullOrWhiteSpace(externalUser.GivenName) && string.IsNullOrWhiteSpace(externalUser.SurName))
                        {
                            //if givenname is empty, probably in weird case with DisplayName or username, and least insane way to split name back into proper fields is per below... 
                            pulseUser.FirstName = !string.IsNullOrWhiteSpace(externalUser.DisplayName) ? externalUser.DisplayName : externalUser.UserName;
                        }


                        pulseUser.LastName = externalUser.SurName;
                        pulseUser.Title = externalUser.Title;
                        pulseUser.Location = externalUser.Location;
                        pulseUser.Phone = externalUser.Phone;
                        pulseUser.Cell = externalUser.CellPhone;
                        pulseUser.EmailAddress = externalUser.EmailAddress;

                        // Update also renames the account's feed and filters to the new "First
                        // Last".
                        Update(pulseUser);

                        bAccountWasUpdatedAtExternalAccountProvider = true;
                    }

                    // see if the account link's key matches - if they sign in with their email address it might create a new
                    // AccountLink record, we want this to update their existing record, so that it does not create more and
                    // more AccountLink records for the same account
                    List<AccountLinkRow> accountLinks = _database.ListAccountLinksForAccount(pulseAccount.Id);
                    AccountLinkRow nameLink = accountLinks.FirstOrDefault(l => l.ExternalSystem == "AccountProvider/Name");

                    if (nameLink != null && nameLink.ExternalSystemKey != externalUser.QualifiedUserName)
                    {
                        // The name link is deleted and re-inserted with the new key instead of
                        // being updated in place. The same row object, and therefore its Id, is
                        // reused.
                        _database.DeleteAccountLink(accountLink.AccountId, nameLink.Id);

                        nameLink.ExternalSystemKey = externalUser.QualifiedUserName;
                        _database.CreateAccountLink(nameLink);

                        bAccountWasUpdatedAtExternalAccountProvider = true;
                    }

                    // An account is counted once as updated, even if both its fields and its name
                    // link changed.
                    if (bAccountWasUpdatedAtExternalAccountProvider)
                    {
                        updatedAccountsSynced++;
                    }
                }

                // Manager Relationship processing after pulse accounts have been created...
                // master list of the relationship information for this external account provider
                IEnumerable<RelationshipInfo> externRelationships = externalUser.Source.GetRelationships(externalUser);

                //only retrieve current manager (RelationshipTypes.Manager) for pulse account, then compare.
                List<Account> manager = GetRelatedAccounts(RelationshipTypes.Manager, pulseAccount.Id);

                //First delete ones that were removed
                foreach (Account m in manager)
                {
                    // A current manager is kept if any of its account-link keys appears among the
                    // users of any external relationship for this user, whatever that
                    // relationship's Id. Otherwise the parent relationship is deleted. Keys are
                    // compared without regard to link type or source.
                    var aLink = _database.ListAccountLinksForAccount(m.Id);
                    if (!aLink.Any(x => externRelationships.Any(y => y.Users.Any(z => x.ExternalSystemKey == z))))
                    {
                        _database.DeleteParentRelationship(m.Id, pulseAccount.Id);
                    }
                }

                //Then create ones that were added
                foreach (string managerId in externRelationships.Where(x => x.Id == "manager").SelectMany(x => x.Users))
                {
                    // A relationship is created only for a manager that already has a local
                    // account linked by external id under the same source. A manager without such
                    // an account is skipped this time.
                    var localManager = GetLinkedAccount("AccountProvider/Id", managerId, externalUser.Source.Id);
                    if (localManager != null)
                    {
                        // The check uses the manager list read before the deletions above, which
                        // keeps duplicate relationship rows from being created.
                        if (!manager.Any(x => x.Id == localManager.Id))
                        {
                            _database.CreateRelationship(new RelationshipRow(Guid.NewGuid(), localManager.Id, pulseAccount.Id, RelationshipTypes.Manager.RelationshipTypeId));
                        }
                    }
                }

                // set the account groups so that they are the same as the external groups
                List<GroupRow> accountGroups = _database.ListGroupsByAccount(pulseAccount.Id);

                // if pulse account is not in the All Users group, add it
                if (accountGroups.FirstOrDefault(g => g.Id == DatabaseConstants.GroupIds.AllUsers) == null)
                {
                    // Every synced account is kept in All Users. accountGroups is not refreshed
                    // after this insert, which has no effect because All Users is excluded from
                    // the removal below.
                    GroupMemberRow member = new GroupMemberRow(Guid.NewGuid(), DatabaseConstants.GroupIds.AllUsers, pulseAccount.Id);
                    _database.CreateGroupMember(member);
                    accountGroupsAdded++;
                }

                // get the external groups our aggregated information says this account is in, and update if the pulse account is not in this group
                foreach (GroupRow group in externalUserGroupInformation[externalUser])
                {
                    // Target groups come from the map built by getExternalUserGroupInformation.
                    // They can include the built-in Employees, Customers and Administrators rows
                    // as well as linked groups.
                    if (accountGroups.FirstOrDefault(g => g.Id == group.Id) == null)
                    {
                        GroupMemberRow member = new GroupMemberRow(Guid.NewGuid(), group.Id, pulseAccount.Id);
                        _database.CreateGroupMember(member);
                        accountGroupsAdded++;
                    }
                }

                // remove account groups that the external account isn't a member of anymore
                foreach (GroupRow accountGroup in accountGroups)
                {
                    // Local non-system groups without an external link are left untouched, so
                    // memberships added by hand survive the sync. System groups and linked groups
                    // are removed when the target list lacks them, except All Users.
                    if (!accountGroup.IsSystem && _database.ListGroupLinksForGroup(accountGroup.Id).Count <= 0)
                        continue;
                    
                    if (externalUserGroupInformation[externalUser].FirstOrDefault(g => g.Id == accountGroup.Id) == null &&
                        accountGroup.Id != DatabaseConstants.GroupIds.AllUsers)
                    {
                        _database.ListGroupMembers(accountGroup.Id);

                        _database.DeleteGroupMember(accountGroup.Id, pulseAccount.Id);
                        accountGroupsRemoved++;
                    }
                }
            } //end foreach externalusers

            // disable or enable pulse accounts that don't have a corresponding external account
            foreach (Account account in ListAccounts())
            {
                // Final pass over every local account, not only the accounts linked to the given
                // sources.
                List<AccountLinkRow> accountLinks = _database.ListAccountLinksForAccount(account.Id);
                // Only accounts that createUser marked with the "sync" source link are ever
                // disabled. Built-in and invited logins carry "invite" instead, so they stay
                // enabled even though their "AccountProvider/Id" key matches no external user.
                bool isUserSync = accountLinks.Any(x => x.ExternalSystem == "AccountProvider/Source" && x.ExternalSystemKey == "sync");

                foreach (AccountLinkRow accountLink in accountLinks)
                {
                    if (accountLink.ExternalSystem == "AccountProvider/Id")
                    {
                        // Matching is by external id alone, across all sources read in this call.
                        if (externalUserGroupInformation.Keys.FirstOrDefault(u => u.Id == accountLink.ExternalSystemKey) == null)
                        {
                            if (!account.Disabled)
                            {
                                // only disable an account if it was synchronized previously
                                // otherwise the system admin probably blocked an account
                                if (isUserSync)
                                {
                                    DisableAccount(account.Id);
                                }

                                // The counter includes every enabled account whose id link is
                                // missing from the read, even those left enabled for lacking the
                                // sync marker. It is incremented once per such link.
                                disabledAccountsSynced++;
                            }
                        }
                    }
                }
            }

            Diag.Utility.Trace(TraceEventType.Information, 10001, null, null, Resource.TraceIdentitySyncSummary, 
                newAccountsSynced,
                updatedAccountsSynced,
                disabledAccountsSynced,
                accountGroupsAdded,
                accountGroupsRemoved);
            
            timer.Stop();

            // The elapsed time is reported split into hours, minutes, seconds and milliseconds.
            Diag.Utility.Trace(TraceEventType.Information, 10001, null, null, Resource.TraceIdentitySyncCompleted,
                timer.Elapsed.Hours, timer.Elapsed.Minutes, timer.Elapsed.Seconds, timer.Elapsed.Milliseconds);

        }

        /// <summary>
        /// Maps an external user onto CreateUser and stores three account links under the source's
        /// id. These are the external id, used later to find the account; the qualified user name;
        /// and the "sync" marker, which lets SynchronizeWith disable the account later. Throws
        /// DuplicateUserException when the email is already in use.
        /// </summary>
        private Account createUser(UserInfo externUser)
        {
            string firstName = externUser.GivenName;
            if (string.IsNullOrWhiteSpace(externUser.GivenName) && string.IsNullOrWhiteSpace(externUser.SurName))
            {
                //if givenname is empty, probably in weird case with DisplayName or username, and least insane way to split name back into proper fields is per below... 
                firstName = !string.IsNullOrWhiteSpace(externUser.DisplayName) ? externUser.DisplayName : externUser.UserName;
            }

            var accountLinkData = new Dictionary<string, string>
                                      {
                                          {"AccountProvider/Id", externUser.Id},
                                          {"AccountProvider/Name", externUser.QualifiedUserName},
                                          {"AccountProvider/Source", "sync"},
                                      };

            return CreateUser(firstName,
                             externUser.SurName,
                             externUser.Title,
                             externUser.Phone,
                             externUser.CellPhone,
                             externUser.Location,
                             externUser.EmailAddress,
                             externUser.Department,
                             accountProviderId: externUser.Source.Id,
                             accountLinkData: accountLinkData);                                                  
        }

        /// <summary>
        /// Builds the map from each external user to the local group rows they should be in,
        /// creating or refreshing linked local groups along the way. Sources that do not implement
        /// ISyncAccountProvider add nothing. A user's list gains Employees, Customers or
        /// Administrators depending on which category lists the external group appears in; an
        /// administrator group adds Employees too. Two sightings share one entry only if the
        /// UserInfo instances compare equal as dictionary keys.
        /// </summary>
        private Dictionary<UserInfo, List<GroupRow>> getExternalUserGroupInformation(IEnumerable<IAccountProvider> sources)
        {
            int externalUsers = 0;

            Stopwatch timer = new Stopwatch();
            timer.Start();

            //sync groups and users
            var externalUserGroupInformation = new Dictionary<UserInfo, List<GroupRow>>();
            //sync groups
            foreach (IAccountProvider source in sources)
            {
                var allGroups = new List<GroupInfo>();

                if (source is ISyncAccountProvider)
                {
                    //get groups
                    //aggregate allGroups from source groups
                    allGroups.AddRange(((ISyncAccountProvider)source).EmployeeGroups.Where(x => !allGroups.Any(y => y.Id == x.Id)));
                    // The customer and administrator lists are appended after the employee list,
                    // skipping ids already present. A group listed as both employee and
                    // administrator is therefore processed once.
                    allGroups.AddRange(((ISyncAccountProvider)source).CustomerGroups.Where(x => !allGroups.Any(y => y.Id == x.Id)));
                    allGroups.AddRange(((ISyncAccountProvider)source).AdministratorGroups.Where(x => !allGroups.Any(y => y.Id == x.Id)));

                    foreach (GroupInfo externalGroup in allGroups)
                    {
                        GroupLinkRow row;
                        Group pulseGroup;

                        //Createpulsegroup
                        GroupRow externalGroupRow = null;
                        // Existing linked groups are found by external id under this source.
                        row = _database.GetGroupLink("AccountProvider/Id", externalGroup.Id, source.Id);
                        
                        if (row == null)
                        {
                            //group is new so create a linked group
                            Retry.SnapshotTransaction(() => 
                                {
                                    // A new group can view public content only if it is an
                                    // employee or administrator group; customer groups are created
                                    // without that flag. The group and both of its links are
                                    // written in one Retry.SnapshotTransaction call.
                                    pulseGroup = CreateGroup(
                                        externalGroup.QualifiedName,
                                        externalGroup.Description,
                                        false,
                                        ((ISyncAccountProvider)source).EmployeeGroups.Any(x => x.Id == externalGroup.Id) ||
                                        ((ISyncAccountProvider)source).AdministratorGroups.Any(x => x.Id == externalGroup.Id)
                                        );

                                    _database.CreateGroupLink(new GroupLinkRow(Guid.NewGuid(), pulseGroup.Id, "AccountProvider/Id", externalGroup.Id, source.Id));
                                    _database.CreateGroupLink(new GroupLinkRow(Guid.NewGuid(), pulseGroup.Id, "AccountProvider/Name", externalGroup.QualifiedName, source.Id));

                                    // The stored row is read back, so the map holds the database's
                                    // version of the group.
                                    externalGroupRow = _database.GetGroup(pulseGroup.Id);
                                });
                        }
                        else
                        {
                            //If Group Exists, update the description or makesystemgroup flag
                            pulseGroup = GetLinkedGroup("AccountProvider/Id", externalGroup.Id.ToString(),
                                                        DatabaseConstants.AuthenticationProviders.Any);

                            // An existing group is fetched through any provider, and only its name
                            // and description are refreshed. Its public-content and system flags
                            // keep their stored values.
                            pulseGroup.Name = externalGroup.QualifiedName;
                            pulseGroup.Description = externalGroup.Description;

                            Update(pulseGroup);
                            externalGroupRow = _database.GetGroup(pulseGroup.Id);

                        }

                        // Incremented once per external group processed; this is the number the
                        // read-summary trace reports.
                        externalUsers++;

                        if (externalGroup != null)
                        {
                            // Members are read from the source for each group, so a user in
                            // several groups is seen several times.
                            IEnumerable<UserInfo> externalMembers = source.GetMembers(externalGroup);

                            //iterate through members of group
                            foreach (UserInfo user in externalMembers)
                            {
                                bool createdUser = false;

                                //update local accountgroup information
                                if (!externalUserGroupInformation.ContainsKey(user))
                                {
                                    // createdUser marks the first time this user is seen in this
                                    // read. The extra group lookups below run only then.
                                    externalUserGroupInformation.Add(user, new List<GroupRow>());
                                    createdUser = true;
                                }

                                //sync groups:  create pulse accounts if necessary, need accounts to set memberships
                                //make sure they are in employees group, or at least customers group

                                if (((ISyncAccountProvider)source).EmployeeGroups.Any(y => y.Id == externalGroup.Id))
                                {
                                    // Each built-in row is added at most once per user, tested by
                                    // id.
                                    if (!externalUserGroupInformation[user].Any(x => x.Id == DatabaseConstants.GroupIds.Employees))
                                        externalUserGroupInformation[user].Add(_database.GetGroup(DatabaseConstants.GroupIds.Employees));
                                }

                                if (((ISyncAccountProvider)source).CustomerGroups.Any(y => y.Id == externalGroup.Id))
                                {
                                    if (!externalUserGroupInformation[user].Any(x => x.Id == DatabaseConstants.GroupIds.Customers))
                                        externalUserGroupInformation[user].Add(_database.GetGroup(DatabaseConstants.GroupIds.Customers));
                                }

                                //IF external group is an admin group, users should also make sure they are admins AND employees.
                                if (((ISyncAccountProvider)source).AdministratorGroups.Any(y => y.Id == externalGroup.Id))
                                {
                                    if (!externalUserGroupInformation[user].Any(x => x.Id == DatabaseConstants.GroupIds.Employees))
                                        externalUserGroupInformation[user].Add(_database.GetGroup(DatabaseConstants.GroupIds.Employees));
                                    if (!externalUserGroupInformation[user].Any(x => x.Id == DatabaseConstants.GroupIds.Administrators))
                                        externalUserGroupInformation[user].Add(_database.GetGroup(DatabaseConstants.GroupIds.Administrators));
                                }

                                // Without EnableGroupSync, a user's list holds only the built-in
                                // category rows. Linked groups are then not targets, and
                                // SynchronizeWith removes existing memberships in them.
                                if (PulseConfiguration.Current.EnableGroupSync)
                                {
                                    //sync extra groups on accounts 
                                    //IAccountProvider::GetGroups
                                    if (createdUser)
                                    {

                                        //User is in externalGroup
                                        //Get XREF groups { x }
                                        List<GroupInfo> externalGroups = source.GetGroups(user).ToList();

                                        //Add Externalgroup as usergroup
                                        if (!externalUserGroupInformation[user].Any(x => x.Id == externalGroupRow.Id))
                                            externalUserGroupInformation[user].Add(externalGroupRow);

                                        // Only the group in which the user was first seen is added
                                        // directly. Further memberships come from GetGroups(user),
                                        // each mapped to a linked local group; a missing group is
                                        // created with both the system and public-content flags
                                        // off.
                                        foreach (GroupInfo memberGroup in externalGroups)
                                        {
                                            //Get xid
                                            Group existingGroup =
                                                GetLinkedGroup("AccountProvider/Id", memberGroup.Id.ToString(),
                                                               DatabaseConstants.AuthenticationProviders.Any);

                                            //Create
                                            if (existingGroup == null)
                                            {
                                                // The group and its two links are created in one
                                                // Retry.SnapshotTransaction call, as for the
                                                // category groups above.
                                                Retry.SnapshotTransaction(() =>
                                                {
                                                    existingGroup = CreateGroup(
                                                        memberGroup.QualifiedName,
                                                        memberGroup.Description, false, false);

                                                    _database.CreateGroupLink(new GroupLinkRow(Guid.NewGuid(), existingGroup.Id,
                                                                                               "AccountProvider/Id", memberGroup.Id, source.Id));
                                                    _database.CreateGroupLink(new GroupLinkRow(Guid.NewGuid(), existingGroup.Id,
                                                                                               "AccountProvider/Name", memberGroup.QualifiedName, source.Id));
                                                });
                                            }

                                            else
                                            {
                                                // An existing group is renamed to the source's
                                                // current qualified name and description.
                                                existingGroup.Name = memberGroup.QualifiedName;
                                                existingGroup.Description = memberGroup.Description;

                                                Update(existingGroup);
                                            }

                                            if (!externalUserGroupInformation.ContainsKey(user))
                                                externalUserGroupInformation.Add(user, new List<GroupRow>());

                                            // Rows are re-read from the database by id before
                                            // being added to the user's list.
                                            if (!externalUserGroupInformation[user].Any(x => x.Id == existingGroup.Id))
                                                externalUserGroupInformation[user].Add(_database.GetGroup(existingGroup.Id));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }

            Diag.Utility.Trace(TraceEventType.Information, 10001, null, null, Resource.TraceIdentitySyncExternalReadSummary, externalUsers);
            Diag.Utility.Trace(TraceEventType.Information, 10001, null, null, Resource.TraceIdentitySyncExternalReadDuration, timer.Elapsed.Hours, timer.Elapsed.Minutes, timer.Elapsed.Seconds, timer.Elapsed.Milliseconds);

            return externalUserGroupInformation;
        }

        /// <summary>
        /// Keeps only user accounts whose SipAddress is set; system accounts never qualify.
        /// </summary>
        public List<Account> ListAccountsWithSipAddress()
        {
            List<Account> accounts = new List<Account>();

            foreach (object rowDT in _database.ListAccounts())
            {
                Account tempAccount = Account.CreateFrom(rowDT);

                // only include accounts that are users and have a sip address
                if (tempAccount is UserAccount && ((UserAccount)tempAccount).SipAddress != null)
                {
                    accounts.Add(tempAccount);
                }
            }
            return accounts;
        }

        /// <summary>
        /// Loads every account row. SynchronizeWith iterates this full list in its disable pass.
        /// </summary>
        public List<Account> ListAccounts()
        {
            var accounts = new List<Account>();
            foreach (object rowDT in _database.ListAccounts())
            {
                Account account = Account.CreateFrom(rowDT);
                accounts.Add(account);
            }
            return accounts;
        }

        /// <summary>
        /// Gets the follower statistics of an account
        /// </summary>
        /// <param name="accountId">Account Id associated with the feed</param>
        /// <param name="ownFeed">Whether the statistics are read for the caller's own feed</param>
        /// <returns>The follower statistics, or null</returns>
        public AccountFollowerStats GetAccountFollowerStats(Guid accountId, bool ownFeed)
        {
            // The ownFeed flag is passed to the database query unchanged. A missing row gives
            // null, not zeroed stats.
            AccountFollowerStatsRow row = _database.GetAccountFollowerStats(accountId, ownFeed);
            if (row == null)
            {
                return null;
            }

            return new AccountFollowerStats(
                row.Updates,
                row.FollowerUsers,
                row.FollowerLists,
                row.FollowingUsers,
                row.FollowingSystems,
                row.FollowingPages,
                row.FollowingPhrases,
                row.FollowingLists);
        }

        /// <summary>
        /// Creates a user and everything it needs in one Retry.SnapshotTransaction call. This
        /// covers the email check, the feeds, the user row, stats, a subscription to its own
        /// primary filter, an optional login, extra account links and forced suggested feeds.
        /// accountProviderId must be set whenever loginUserName or accountLinkData is given,
        /// because both paths read its Value.
        /// </summary>
        public UserAccount CreateUser(string firstName = null, string lastName = null, string title = null, string phone = null, string cell = null, string location = null, string emailAddress = null,
                                      string department = null, string loginUserName = null, string loginPassword = null, string defaultLanguage = null, Guid? accountProviderId = null,
                                      Dictionary<string, string> accountLinkData = null, Guid? accountId = null)
        {
            UserRow user = null;

            Retry.SnapshotTransaction(() => 
                {
                    // A null email skips the duplicate check. Otherwise leading and trailing
                    // spaces are removed before both the check and storage.
                    if (emailAddress != null)
                    {
                        emailAddress = emailAddress.Trim();

                        // The lookup passes null for the include-disabled flag. A clash throws
                        // DuplicateUserException, which SynchronizeWith and ImportUsers catch.
                        if (_database.GetAccountByEmail(emailAddress, null) != null)
                        {
                            throw new DuplicateUserException(string.Format("Cannot create account with email address '{0}' because one already exists.", emailAddress));
                        }
                    }

                    Guid accountGroupId = Guid.Empty; // No longer supported standard groups - deprecated
                    // Each user gets a new element group id. The account id is the caller's when
                    // supplied, otherwise a new one.
                    Guid elementGroupId = Guid.NewGuid();

                    user = new UserRow(accountGroupId, elementGroupId, accountId ?? Guid.NewGuid(), firstName, lastName, title, phone, cell, location, emailAddress, department, false, DateTime.UtcNow, defaultLanguage);
                    
                    // Feed name example: firstName "Ana" and lastName null give "Ana ", because
                    // string concatenation treats null as empty. The feed must exist first because
                    // the user row stores its FeedId.
                    FeedFilterRow defaultPrimaryFilter = createDefaultAccountFeeds(user, firstName + " " + lastName, string.Empty, user.AccountId, DatabaseConstants.EntityTypes.User, null);
                    user.FeedId = defaultPrimaryFilter.FeedId;
                    _database.CreateUser(user);
                    // Every account gets a stats row, which IncrementStats later adds to.
                    _database.CreateAccountStats(Guid.NewGuid(), user.AccountId);

                    // The new user is subscribed to its own primary filter.
                    _database.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), defaultPrimaryFilter.Id, user.AccountId, false));

                    if (loginUserName != null)
                    {
                        var loginId = Guid.NewGuid();

                        // Only the output of PasswordUtility.OneWayEncrypt is stored. The login id
                        // becomes the key of the "AccountProvider/Id" link, which
                        // ValidateInternalLogin resolves back to this account.
                        _database.CreateLogin(loginId, loginUserName, PasswordUtility.OneWayEncrypt(loginPassword));
                        _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), user.AccountId, "AccountProvider/Name", loginUserName, accountProviderId.Value));
                        _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), user.AccountId, "AccountProvider/Id", loginId.ToString(), accountProviderId.Value));
                        _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), user.AccountId, "AccountProvider/Source", "invite", accountProviderId.Value));
                    }

                    if (accountLinkData != null)
                    {
                        foreach (var accountLinkItem in accountLinkData)
                        {
                            // Caller-supplied links are added after the login links without
                            // deduplication, so a key that appears in both produces two rows.
                            _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), user.AccountId, accountLinkItem.Key, accountLinkItem.Value, accountProviderId.Value));
                        }
                    }

                    _database.ForceSuggestedFeedsForAccount(user.AccountId);
                });

            return UserAccount.CreateFrom(user);
        }

        /// <summary>
        /// Adds a login to an existing account under the Builtin provider, with the same three
        /// links CreateUser makes. A null user name does nothing.
        /// </summary>
        public void CreateInternalLogin(Guid accountId, string loginUserName, string loginPassword)
        {
            if (loginUserName != null)
            {
                var loginId = Guid.NewGuid();
                _database.CreateLogin(loginId, loginUserName, PasswordUtility.OneWayEncrypt(loginPassword));
                _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), accountId, "AccountProvider/Name", loginUserName, DatabaseConstants.AuthenticationProviders.Builtin));
                _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), accountId, "AccountProvider/Id", loginId.ToString(), DatabaseConstants.AuthenticationProviders.Builtin));
                _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), accountId, "AccountProvider/Source", "invite", DatabaseConstants.AuthenticationProviders.Builtin));                
            }
        }

        /// <summary>
        /// Replaces the stored hash for the named login. The account links are untouched because
        /// they refer to the login id, not the password.
        /// </summary>
        public void UpdateInternalLogin(string userName, string password)
        {
            _database.UpdateLoginByUserName(userName, PasswordUtility.OneWayEncrypt(password));
        }

        public UserAccount ValidateInternalLogin(string userName, string password)
        {
            // Stored passwords are hashed with PasswordUtility.OneWayEncrypt, and validation gives
            // the login's id, which the account's built-in link carries.
            Guid? loginId = _database.ValidateLogin(userName, PasswordUtility.OneWayEncrypt(password));
            if (!loginId.HasValue)
                return null;

            // Gives null when no account link matches the login id, or when the linked account is
            // not a user, because of the as cast.
            return GetLinkedAccount("AccountProvider/Id", loginId.Value.ToString(), DatabaseConstants.AuthenticationProviders.Builtin) as UserAccount;
        }

        /// <summary>
        /// Enable the account - users with disabled accounts can't login
        /// </summary>
        /// <param name="accountId"></param>
        public void EnableAccount(Guid accountId)
        {
            _database.EnableAccount(accountId);
        }

        /// <summary>
        /// SynchronizeWith calls this only for accounts that carry the sync marker. It re-enables
        /// them through EnableAccount when their external user reappears.
        /// </summary>
        public void DisableAccount(Guid accountId)
        {
            _database.DisableAccount(accountId);
        }

        /// <summary>
        /// Enable the account - users with disabled accounts can't login
        /// </summary>
        /// <param name="account"></param>
        public void EnableAccount(Account account)
        {
            _database.EnableAccount(account.Id);
        }

        public void DisableAccount(Account account)
        {
            _database.DisableAccount(account.Id);
        }

        public List<ExternalSystemLink> ListExternalSystemLinksForAccount(Account account)
        {
            return ListExternalSystemLinksForAccount(account.Id);
        }

        /// <summary>
        /// Copies every link row for the account, keeping the provider id each link was stored
        /// with.
        /// </summary>
        public List<ExternalSystemLink> ListExternalSystemLinksForAccount(Guid accountId)
        {
            var list = new List<ExternalSystemLink>();

            foreach (AccountLinkRow link in _database.ListAccountLinksForAccount(accountId))
            {
                list.Add(new ExternalSystemLink(link.ExternalSystem, link.ExternalSystemKey, link.AuthenticationProviderId));
            }

            return list;
        }

        /// <summary>
        /// return true, if the account search returns results on the given AccountProvider that also has the 
        /// syncaccountprovider named implementation for getting external user information into pulse...
        /// so then the user info would sync if the sync option is turned on for the passed in account...
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public bool AccountIsSyncronized(Account account)
        {
            //for this account, check if the account provider is a super auth interface
            var links = ListExternalSystemLinksForAccount(account);
            // Only the first link's provider is consulted. The account counts as synchronized if
            // the settings list that provider with SupportsAccountSync; an account with no links
            // never does.
            if (links.Any())
            {
                Guid authenticationProviderId = links.First().AuthenticationProviderId;

                return _settingsStore.GetSettings().AuthenticationProviders.Any(x => x.Id == authenticationProviderId && x.SupportsAccountSync);
            }
            return false;
        }

        /// <summary>
        /// A null searchText returns an empty list and rowsTotal 0 without querying. The search
        /// runs relative to the caller's account. Anonymous accounts are dropped after the query,
        /// but rowsTotal stays the database's count.
        /// </summary>
        public List<UserAccount> FindUsers(string searchText, out int rowsTotal, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
        {
            List<UserAccount> accounts = new List<UserAccount>();
            rowsTotal = 0;

            if (searchText != null)
            {
                List<UserRow> users = _database.FindUsers(PulseContext.Current.SecurityContext.Account.Id, searchText, out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);

                foreach (var rowDT in users)
                {
                    UserAccount tempAccount = UserAccount.CreateFrom(rowDT);
                    if (!tempAccount.IsAnonymous)
                    {
                        // Settings are attached to search results here; ListUsers does not fill
                        // them.
                        tempAccount.Settings = UserSettings.CreateFrom(rowDT);
                        accounts.Add(tempAccount);
                     }
                }
            }
            return accounts;
        }

        public void UpdateUserCustomApps(UserAccount account, string customApps)
        {
                _database.UpdateUserCustomApps(account.Id, customApps);
        }

        public string GetUserCustomApps(UserAccount account)
        {
            return _database.GetUserCustomApps(account.Id);
        }

        /// <summary>
        /// Chooses the database query by view; FollowedByMe and Near use the caller's account. A
        /// view with no case gives an empty list with rowsTotal 0. Paging values pass through
        /// unchanged.
        /// </summary>
        public List<UserAccount> ListUsers(out int rowsTotal, EntityListViewType view = EntityListViewType.All, bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
        {
            List<UserAccount> accounts = new List<UserAccount>();
            rowsTotal = 0;

            List<UserRow> rows = null;
            switch (view)
            {
                case EntityListViewType.All:
                    rows = _database.ListUsersAll(out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);
                    break;

                case EntityListViewType.FollowedByMe:
                    rows = _database.ListUsersByFollowedByMe(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);
                    break;

                case EntityListViewType.MostActive:
                    rows = _database.ListUsersByMostActive(out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);
                    break;

                case EntityListViewType.MostFollowed:
                    rows = _database.ListUsersByMostFollowed(out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);
                    break;

                case EntityListViewType.New:
                    rows = _database.ListUsersByNew(out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);
                    break;

                case EntityListViewType.Near:
                    rows = _database.ListUserByLocationByAccountId(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, excludeUnregistered, includeCustomers, includeDisabledUser, pagingSize, currentPage);
                    break;

                default:
                    rows = null;
                    break;
            }

            if (rows != null)
            {
                foreach (var rowDT in rows)
                {
                    accounts.Add(UserAccount.CreateFrom(rowDT));
                }
            }
            return accounts;
        }

        /// <summary>
        /// SynchronizeWith uses this count as the base for its license limit.
        /// </summary>
        public int GetActiveUserCountTotal()
        {
            return _database.GetActiveUserCountTotal();
        }

        /// <summary>
        /// Same pattern as FindUsers: null search text gives an empty list without querying, and
        /// other text is searched relative to the caller.
        /// </summary>
        public List<SystemAccount> FindSystems(string searchText, out int rowsTotal, int? pagingSize = null, int? currentPage = null)
        {
            List<SystemAccount> accounts = new List<SystemAccount>();
            rowsTotal = 0;

            if (searchText != null)
            {
                var rows = _database.FindSystems(PulseContext.Current.SecurityContext.Account.Id, searchText, out rowsTotal, pagingSize, currentPage);
                foreach (SystemRow rowDT in rows)
                {
                    accounts.Add(SystemAccount.CreateFrom(rowDT));
                }
            }

            return accounts;
        }

        /// <summary>
        /// Same pattern as ListUsers, for systems, without a Near view.
        /// </summary>
        public List<SystemAccount> ListSystems(out int rowsTotal, EntityListViewType view = EntityListViewType.All, int? pagingSize = null, int? currentPage = null, bool ignoreSecurity = false)
        {
            rowsTotal = 0;
            List<SystemAccount> accounts = new List<SystemAccount>();

            List<SystemRow> rows = null;
            switch (view)
            {
                case EntityListViewType.All:
                    rows = _database.ListSystemsAll(out rowsTotal, pagingSize, currentPage);
                    break;

                case EntityListViewType.FollowedByMe:
                    rows = _database.ListSystemsByFollowedByMe(PulseContext.Current.SecurityContext.Account.Id, out rowsTotal, pagingSize, currentPage);
                    break;

                case EntityListViewType.MostActive:
                    rows = _database.ListSystemsByMostActive(out rowsTotal, pagingSize, currentPage);
                    break;

                case EntityListViewType.MostFollowed:
                    rows = _database.ListSystemsByMostFollowed(out rowsTotal, pagingSize, currentPage);
                    break;

                case EntityListViewType.New:
                    rows = _database.ListSystemsByNew(out rowsTotal, pagingSize, currentPage);
                    break;

                default:
                    rows = null;
                    break;
            }

            if (rows != null)
            {
                foreach (var rowDT in rows)
                {
                    accounts.Add(SystemAccount.CreateFrom(rowDT));
                }
            }

           return accounts;
        }

        /// <summary>
        /// Only members of the Administrators group may create systems. This is a membership check;
        /// the security-context flag used by IsAdministrator is not consulted.
        /// </summary>
        public bool CanCreateSystems()
        {
            return IsInGroup(PulseContext.Current.SecurityContext.Account, GetGroup(DatabaseConstants.GroupIds.Administrators));
        }

        /// <summary>
        /// Checks permission, a non-blank name and a unique name before writing anything. It then
        /// creates the feed set, the system row and stats in one Retry.SnapshotTransaction call.
        /// Caller-supplied accountId and systemId are used as given; otherwise new ids are
        /// generated.
        /// </summary>
        public SystemAccount CreateSystem(string name, string description, bool isBrowsable = true, Guid? domainSecurityProviderId = null, Guid? accountId = null, Guid? systemId = null, bool announce = true)
        {
            if (!CanCreateSystems())
            {
                throw new ForbiddenPulseException();
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }

            // Relies on GetSystemByName returning null when no system has this name.
            if (GetSystemByName(name) != null)
            {
                throw new DuplicateActionPulseException("A system with the same name already exists.  The system name must be unique.");
            }

            if (!accountId.HasValue)
                accountId = Guid.NewGuid();

            if (!systemId.HasValue)
                systemId = Guid.NewGuid();

            SystemRow system = null;

            Retry.SnapshotTransaction(() =>
            {
                system = new SystemRow(Guid.Empty, systemId.Value, accountId.Value, name, description, DateTime.UtcNow, false, false);
                // The system's feed uses domainSecurityProviderId when one is given, and its
                // primary filter carries the description.
                FeedFilterRow defaultPrimaryFilter = createDefaultAccountFeeds(system, name, description, system.AccountId, DatabaseConstants.EntityTypes.System, domainSecurityProviderId);
                system.FeedId = defaultPrimaryFilter.FeedId;
                _database.CreateSystem(system);
                _database.CreateAccountStats(Guid.NewGuid(), system.AccountId);

                // The announcement is an activity by the caller, posted to the caller's own feed
                // filter, so PulseContext.Current.FeedContext must be set when announce is true.
                if (announce)
                {
                    _database.CreateAccountRelatedActivity(
                        new AccountRelatedActivityRow(System.Guid.NewGuid(), system.AccountId, null, 2, PulseContext.Current.SecurityContext.Account.Id, null),
                        new[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                }
            });

            return SystemAccount.CreateFrom(system);
        }
        
        /// <summary>
        /// Writes back a user or system and renames its feed to match. The anonymous account cannot
        /// be updated, and account types other than user and system are ignored.
        /// </summary>
        public void Update(Account account)
        {
            if (account.Id == DatabaseConstants.AccountIds.Anonymous)
            {
                throw new NotSupportedException();
            }

            if (account is UserAccount)
            {
                var user = (UserAccount)account;

                // Every user column is overwritten from the object, so fields left unset on the
                // object are stored as null. AllowImpersonation is sent as null when Settings is
                // null.
                _database.UpdateUser(new UserRow(
                        user.FeedId,
                        Guid.Empty,
                        user.Id,
                        user.FirstName,
                        user.LastName,
                        user.Title,
                        user.Phone,
                        user.Cell,
                        user.Location,
                        user.EmailAddress,
                        user.Department,
                        user.Disabled,
                        user.CreatedUtc,
                        user.DefaultLanguage,
                        user.Settings == null
                            ? (bool?) null
                            : user.Settings.AllowImpersonation));

                // The feed name is rebuilt as "First Last" on every update, even if neither name
                // changed.
                updateDefaultAccountFeedNames(user, user.FirstName + " " + user.LastName, string.Empty, user.FeedId);
            }
            else if (account is SystemAccount)
            {
                var system = (SystemAccount)account;

                if (string.IsNullOrWhiteSpace(system.Name))
                    throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));

                _database.UpdateSystem(new SystemRow(system.FeedId, Guid.Empty, system.Id, system.Name, system.Description, system.CreatedUtc, system.RequireSigning, false));
                // Systems keep their feed and primary filter named after the system's name and
                // description.
                updateDefaultAccountFeedNames(system, system.Name, system.Description, system.FeedId);
            }
        }

        /// <summary>
        /// All group fields are written, including the system and public-content flags, so the
        /// group object should start from a loaded group.
        /// </summary>
        public void Update(Group group)
        {
            GroupRow row = new GroupRow(group.Id, group.Name, group.Description, group.SystemGroup, group.CanViewPublicContent);
            _database.UpdateGroup(row);
        }

        /// <summary>
        /// Deletes an account.  For systems, deletes all pages first, and the system itself.
        /// For users, deletes the login row to avoid a constraint problem.
        /// </summary>
        /// <param name="account">The account to delete</param>
        /// <param name="feedStore">The feed store - used to delete the system pages first</param>
        public void Delete(Account account, FeedStore feedStore)
        {
            // Accounts that are neither systems nor users skip both permission checks and are
            // deleted directly.
            if (account.Id == DatabaseConstants.AccountIds.Anonymous)
            {
                throw new NotSupportedException();
            }

            if (account is SystemAccount)
            {
                // Owner access to the system is required before anything is removed.
                if (!feedStore.CanAccess(AccessLevel.Owner, account, null))
                {
                    throw new ForbiddenPulseException();
                }

                //delete all child pages
                List<IFeed> children = feedStore.ListFeedChildren(feedStore.GetFeed(account.FeedId), null);

                // Only children that resolve to a PageSummary are deleted here; other child feeds
                // are not touched in this loop.
                foreach (IFeed child in children)
                {
                    IHasFeed feedItem = feedStore.GetStreamByFeed(child.FeedId);

                    if (feedItem is PageSummary)
                    {
                        feedStore.DeletePage(((PageSummary)feedItem).Id);
                    }
                }
                
            }
            else if (account is UserAccount)
            {
                if (!PulseContext.Current.SecurityContext.IsAdministrator)
                {
                    throw new ForbiddenPulseException();
                }
                
                // The login lookup and deletion run in their own Retry.SnapshotTransaction call,
                // separate from DeleteAccount below.
                Retry.SnapshotTransaction(
                    () => {
                                LoginRow login = _database.GetLoginByAccountId(account.Id);

                                if (login != null)
                                    _database.DeleteLogin(login.LoginId);
                          });
            }

            _database.DeleteAccount(account.Id);
        }

        /// <summary>
        /// Returns null for an unknown id and for any row type other than user or system.
        /// ignoreDeleted is passed through unchanged.
        /// </summary>
        public Account GetAccount(Guid accountId, bool? ignoreDeleted = null)
        {
            object row = _database.GetAccount(accountId, ignoreDeleted);

            if (row is UserRow)
            {
                return UserAccount.CreateFrom((UserRow)row);
            }
            
            if (row is SystemRow)
            {
                return SystemAccount.CreateFrom((SystemRow)row);
            }

            return null;
        }

        /// <summary>
        /// Rows that are not users give null, so a system account never matches an email lookup.
        /// </summary>
        public UserAccount GetAccountByEmail(string emailAddress, bool? includeDisabled = null)
        {
            object row = _database.GetAccountByEmail(emailAddress, includeDisabled);
            if (row is UserRow)
            {
                return UserAccount.CreateFrom((UserRow)row);
            }

            return null;
        }

        public UserAccount GetAccountByLogin(string login)
        {
            object row = _database.GetAccountByLogin(login);
            if (row is UserRow)
            {
                return UserAccount.CreateFrom((UserRow) row);
            }

            return null;
        }

        public SystemAccount GetSystemByName(string name)
        {
            return SystemAccount.CreateFrom(_database.GetSystemByName(name));
        }

        /// <summary>
        /// Returns null for an unknown invite code. The account is returned whether or not the
        /// invite was accepted.
        /// </summary>
        public Account GetAccountByInviteCode(string code)
        {
            var i = _database.GetInviteByKey(code);
            if (i != null)
                return GetAccount(i.UserId);

            return null;
        }

        /// <summary>
        /// Marks the invite accepted and returns its account, or returns null and changes nothing
        /// when the code is unknown. Accepting the same invite twice is not checked here.
        /// </summary>
        public Account AcceptInvite(string code)
        {
            var i = _database.GetInviteByKey(code);
            if (i != null)
                _database.AcceptInvite(i.Id);
            else
                return null;

            return GetAccount(i.UserId);
        }

        public void DeleteInvite(Guid id)
        {
            _database.DeleteInvite(id);
        }

        private void canAddUsers(int newUserCount)
        {
        }

        /// <summary>
        /// Every address is validated before any account is created, so one malformed address stops
        /// the whole batch. Each address then gets a user created from the email alone, an invite
        /// row holding its own register code, the requested group memberships and a queued HTML
        /// invitation.
        /// </summary>
        public void InviteUsers(string[] emailAddresses, string customMessage, Guid[] groupIds = null)
        {
            canAddUsers(emailAddresses.Length);

            // Sending is checked up front, so no accounts are created when mail cannot go out.
            if (!_mailStore.CanSendNotificationEmail)
            {
                throw new ValidationPulseException("Cannot send mail.  Please make sure Pulse is configured to use your SMTP server, and a notification email address has been specified.");
            }

            //validate addresses
            foreach (string emailAddress in emailAddresses)
            {
                try
                {
                    // The MailAddress constructor serves only as a format check. Its exception
                    // becomes a ValidationPulseException naming the address.
                    MailAddress addr = new MailAddress(emailAddress);
                }
                catch (Exception)
                {
                    throw new ValidationPulseException("Email address " + emailAddress + " is not valid.");
                }
            }

            Settings settings = _settingsStore.GetSettings();
            // The caller's display name and both templates are read once and reused for every
            // message.
            string fromDisplayName = PulseContext.Current.SecurityContext.Account.DisplayName;
            DynamicTemplate subjectTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "subject");
            DynamicTemplate registerBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "registerBody");

            foreach (string emailAddress in emailAddresses)
            {
                // Each address gets its own register code, so each invite row stores its own key.
                string registerCode = Guid.NewGuid().ToString();
                // Each address is handled in its own Retry.SnapshotTransaction call. Addresses
                // earlier in the array keep their accounts if a later one fails, for example with
                // DuplicateUserException for an address that is already registered.
                Retry.SnapshotTransaction(() =>
                {
                    //  Create the user account to deliver resource and bind the registration code.
                    var user = CreateUser(emailAddress: emailAddress);

                    _database.CreateInvite(Guid.NewGuid(), emailAddress, registerCode, PulseContext.Current.SecurityContext.Account.Id, user.Id);

                    //  Add group memberships
                    var hasPrimary = false;
                    if (groupIds != null)
                    {
                        foreach (Guid g in groupIds)
                        {
                            var group = _database.GetGroup(g);
                            // A group that can view public content marks the user as primary,
                            // which also puts them in Employees below. GetGroup must find every id
                            // passed in.
                            if (group.CanViewPublicContent)
                                hasPrimary = true;

                            _database.CreateGroupMember(new GroupMemberRow(Guid.NewGuid(), g, user.Id));
                        }
                    }

                    //  Always add to employees if they are in primary.
                    if (hasPrimary && !groupIds.Contains(DatabaseConstants.GroupIds.Employees))
                        _database.CreateGroupMember(new GroupMemberRow(Guid.NewGuid(), DatabaseConstants.GroupIds.Employees, user.Id));
                });

                // customMessage is HTML-encoded because the body is sent as HTML. The register
                // code is the key stored on the invite row, which ResendInvite reads back as
                // invite.Key.
                Dictionary<string, string> tokens = new Dictionary<string, string>
                                                                {
                                                                    {"Site-Url", settings.SiteUrl},
                                                                    {"CustomMessage", HttpUtility.HtmlEncode(customMessage)},
                                                                    {"Author-DisplayName", fromDisplayName},
                                                                    {"RegisterCode", registerCode}
                                                                };

                MailMessage message = new MailMessage(settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(),
                                                      new MailAddress(emailAddress));
                message.Subject = subjectTemplate.ApplyTemplate(tokens, null);
                message.Body = registerBodyTemplate.ApplyTemplate(tokens, null);
                message.IsBodyHtml = true;
                // Setting X-Auto-Response-Suppress to All asks the receiving mail system not to
                // send automatic replies such as out-of-office notices.
                message.Headers["X-Auto-Response-Suppress"] = "All";
                // The message is handed to the mail store's queue rather than sent directly.
                _mailStore.QueueMailMessage(message);
            }
        }

        /// <summary>
        /// Makes the account's links equal to links, matching on external system and key only. A
        /// link that differs from a stored one only in provider id is neither added nor removed.
        /// links is enumerated once per stored row.
        /// </summary>
        public void SetExternalSystemLinksForAccount(Guid accountId, IEnumerable<ExternalSystemLink> links)
        {
            List<AccountLinkRow> accountLinks = _database.ListAccountLinksForAccount(accountId);

            foreach (var link in links)
            {
                if (accountLinks.FirstOrDefault(x => x.ExternalSystemKey == link.Key && x.ExternalSystem == link.ExternalSystem) == null)
                {
                    _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), accountId, link.ExternalSystem, link.Key, link.AuthenticationProviderId));                     
                }
            }

            foreach (var row in accountLinks)
            {
                if (links.FirstOrDefault(x => x.Key == row.ExternalSystemKey && x.ExternalSystem == row.ExternalSystem) == null)
                {
                    _database.DeleteAccountLink(accountId, row.Id);
                }
            }
        }

        /// <summary>
        /// Group counterpart of the account version, except that matching also includes the
        /// provider id, so the same key under another provider counts as a different link.
        /// </summary>
        public void SetExternalSystemLinksForGroup(Guid groupId, IEnumerable<ExternalSystemLink> links)
        {
            List<GroupLinkRow> groupLinks = _database.ListGroupLinksForGroup(groupId);

            foreach (var link in links)
            {
                if (groupLinks.FirstOrDefault(x => x.ExternalSystemKey == link.Key && x.ExternalSystem == link.ExternalSystem && x.AuthenticationProviderId == link.AuthenticationProviderId) == null)
                {
                    _database.CreateGroupLink(new GroupLinkRow(Guid.NewGuid(), groupId, link.ExternalSystem, link.Key, link.AuthenticationProviderId));
                }
            }

            foreach (GroupLinkRow row in groupLinks)
            {
                if (links.FirstOrDefault(x => x.Key == row.ExternalSystemKey && x.ExternalSystem == row.ExternalSystem && x.AuthenticationProviderId == row.AuthenticationProviderId) == null)
                {
                    _database.DeleteGroupLink(groupId, row.Id);
                }
            }
        }

        public List<ExternalSystemLink> ListExternalSystemLinksForGroup(Guid groupId)
        {
            var links = new List<ExternalSystemLink>();

            List<GroupLinkRow> accounts = _database.ListGroupLinksForGroup(groupId);

            foreach (GroupLinkRow row in accounts)
            {
                links.Add(new ExternalSystemLink(row.ExternalSystem, row.ExternalSystemKey, row.AuthenticationProviderId));
            }

            return links;
        }

        /// <summary>
        /// Returns null when no link matches the external system, key and provider id, or when the
        /// linked row is neither a user nor a system.
        /// </summary>
        public Account GetLinkedAccount(string externalSystem, string key, Guid accountProviderId)
        {
            AccountLinkRow link = _database.GetAccountLink(externalSystem, key, accountProviderId);
            if (link != null)
            {
                return GetAccount(link.AccountId);
            }

            return null;
        }

        #endregion

        #region Group Methods

        /// <summary>
        /// Null search text returns an empty list without querying. The three flags pass through to
        /// the database unchanged.
        /// </summary>
        public List<Group> FindGroups(string searchText, bool? includeCustomers = null, bool? includeAllUsers = null, bool? includeAnonymous = null)
        {
            var list = new List<Group>();

            if (searchText != null)
            {
                foreach (GroupRow row in _database.FindGroups(searchText, includeCustomers, includeAllUsers, includeAnonymous))
                {
                    list.Add(Group.CreateFrom(row));
                }
            }

            return list;
        }

        public List<Group> ListGroups()
        {
            var list = new List<Group>();

            foreach (GroupRow row in _database.ListGroups())
            {
                list.Add(Group.CreateFrom(row));
            }

            return list;
        }

        public List<Group> ListGroupsByAccount(Account account)
        {
            var list = new List<Group>();

            foreach (GroupRow row in _database.ListGroupsByAccount(account.Id))
            {
                list.Add(Group.CreateFrom(row));
            }

            return list;
        }

        /// <summary>
        /// Validates the name, then relies on the database to reject duplicates: a
        /// DuplicateKeyException becomes a DuplicateActionPulseException with a readable message.
        /// By default, new groups are not system groups and can view public content.
        /// </summary>
        public Group CreateGroup(string name, string description, bool systemGroup = false, bool canViewPublicContent = true)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }

            GroupRow row = new GroupRow(Guid.NewGuid(), name, description, systemGroup, canViewPublicContent);

            try
            {
                _database.CreateGroup(row);
            }
            catch (DuplicateKeyException)
            {
                throw new DuplicateActionPulseException("A group with the name \"" + name + "\" already exists.  The group name must be unique.");
            }

            return Group.CreateFrom(row);
        }

        /// <summary>
        /// SynchronizeWith calls this for linked groups whose source or external group is gone.
        /// </summary>
        public void Delete(Group group)
        {
            _database.DeleteGroup(group.Id);
        }

        public Group GetGroup(Guid groupId)
        {
            GroupRow row = _database.GetGroup(groupId);
            return Group.CreateFrom(row);
        }

        /// <summary>
        /// ImportUsers relies on this returning null for an unknown name.
        /// </summary>
        public Group GetGroupByName(string name)
        {
            GroupRow row = _database.GetGroupByName(name);
            return Group.CreateFrom(row);
        }

        /// <summary>
        /// Returns null when no link matches. SynchronizeWith's group read passes
        /// AuthenticationProviders.Any as the provider.
        /// </summary>
        public Group GetLinkedGroup(string externalSystem, string key, Guid authenticationProviderId)
        {
            GroupLinkRow link = _database.GetGroupLink(externalSystem, key, authenticationProviderId);
            if (link != null)
            {
                return GetGroup(link.GroupId);
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Returns the single sync task, or null if there is none. Two or more tasks throw
        /// NotSupportedException with the count instead of picking one.
        /// </summary>
        private Task getTask()
        {
            var tasks = _scheduler.GetTasks(AccountSyncTaskCategory);

            if (tasks.Count() > 1)
                throw new NotSupportedException(string.Format("Too many sync tasks in database.  Expected at most 1, found {0}", tasks.Count()));

            return tasks.SingleOrDefault();
        }

        /// <summary>
        /// True when at least one task exists in the sync category.
        /// </summary>
        public bool SyncEnabled
        {
            get { return _scheduler.GetTasks(AccountSyncTaskCategory).Any(); }
        }

        /// <summary>
        /// Gets the account sync task period
        /// </summary>
        public TimeSpan SyncTaskPeriod
        {
            // A stored task's period takes precedence over the field, so the getter reports the
            // period the scheduler holds.
            get
            {
                Task task = getTask();

                if (task != null)
                {
                    return task.Period;
                }

                return _syncTaskPeriod;
            }
            // The field is always updated, so a period set before the task exists is the one
            // EnableSyncTask schedules with. An existing task is also updated in the scheduler.
            set
            {
                _syncTaskPeriod = value;
                
                Task task = getTask();

                if (task != null)
                {
                    task.Period = _syncTaskPeriod;
                    _scheduler.UpdateTaskPeriod(task.Id, task.Period);
                }
            }
        }
        

        /// <summary>
        /// Enabling when a task already exists, or disabling when none exists, does nothing. A new
        /// task starts now and runs with SyncTaskPeriod; disabling unschedules the single task
        /// found.
        /// </summary>
        public void EnableSyncTask(bool enable)
        {
            Task task = getTask();

            if (enable)
            {
                if (task == null)
                {
                    task = new Task(Guid.NewGuid(), "Run account sync", AccountSyncTaskCategory, DateTime.UtcNow, SyncTaskPeriod, true);
                    _scheduler.Schedule(task);
                }
            }
            else
            {
                if (task != null)
                {
                    _scheduler.Unschedule(task);
                }
            }
        }

        /// <summary>
        /// Needs an existing sync task, since task.Id is read without a null check. Returns null
        /// when no successful run is recorded.
        /// </summary>
        public DateTime? GetLastSyncCompletedTime()
        {
            Task task = getTask();

            TaskRun run = _scheduler.GetLastSuccessfulRun(task.Id);
            if (run != null)
            {
                return run.TimeCompleted;
            }

            return null;
        }

        /// <summary>
        /// The direction picks the query. Child uses ListRelatedAccountsByParent with accountId as
        /// the parent, Parent uses ListRelatedAccountsByChild with it as the child, and Mututal
        /// uses ListRelatedAccountsByAccount. Any other direction gives an empty list.
        /// </summary>
        public List<Account> GetRelatedAccounts(RelationshipType type, Guid accountId)
        {
            var accounts = new List<Account>();

            if (type.Direction == RelationshipDirection.Child)
            {
                foreach (var rowDT in _database.ListRelatedAccountsByParent(accountId, type.RelationshipTypeId))
                {
                    accounts.Add(Account.CreateFrom(rowDT));
                }
            }
            else if (type.Direction == RelationshipDirection.Parent)
            {
                foreach (var rowDT in _database.ListRelatedAccountsByChild(accountId, type.RelationshipTypeId))
                {
                    accounts.Add(Account.CreateFrom(rowDT));
                }
            }
            else if (type.Direction == RelationshipDirection.Mututal)
            {
                foreach (var rowDT in _database.ListRelatedAccountsByAccount(accountId, type.RelationshipTypeId))
                {
                    accounts.Add(Account.CreateFrom(rowDT));
                }
            }
            return accounts;
        }

        public List<Account> GetRelatedAccounts(RelationshipType type, Account account)
        {
            return GetRelatedAccounts(type, account.Id);
        }

        /// <summary>
        /// Builds a chain from the highest reachable manager down to the account, with the
        /// account's direct reports as the bottom level. Only the first manager returned at each
        /// level is followed. For example, if A reports to B, B reports to C and C has no manager,
        /// the root is C, whose only report is B, whose only report is A, which holds A's direct
        /// reports.
        /// </summary>
        public OrgChart GetOrgChart(Account account)
        {
            // build the chart from the bottom to the top
            OrgChartItem currentItem = new OrgChartItem(account);
            
            // track all the directreports built so far
            HashSet<Guid> currentChart = new HashSet<Guid>();
            // Direct report ids go into currentChart, and the first repeated id ends the list.
            foreach (Account dr in GetRelatedAccounts(RelationshipTypes.DirectReport, account))
            {
                if (currentChart.Contains(dr.Id))
                {
                    break;
                }
                currentChart.Add(dr.Id);

                currentItem.DirectReports.Add(new OrgChartItem(dr));
            }

            // now build the next layer up if there is one
            // if this current item has been added to the chart, we can't successfully build the next layer
            // up so just return
            Account manager;
            // The walk stops when no manager is found or when the manager's id is already in
            // currentChart. This prevents an endless loop through a reporting cycle.
            while ((manager = GetRelatedAccounts(RelationshipTypes.Manager, currentItem.Account).FirstOrDefault()) != null)
            {
                OrgChartItem parentOrgItem = new OrgChartItem(manager);

                // make sure there is no loop (ring) to get here - then create a linked list back up from the bottom
                if (currentChart.Contains(parentOrgItem.Account.Id))
                {
                    break;
                }

                // remember this manager is part of the org chart already, and add it to the chart
                currentChart.Add(parentOrgItem.Account.Id);

                parentOrgItem.DirectReports.Add(currentItem);
                currentItem = parentOrgItem;
            }

            return new OrgChart(currentItem);
        }

        /// <summary>
        /// Only user accounts have a language; for any other account this does nothing. The full
        /// Update also rewrites the user's other fields and feed names.
        /// </summary>
        public void SaveLanguageSetting(Account account, string language)
        {
            if (account is UserAccount)
            {
                var userAccount = (UserAccount) account;

                userAccount.DefaultLanguage = language;
                Update(userAccount);
            }
        }

        public void SaveNotificationSetting(Account account, bool disabled, bool answerDisabled, bool commentDisabled, bool likeDisabled, bool subscribeDisabled, bool postDisabled, bool mentionDisabled, bool askDisabled, bool inviteDisabled, bool dailyDigestDisabled, bool taskDisabled, bool directMessageDisabled)
        {
            SaveNotificationSetting(account.Id, disabled, answerDisabled, commentDisabled, likeDisabled, subscribeDisabled, postDisabled, mentionDisabled, askDisabled, inviteDisabled, dailyDigestDisabled, taskDisabled, directMessageDisabled);
        }

        /// <summary>
        /// Creates the account's notification setting row if none exists, otherwise overwrites
        /// every flag, so each call leaves exactly the given values stored.
        /// </summary>
        public void SaveNotificationSetting(Guid accountId, bool disabled, bool answerDisabled, bool commentDisabled, bool likeDisabled, bool subscribeDisabled, bool postDisabled, bool mentionDisabled, bool askDisabled, bool inviteDisabled, bool dailyDigestDisabled, bool taskDisabled, bool directMessageDisabled)
        {
            NotificationSetting setting = GetNotificationSettingByAccountId(accountId);
            if (setting == null)
            {
                createNotificationSetting(accountId, disabled, answerDisabled, commentDisabled, likeDisabled, subscribeDisabled, postDisabled, mentionDisabled, askDisabled, inviteDisabled, dailyDigestDisabled, taskDisabled, directMessageDisabled);
            }
            else
            {
                setting.Disabled = disabled;
                setting.AnswerDisabled = answerDisabled;
                setting.CommentDisabled = commentDisabled;
                setting.LikeDisabled = likeDisabled;
                setting.SubscribeDisabled = subscribeDisabled;
                setting.PostDisabled = postDisabled;
                setting.MentionDisabled = mentionDisabled;
                setting.AskDisabled = askDisabled;
                setting.InviteDisabled = inviteDisabled;
                setting.DailyDigestDisabled = dailyDigestDisabled;
                setting.TaskDisabled = taskDisabled;
                setting.DirectMessageDisabled = directMessageDisabled;
                updateNotificationSetting(setting);
            }
        }

        /// <summary>
        /// Returns null for an unknown setting id; otherwise copies every flag from the row.
        /// </summary>
        public NotificationSetting GetNotificationSetting(Guid notificationSettingId)
        {
            NotificationSettingRow row = _database.GetNotificationSetting(notificationSettingId);
            if (row == null)
            {
                return null;
            }

            return new NotificationSetting(row.Id, row.AccountId, row.Disabled, row.AnswerDisabled, row.CommentDisabled, row.LikeDisabled, row.SubscribeDisabled, row.PostDisabled, row.MentionDisabled, row.AskDisabled, row.InviteDisabled, row.DailyDigestDisabled, row.TaskDisabled, row.DirectMessageDisabled);
        }

        public NotificationSetting GetNotificationSettingByAccountId(Guid accountId)
        {
            NotificationSettingRow row = _database.GetNotificationSettingByAccountId(accountId);
            if (row == null)
            {
                return null;
            }

            return new NotificationSetting(row.Id, row.AccountId, row.Disabled, row.AnswerDisabled, row.CommentDisabled, row.LikeDisabled, row.SubscribeDisabled, row.PostDisabled, row.MentionDisabled, row.AskDisabled, row.InviteDisabled, row.DailyDigestDisabled, row.TaskDisabled, row.DirectMessageDisabled);
        }

        /// <summary>
        /// Creates or updates the host site URL for a group, keyed by group id. If a row appears
        /// between the lookup and the insert, the duplicate key becomes a
        /// DuplicateActionPulseException.
        /// </summary>
        public void SaveGroupSetting(Guid groupId, string hostSiteUrl)
        {
            GroupSetting setting = GetGroupSettingByGroupId(groupId);

            if (setting == null)
            {
                createGroupSetting(groupId, hostSiteUrl);
            }
            else
            {
                setting.HostSiteUrl = hostSiteUrl;
                updateGroupSetting(setting);
            }            
        }

        public GroupSetting GetGroupSetting(Guid groupSettingId)
        {
            GroupSettingRow row = _database.GetGroupSetting(groupSettingId);

            if (row == null)
            {
                return null;
            }

            return new GroupSetting(row.Id, row.GroupId, row.HostSiteUrl);
        }

        public GroupSetting GetGroupSettingByGroupId(Guid groupId)
        {
            GroupSettingRow row = _database.GetGroupSettingByGroupId(groupId);

            if (row == null)
            {
                return null;
            }

            return new GroupSetting(row.Id, row.GroupId, row.HostSiteUrl);
        }

        public GroupSetting GetGroupSettingByAccountId(Guid accountId)
        {
            GroupSettingRow row = _database.GetGroupSettingByAccountId(accountId);

            if (row == null)
            {
                return null;
            }

            return new GroupSetting(row.Id, row.GroupId, row.HostSiteUrl);
        }

        /// <summary>
        /// Throws ItemNotFoundException for an unknown id instead of deleting nothing.
        /// </summary>
        public void DeleteGroupSetting(Guid groupSettingId)
        {
            GroupSetting setting = GetGroupSetting(groupSettingId);

            if (setting == null)
            {
                throw new ItemNotFoundException();
            }

            _database.DeleteGroupSetting(groupSettingId);
        }

        /// <summary>
        /// Stores the certificate for the account, or as the root certificate when account is null.
        /// An existing row is overwritten with the new thumbprint and PFX export; otherwise a new
        /// row is created.
        /// </summary>
        public void SetX509CertificateToCertificate(Account account, X509Certificate2 certificate)
        {
            X509CertificateRow row = account == null
                                         ? _database.GetRootCertificate()
                                         : _database.GetCertificateByAccount(account.Id);

            if (row != null)
            {
                // The thumbprint is the certificate hash as a hex string.
                // GetSystemByX509Thumbprint looks accounts up by this value.
                row.X509Thumbprint = certificate.GetCertHashString();
                row.X509Certificate = certificate.Export(X509ContentType.Pfx, "password");

                _database.UpdateCertificate(row);
            }
            else
            {
                // doesn't exist, create it now
                row = new X509CertificateRow();
                row.Id = Guid.NewGuid();
                if (account != null)
                {
                    // The root row is created without an account id; GetRootCertificate finds it
                    // again through GetRootCertificate on the database.
                    row.AccountId = account.Id;
                }
                row.X509Thumbprint = certificate.GetCertHashString();
                row.X509Certificate = certificate.Export(X509ContentType.Pfx, "password");

                _database.CreateCertificate(row);
            }
        }

        /// <summary>
        /// Issues a certificate for the account, signed with the current root certificate, and
        /// stores it. The subject is "CN=" followed by the display name, with a fixed prefix added
        /// for systems. The feed id without dashes forms the local part of the certificate's email
        /// name.
        /// </summary>
        public X509Certificate2 SetX509CertificateToSelfSignedCertificate(Account account)
        {
            string name = string.Format("CN={0}{1}", account is SystemAccount ? "Pulse System - " : string.Empty, account.DisplayName);

            // GetRootCertificate returns null when no root has been generated, and that null is
            // passed on to the generator.
            X509Certificate2 cert = _certGenerator.GenerateX509Certificate("password", name, account.FeedId.ToString().Replace("-", "") + "@certs.example", GetRootCertificate());

            SetX509CertificateToCertificate(account, cert);
            return cert;
        }

        /// <summary>
        /// The root is reloaded from the stored PFX on every call, with
        /// X509KeyStorageFlags.Exportable so its private key can be exported again.
        /// </summary>
        public X509Certificate2 GetRootCertificate()
        {
            X509CertificateRow row = _database.GetRootCertificate();

            if (row == null)
            {
                return null;
            }
            return new X509Certificate2(row.X509Certificate, "password", X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Creates a new self-signed root and stores it in the root row, replacing any earlier
        /// root. Certificates issued before are not reissued.
        /// </summary>
        public void GenerateAndSetRootCertificate()
        {
            X509Certificate2 root = _certGenerator.GenerateX509RootCertificate("password", "CN=Pulse Root Authority", "root@certs.example");
            SetX509CertificateToCertificate(null, root);
        }

        #region Settings Helper Methods

        private GroupSetting createGroupSetting(Guid groupId, string hostSiteUrl)
        {
            Guid groupSettingId = Guid.NewGuid();
            GroupSettingRow row = new GroupSettingRow(groupSettingId, groupId, hostSiteUrl);

            try
            {
                _database.CreateGroupSetting(row);
            }
            catch (DuplicateKeyException exception)
            {
                throw new DuplicateActionPulseException("A setting for this group already exists.", exception);
            }

            return new GroupSetting(groupSettingId, groupId, hostSiteUrl);
        }

        private void updateGroupSetting(GroupSetting setting)
        {
            GroupSettingRow row = new GroupSettingRow(setting.Id, setting.GroupId, setting.HostSiteUrl);
            _database.UpdateGroupSetting(row);
        }

        public string GetHostSiteUrl(Guid? accountId = null)
        {
            // some system tasks don't typically run in a valid context, and cannot retrieve this information,
            // just return null...
            if (PulseContext.Current == null)
                return null;

            // try a per account host site url setting
            // if not configured return the main site URL...
            if (!accountId.HasValue)
                accountId = PulseContext.Current.SecurityContext.Account.Id;

            // The setting is resolved through the account's group, and a blank URL is treated the
            // same as no setting.
            GroupSetting accountSetting = GetGroupSettingByAccountId(accountId.Value);
            if (accountSetting != null && !String.IsNullOrWhiteSpace(accountSetting.HostSiteUrl))
                return accountSetting.HostSiteUrl;

            return _settingsStore.GetSettings().HostSiteUrl;
        }

        /// <summary>
        /// Each invite row carries its user row, which is converted with Account.CreateFrom. The
        /// accepted filter passes through unchanged.
        /// </summary>
        public List<Invite> ListInvites(bool? accepted)
        {
            return _database.ListInvites(accepted).Select(x => new Invite(x.Id, Account.CreateFrom(x.User), x.CreatedUtc, x.Accepted, x.AcceptedUtc, null)).ToList();
        }

        /// <summary>
        /// An invite is pending when an invite row exists and has not been accepted; an account
        /// without an invite row is never pending.
        /// </summary>
        public bool IsInvitePending(UserAccount user)
        {
            var invite = _database.GetInviteByAccountId(user.Id);
            if (invite == null)
                return false;

            if (invite.Accepted)
                return false;

            return true;
        }

        /// <summary>
        /// Resends the original register code from the stored invite, so the link in the earlier
        /// mail stays valid. A missing or already accepted invite is rejected, and the register
        /// body template is used.
        /// </summary>
        public void ResendInvite(UserAccount user, string customMessage)
        {
            if (!_mailStore.CanSendNotificationEmail)
            {
                throw new ValidationPulseException("Cannot send mail.  Please make sure Pulse is configured to use your SMTP server, and a notification email address has been specified.");
            }

            var invite = _database.GetInviteByAccountId(user.Id);
            if (invite == null)
            {
                throw new ValidationPulseException("There is not a pending invite for this account");
            }

            if (invite.Accepted)
            {
                throw new ValidationPulseException("The invite for this account has already been accepted");
            }

            Settings settings = _settingsStore.GetSettings();
            string fromDisplayName = PulseContext.Current.SecurityContext.Account.DisplayName;
            DynamicTemplate subjectTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "subject");
            DynamicTemplate loginBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "loginBody");
            DynamicTemplate registerBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "registerBody");

            var toEmailAddress = new MailAddress(user.EmailAddress);
            string registerCode = invite.Key;

            Dictionary<string, string> tokens = new Dictionary<string, string>
                                                                {
                                                                    {"Site-Url", settings.SiteUrl},
                                                                    {"CustomMessage", HttpUtility.HtmlEncode(customMessage)},
                                                                    {"Author-DisplayName", fromDisplayName},
                                                                    {"RegisterCode", registerCode}
                                                                };

            MailMessage message = new MailMessage(settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(),
                                                  toEmailAddress);
            message.Subject = subjectTemplate.ApplyTemplate(tokens);
            message.Body = registerBodyTemplate.ApplyTemplate(tokens);
            message.IsBodyHtml = true;
            message.Headers["X-Auto-Response-Suppress"] = "All";

            _mailStore.QueueMailMessage(message);
        }

        /// <summary>
        /// Imports users from a DataTable in one Retry.SnapshotTransaction call. Each row is
        /// created or updated, linked to an external system if asked, enabled or disabled, and
        /// added to groups. The first invalid row throws, and then no invitation goes out, because
        /// mails are only collected inside the loop and queued after it completes.
        /// </summary>
        public void ImportUsers(DataTable userData, bool sendInvite, string customMessage)
        {
            canAddUsers(userData.Rows.Count);

            if (sendInvite && !_mailStore.CanSendNotificationEmail)
            {
                throw new ValidationPulseException("Cannot send mail.  Please make sure Pulse is configured to use your SMTP server, and a notification email address has been specified.");
            }

            var messages = new List<MailMessage>();

            Settings settings = _settingsStore.GetSettings();
            string author = PulseContext.Current.SecurityContext.Account.DisplayName;

            // get templates
            DynamicTemplate subjectTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "subject");
            DynamicTemplate loginBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "loginBody");
            DynamicTemplate registerBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "registerBody");

            Retry.SnapshotTransaction(() =>
            {
                // Missing columns leave their values null. Cell values that are not strings, such
                // as DBNull, also become null through the as cast.
                foreach (DataRow row in userData.Rows)
                {
                    string firstName = null, lastName = null, emailAddress = null, phone = null, cell = null, title = null, department = null, password = null, groupNames = null, location = null;
                    if (userData.Columns.Contains("FirstName"))
                        firstName = (row["FirstName"] as string).SafeTrim();
                    if (userData.Columns.Contains("Location"))
                        location = (row["Location"] as string).SafeTrim();
                    if (userData.Columns.Contains("LastName"))
                        lastName = (row["LastName"] as string).SafeTrim();
                    if (userData.Columns.Contains("EmailAddress"))
                        emailAddress = (row["EmailAddress"] as string).SafeTrim();
                    if (userData.Columns.Contains("Phone"))
                        phone = (row["Phone"] as string).SafeTrim();
                    if (userData.Columns.Contains("Cell"))
                        cell = (row["Cell"] as string).SafeTrim();
                    if (userData.Columns.Contains("Title"))
                        title = (row["Title"] as string).SafeTrim();
                    if (userData.Columns.Contains("Department"))
                        department = (row["Department"] as string).SafeTrim();
                    // An empty password is treated as none, so the user gets no login and, with
                    // sendInvite, must register.
                    if (userData.Columns.Contains("Password"))
                    {
                        password = (row["Password"] as string).SafeTrim();
                        if (String.IsNullOrEmpty(password))
                            password = null;
                    }
                    if (userData.Columns.Contains("Groups"))
                        groupNames = (row["Groups"] as string).SafeTrim();

                    //Get AccountProviderId GUID

                    string apid = null;
                    // ProviderId, when present, must parse as a Guid when new Guid is called
                    // below; otherwise a FormatException ends the import.
                    if (userData.Columns.Contains("ProviderId"))
                        apid = (row["ProviderId"] as string).SafeTrim();

                    string externalSystemName = null;
                    if (userData.Columns.Contains("ExternalSystem/Name"))
                        externalSystemName = (row["ExternalSystem/Name"] as string).SafeTrim();
                    string externalSystemId = null;
                    if (userData.Columns.Contains("ExternalSystem/Id"))
                        externalSystemId = (row["ExternalSystem/Id"] as string).SafeTrim();

                    // These flags are compared below as the exact strings "true" or "false"; any
                    // other value is ignored.
                    string updateExisting = null;
                    if (userData.Columns.Contains("updateExisting"))
                        updateExisting = (row["UpdateExisting"] as string).SafeTrim();

                    string userDisabled = null;
                    if (userData.Columns.Contains("disabled"))
                        userDisabled = (row["Disabled"] as string).SafeTrim();

                    // Groups and EmailAddress are required for every row. The error message
                    // includes the row's non-blank text cells.
                    if (String.IsNullOrEmpty(groupNames))
                        throw new InvalidOperationException("Groups cannot be empty. (Row: " + rowToString(row) + ")");

                    if (String.IsNullOrEmpty(emailAddress))
                        throw new InvalidOperationException("Email address cannot be empty. (Row: " + rowToString(row) + ")");

                    MailAddress mailAddress = null;
                    try
                    {
                        // is email address valid format?
                        mailAddress = new MailAddress(emailAddress);
                    }
                    catch (Exception)
                    {
                        throw new ValidationPulseException("Email address " + emailAddress + " is not valid. (Row: " + rowToString(row) + ")");
                    }

                    UserAccount newUser = null;

                    try
                    {
                        // check if the user should be updated
                        if (updateExisting == "true")
                        {
                            // The existing account is found by email, including disabled accounts.
                            // Its profile fields are overwritten, even with nulls from missing
                            // columns, while its email and login stay as they were.
                            newUser = GetAccountByEmail(emailAddress, true);
                            if (newUser != null)
                            {
                                newUser.FirstName = firstName;
                                newUser.LastName = lastName;
                                newUser.Title = title;
                                newUser.Phone = phone;
                                newUser.Cell = cell;
                                newUser.Location = location;
                                newUser.Department = department;

                                Update(newUser);
                            }
                        }

                        // If there is no user to update, then create a user
                        if (newUser == null)
                        {
                            // A password creates a built-in login, which conflicts with external
                            // links, so rows with a password and either external value are
                            // refused.
                            if (password != null && (externalSystemId != null || externalSystemName != null))
                            {
                                throw new ValidationPulseException("If a password is specified, external system name and ID cannot be specified.");
                            }

                            // With a password, the login user name is the email address and the
                            // links go under the Builtin provider. Without one, no login and no
                            // provider id are passed.
                            newUser = CreateUser(firstName, lastName, title, phone, cell, location, emailAddress, department, password == null ? null : emailAddress, password, null, password != null ? (Guid?) DatabaseConstants.AuthenticationProviders.Builtin : null);
                        }

                        // if an external system id and external system name are specified, try to create account links
                        if (apid != null)
                        {
                            // Links are replaced only when ProviderId is given. The id link and
                            // the name link are each deleted if present and recreated with the new
                            // key and provider.
                            var userLinks = _database.ListAccountLinksForAccount(newUser.Id);

                            if (externalSystemId != null)
                            {
                                // delete the account link if it exists
                                if (userLinks.Any(x => x.ExternalSystem == "AccountProvider/Id"))
                                    _database.DeleteAccountLink(newUser.Id, userLinks.FirstOrDefault(x => x.ExternalSystem == "AccountProvider/Id").Id);

                                _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), newUser.Id, "AccountProvider/Id", externalSystemId, new Guid(apid)));
                            }

                            if (externalSystemName != null)
                            {
                                // delete the account link if it exists
                                if (userLinks.Any(x => x.ExternalSystem == "AccountProvider/Name"))
                                    _database.DeleteAccountLink(newUser.Id, userLinks.FirstOrDefault(x => x.ExternalSystem == "AccountProvider/Name").Id);

                                _database.CreateAccountLink(new AccountLinkRow(Guid.NewGuid(), newUser.Id, "AccountProvider/Name", externalSystemName, new Guid(apid)));
                            }
                        }

                        //  If the user is disabled (and importing from older machine format)
                        if (userDisabled == "true")
                            DisableAccount(newUser.Id);
                        else if (userDisabled == "false")
                            EnableAccount(newUser.Id);
                    }
                    catch (DuplicateUserException)
                    {
                        // DuplicateUserException from CreateUser becomes a validation error naming
                        // the email, which ends the whole import.
                        throw new ValidationPulseException("Email address '" + emailAddress + "' is already registered with another account.");
                    }

                    // users created must always be in the employees or customers group, so add them now                    
                    var employeesGroup = GetGroup(DatabaseConstants.GroupIds.Employees);
                    // The built-in groups are loaded again for every row.
                    var customersGroup = GetGroup(DatabaseConstants.GroupIds.Customers);
                    var allUsersGroup = GetGroup(DatabaseConstants.GroupIds.AllUsers);

                    // Example: Groups "Sales; Administrators;;Sales" splits into "Sales",
                    // "Administrators", "" and "Sales"; Distinct and the empty check leave Sales
                    // and Administrators. The raw cell is read again here, so it must hold a
                    // string.
                    string[] groupNamesArray =
                        ((string) row["Groups"]).Split(new[] {';'}).Select(x => x.Trim()).ToArray();
                    foreach (string groupName in groupNamesArray.Distinct())
                    {
                        // tokenize the group names in the groups field
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            Group newUserGroup = GetGroupByName(groupName);

                            if (newUserGroup == null)
                            {
                                // throw an exception that the group was not found
                                throw new ValidationPulseException("Group '" + groupName + "' could not be found. (Row: " +
                                                                   rowToString(row) + ")");
                            }

                            // All Users is skipped here because it is added after the loop, and
                            // Anonymous is refused.
                            if (newUserGroup.Id != DatabaseConstants.GroupIds.AllUsers)
                            {
                                if (newUserGroup.Id == DatabaseConstants.GroupIds.Anonymous)
                                {
                                    throw new InvalidOperationException("Cannot add user to the Anonymous group. (Row: " + rowToString(row) + ")");
                                }
                                
                                if (!IsInGroup(newUser, newUserGroup))
                                    AddAccountToGroup(newUser, newUserGroup);
                                // Administrators always brings Employees with it.
                                if (newUserGroup.Id == DatabaseConstants.GroupIds.Administrators && !IsInGroup(newUser, employeesGroup))
                                    AddAccountToGroup(newUser, employeesGroup);

                                // For non-system groups, a group that can view public content adds
                                // Employees. Any other such group adds Customers, unless the user
                                // is already in Employees.
                                if (!newUserGroup.SystemGroup)
                                {
                                    // regular groups must be part of the employees or customers groups
                                    if (newUserGroup.CanViewPublicContent)
                                    {
                                        if (!IsInGroup(newUser, employeesGroup))
                                            AddAccountToGroup(newUser, employeesGroup);
                                    }
                                    else
                                    {
                                        if (!IsInGroup(newUser, employeesGroup) && !IsInGroup(newUser, customersGroup))
                                            AddAccountToGroup(newUser, customersGroup);
                                    }
                                }
                            }
                        }
                    }

                    // If the user is not already in the all users group, add them
                    if (!IsInGroup(newUser, allUsersGroup))
                        AddAccountToGroup(newUser, allUsersGroup); // all accounts are added to this group	

                    // fill out email templates and store for processing later
                    string registerCode = Guid.NewGuid().ToString();
                    // A fresh register code is made for every row, including updated users. It is
                    // stored only when an invite row is created below.
                    var tokens = new Dictionary<string, string>
                                     {
                                         {"Site-Url", settings.SiteUrl},
                                         {"CustomMessage", HttpUtility.HtmlEncode(customMessage)},
                                         {"Author-DisplayName", author},
                                         {"RegisterCode", registerCode}
                                     };

                    // if they need to be send an invite email, do that now 
                    if (sendInvite)
                    {
                        var message = new MailMessage(settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(), mailAddress)
                                          {Subject = subjectTemplate.ApplyTemplate(tokens)};

                        // Only users without a password get an invite row and the register body;
                        // users with a password get the login body and no invite row. Without
                        // sendInvite no invite row is created at all.
                        if (String.IsNullOrEmpty(password))
                        {
                            // no password, it they must register
                            _database.CreateInvite(Guid.NewGuid(), emailAddress, registerCode, PulseContext.Current.SecurityContext.Account.Id, newUser.Id);
                            message.Body = registerBodyTemplate.ApplyTemplate(tokens);
                        }
                        else
                        {
                            // has password, so they already have an account and only are logging in
                            message.Body = loginBodyTemplate.ApplyTemplate(tokens);
                        }

                        message.IsBodyHtml = true;
                        message.Headers["X-Auto-Response-Suppress"] = "All";

                        messages.Add(message);
                    }
                }
            });

            // send mails
            if (sendInvite)
            {
                // Mails are queued only after the transaction call has returned without an
                // exception.
                foreach (MailMessage message in messages)
                {
                    _mailStore.QueueMailMessage(message);
                }
            }
        }

        /// <summary>
        /// Joins the row's non-blank string cells with ", ". Non-string and blank cells are
        /// dropped, so a row of "Ana", DBNull, " " and "Sales" becomes "Ana, Sales".
        /// </summary>
        private string rowToString(DataRow row)
        {
            return String.Join(", ", row.ItemArray.Where(x => !String.IsNullOrWhiteSpace(x as String)));
        }

        public NotificationSetting GetMyNotificationSetting()
        {
            return GetNotificationSettingByAccountId(PulseContext.Current.SecurityContext.Account.Id);
        }

        /// <summary>
        /// Throws ItemNotFoundException for unknown ids instead of deleting nothing.
        /// </summary>
        public void DeleteNotificationSetting(Guid notificationSettingId)
        {
            NotificationSetting setting = GetNotificationSetting(notificationSettingId);

            if (setting == null)
            {
                throw new ItemNotFoundException();
            }

            _database.DeleteNotificationSetting(notificationSettingId);
        }

        /// <summary>
        /// Duplicate-key failures are rethrown as DuplicateActionPulseException, with the original
        /// exception kept as the inner exception.
        /// </summary>
        private NotificationSetting createNotificationSetting(Guid accountId, bool disabled, bool answerDisabled, bool commentDisabled, bool likeDisabled, bool subscribeDisabled, bool postDisabled, bool mentionDisabled, bool askDisabled, bool inviteDisabled, bool dailyDigestDisabled, bool taskDisabled, bool directMessageDisabled)
        {
            Guid notificationSettingId = Guid.NewGuid();
            NotificationSettingRow row = new NotificationSettingRow(notificationSettingId, accountId, disabled, answerDisabled, commentDisabled, likeDisabled, subscribeDisabled, postDisabled, mentionDisabled, askDisabled, inviteDisabled, dailyDigestDisabled, taskDisabled, directMessageDisabled);

            try
            {
                _database.CreateNotificationSetting(row);
            }
            catch (DuplicateKeyException exception)
            {
                throw new DuplicateActionPulseException("A setting for this account already exists.", exception);
            }

            return new NotificationSetting(notificationSettingId, accountId, disabled, answerDisabled, commentDisabled, likeDisabled, subscribeDisabled, postDisabled, mentionDisabled, askDisabled, inviteDisabled, dailyDigestDisabled, taskDisabled, directMessageDisabled);
        }

        private void updateNotificationSetting(NotificationSetting setting)
        {
            NotificationSettingRow row = new NotificationSettingRow(setting.Id, setting.AccountId, setting.Disabled, setting.AnswerDisabled, setting.CommentDisabled, setting.LikeDisabled, setting.SubscribeDisabled, setting.PostDisabled, setting.MentionDisabled, setting.AskDisabled, setting.InviteDisabled, setting.DailyDigestDisabled, setting.TaskDisabled, setting.DirectMessageDisabled);
            _database.UpdateNotificationSetting(row);
        }

        /// <summary>
        /// Assumes the account has a login; if it has none, reading UserName fails.
        /// </summary>
        public string GetLoginByAccount(UserAccount account)
        {
            return _database.GetLoginByAccountId(account.Id).UserName;
        }

        public string GetUserNameByAccount(UserAccount account)
        {
            return _database.GetUserNameByAccountId(account.Id);
        }

        /// <summary>
        /// Sends a password reset mail immediately through SendMailMessage rather than the queue.
        /// The reset link is the site URL plus a ticket made from the account's login user name and
        /// the current UTC time. The ticket is escaped with Uri.EscapeDataString so it survives as
        /// a query value, and the account must have a login.
        /// </summary>
        public void SendResetPasswordEmail(UserAccount account)
        {
            DynamicTemplate body = NotificationStore.GetTemplateSection("ResetPasswordMessage", "email", "body");
            DynamicTemplate subject = NotificationStore.GetTemplateSection("ResetPasswordMessage", "email", "subject");
            Settings settings = _settingsStore.GetSettings();
            PasswordResetToken token = new PasswordResetToken(GetLoginByAccount(account), DateTime.UtcNow);
            Dictionary<string, string> tokens = new Dictionary<string, string>
                                                    {
                                                        {
                                                            "Reset-Url", settings.SiteUrl + "/ResetPassword?Ticket=" + Uri.EscapeDataString(token.GetTicket(_settingsStore.GetSettings()))
                                                        }
                                                    };

            MailMessage message = new MailMessage(settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(),
                                                  new MailAddress(account.EmailAddress, account.FirstName + @" " + account.LastName));
            message.Subject = subject.ApplyTemplate(tokens);
            message.Body = body.ApplyTemplate(tokens);
            message.IsBodyHtml = true;
            message.Headers["X-Auto-Response-Suppress"] = "All";

            _mailStore.SendMailMessage(message);
        }

        /// <summary>
        /// A group counts as synchronized when it has any external link at all, of any type or
        /// provider.
        /// </summary>
        public bool IsGroupSynchronized(Group g)
        {
            return _database.ListGroupLinksForGroup(g.Id).Count > 0;
        }

        public Account GetSystemByX509Thumbprint(string thumbprint)
        {
            return Account.CreateFrom(_database.GetAccountByX509Thumbprint(thumbprint));
        }

        /// <summary>
        /// Returns null when the system has no stored certificate.
        /// </summary>
        public X509Certificate2 GetSystemCertificate(SystemAccount system)
        {
            X509CertificateRow row = _database.GetCertificateByAccount(system.Id);
            if (row == null)
            {
                return null;
            }

            return new X509Certificate2(row.X509Certificate, "password", X509KeyStorageFlags.Exportable);
        }

        public NotificationSetting GetNotificationSettingByAccount(UserAccount userAccount)
        {
            return GetNotificationSettingByAccountId(userAccount.Id);
        }
        public Account GetAccountByFeed(Guid feedId)
        {
            return Account.CreateFrom(_database.GetAccountByFeedId(feedId));
        }

        /// <summary>
        /// Every "sip:" in the address is removed and the rest is looked up as an email, so a SIP
        /// address matches only an account whose email equals the remainder.
        /// </summary>
        public Account GetAccountBySipAddress(String sipAddress)
        {
            return Account.CreateFrom(_database.GetAccountByEmail(sipAddress.Replace(@"sip:", ""), null));
        }

        /// <summary>
        /// Builds an in-memory system account with empty ids and a minimum creation date; it is not
        /// stored or looked up.
        /// </summary>
        public Account GetWorkerAccount()
        {
            return new SystemAccount(
                Guid.Empty, //elementGroupId
                Guid.Empty, //feedId
                false, //requireSigning
                "Pulse System Account", //accountName
                null, //description
                DateTime.MinValue, //createdUtc
                false //disabled
                );
        }

        /// <summary>
        /// Suggestions for the caller are cached for two hours. A cache miss shows up as
        /// KeyNotFoundException from the indexer, after which the list is loaded and stored. The
        /// same list instance is returned to every caller until it is invalidated or expires.
        /// </summary>
        public List<Account> ListAccountSuggestions()
        {
            Guid accountId = PulseContext.Current.SecurityContext.Account.Id;

            try
            {
                return _accountSuggestionsCache[accountId];
            }
            catch (KeyNotFoundException)
            {
                var accounts = new List<Account>();
                foreach (var rowDT in _database.ListAccountSuggestions(accountId))
                {
                    accounts.Add(Account.CreateFrom(rowDT));
                }

                _accountSuggestionsCache.Set(accountId, accounts, TimeSpan.FromHours(2));

                return accounts;
            }
        }

        /// <summary>
        /// Unlike ListAccountSuggestions, these suggestions are read from the database on every
        /// call and are not cached.
        /// </summary>
        public List<Account> ListAccountSuggestionsForQuestions()
        {
            List<Account> accounts = new List<Account>();
            foreach (var rowDT in _database.ListAccountSuggestionsForQuestions(PulseContext.Current.SecurityContext.Account.Id))
            {
                accounts.Add(Account.CreateFrom(rowDT));
            }
            return accounts;
        }

        public List<Account> ListAccountSuggestionsForList(Guid listId)
        {
            List<Account> accounts = new List<Account>();
            foreach (var rowDT in _database.ListAccountSuggestionsForList(PulseContext.Current.SecurityContext.Account.Id, listId))
            {
                accounts.Add(Account.CreateFrom(rowDT));
            }
            return accounts;
        }

        /// <summary>
        /// Every suggestion row must produce a SystemAccount; otherwise the cast throws.
        /// </summary>
        public List<SystemAccount> ListSystemSuggestions()
        {
            List<SystemAccount> accounts = new List<SystemAccount>();
            foreach (var rowDT in _database.ListSystemSuggestions(PulseContext.Current.SecurityContext.Account.Id))
            {
                accounts.Add((SystemAccount)Account.CreateFrom(rowDT));
            }
            return accounts;
        }

        public List<PageSummary> ListPageSuggestions()
        {
            var feeds = new List<PageSummary>();
            foreach (PageRow row in _database.ListPageSuggestions(PulseContext.Current.SecurityContext.Account.Id))
            {
                feeds.Add(PageSummary.CreateFrom(row));
            }
            return feeds;
        }

        public List<ListSummary> ListListSuggestions()
        {
            List<ListSummary> extensibleLists = new List<ListSummary>();
            foreach (ListRow row in _database.ListListSuggestions(PulseContext.Current.SecurityContext.Account.Id))
            {
            	extensibleLists.Add(ListSummary.CreateFrom(row));
            }
        	return extensibleLists;
        }

        public List<ListSummary> ListListSuggestionsForQuestions()
        {
            List<ListSummary> extensibleLists = new List<ListSummary>();
            foreach (ListRow row in _database.ListListSuggestionsForQuestions(PulseContext.Current.SecurityContext.Account.Id))
            {
                extensibleLists.Add(ListSummary.CreateFrom(row));
            }
            return extensibleLists;
        }

        #endregion
    }
}
