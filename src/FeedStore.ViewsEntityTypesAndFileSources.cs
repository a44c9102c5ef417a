/*
 * Stores and reads this partial FeedStore's data through `_database`: feed views (favorites and
 * suggested feeds), entity types, file sources, entities and parent feeds, subscriptions,
 * undelivered direct messages, page invitations and system-owned pages. Feed views and suggested
 * feeds use the same member rows (`CreateFeedViewMember` / `ListFeedViewMembers`). Because of
 * that, a suggested feed is deleted through `DeleteFeedView`, and each view is loaded by turning
 * its members back into feed filters one call at a time. Updates of views are written as
 * delete-then-recreate under the same id inside a `Retry.SnapshotTransaction` callback, not as
 * row-level changes. Most member-less calls act for the account in
 * `PulseContext.Current.SecurityContext`. The create, update and delete methods turn database key
 * and constraint exceptions into the Pulse exception types shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;
using System.Transactions;
using System.Web;
using Nordetra.Data;
using Nordetra.Text;
using Pulse.Data;
using Pulse.Text;
using System.Data.SqlClient;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;

namespace Pulse
{
    public partial class FeedStore
    {
        public void SetIsFavorite(IFeedFilter feed, bool isFavorite)
        {
            // Takes the first Favorites view of the current account and loads it in full with its
            // members. `First()` throws `InvalidOperationException` when the account has no
            // Favorites view.
            FeedView favorite = GetFeedView(_database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)FeedViewType.Favorites).First().Id);
            if (isFavorite)
            {
                // Adding is idempotent: a filter whose `FeedFilterId` is already in the view is
                // not added a second time, so calling this twice with true leaves one entry.
                if (!favorite.Feeds.OfType<IFeedFilter>().Any(x => x.FeedFilterId == feed.FeedFilterId))
                {
                    favorite.Feeds.Add(feed);
                }
            }
            else
            {
                // Matching is by `FeedFilterId`, not by reference, so a different `IFeedFilter`
                // instance for the same filter still finds the stored entry.
                IFeedFilter e = favorite.Feeds.OfType<IFeedFilter>().FirstOrDefault(x => x.FeedFilterId == feed.FeedFilterId);
                favorite.Feeds.Remove(e);
            }
            // Rewrites the whole view (delete and recreate), even when the add found a duplicate
            // and nothing changed.
            UpdateFeedView(favorite);
        }

        public void UpdateFeedView(FeedView feedView)
        {
            // The delete and the create share one `Retry.SnapshotTransaction` callback. Deleting
            // first clears the old row and its members so that `CreateFeedView` can write them
            // again under the same `view.Id` with the current member list.
            Retry.SnapshotTransaction(() =>
            {
                DeleteFeedView(feedView);
                CreateFeedView(feedView);
            });
        }

        public void CreateSuggestedFeed(SuggestedFeed suggestedFeed)
        {
            Retry.SnapshotTransaction(() =>
            {
                // The suggested feed's row is written before its members, which use
                // `suggestedFeed.Id` as the view id. This is why `UpdateSuggestedFeeds` and
                // `DeleteFeedView(Guid)` can handle suggested feeds too.
                _database.CreateSuggestedFeed(suggestedFeed.Id, suggestedFeed.Name, suggestedFeed.GroupId, suggestedFeed.Forced);
                foreach (IFeedFilter feed in suggestedFeed.Feeds)
                {
                    // Each member row gets a new Guid, so recreating a view never reuses member
                    // ids.
                    _database.CreateFeedViewMember(Guid.NewGuid(), suggestedFeed.Id, feed.FeedFilterId);
                }
                // `Forced` is passed to `CreateSuggestedFeed` and also applied through a separate
                // `ForceSuggestedFeed` call within the same callback.
                if (suggestedFeed.Forced)
                {
                    _database.ForceSuggestedFeed(suggestedFeed.Id);
                }
            });
        }

        public List<SuggestedFeed> ListNewSuggestedFeed()
        {
            List<SuggestedFeed> suggestedFeeds = new List<SuggestedFeed>();
            
            // Loads each suggested feed the database returns for the current account in full, one
            // `GetSuggestedFeed` call (and its member lookups) per id.
            foreach (Guid x in _database.GetSuggestedFeedIdsByAccountId(PulseContext.Current.SecurityContext.Account.Id))
            {
                suggestedFeeds.Add(GetSuggestedFeed(x));
            }
            
            return suggestedFeeds;
        }

        public void CreateFeedView(FeedView view)
        {

            Retry.SnapshotTransaction(() =>
            {
                // The view is always owned by the current account; the `FeedViewType` enum is
                // stored as its int value and cast back on read.
                _database.CreateFeedView(view.Id, view.Name, PulseContext.Current.SecurityContext.Account.Id, (int)view.Type);
                foreach (IFeedFilter feed in view.Feeds)
                {
                    _database.CreateFeedViewMember(Guid.NewGuid(), view.Id, feed.FeedFilterId);
                }
            });
        }

        public void DeleteFeedView(FeedView view)
        {
            _database.DeleteFeedView(view.Id);
        }

        public void DeleteFeedView(Guid feedviewId)
        {
            _database.DeleteFeedView(feedviewId);
        }

        public bool AccountHasFeedView(Guid accountId, Guid feedViewId)
        {
            return _database.AccountHasFeedView(accountId, feedViewId);
        }

        public List<SuggestedFeed> ListSuggestedFeeds()
        {
            // A null group id is passed to ask for suggested feeds without a group filter. A null
            // result from the database is passed on as null rather than as an empty list.
            List<SuggestedFeedRow> suggestedFeedRows = _database.ListSuggestedFeedsbyGroupId(null);
            if (suggestedFeedRows == null)
            {
                return null;
            }
            List<SuggestedFeed> suggestedFeeds = new List<SuggestedFeed>();
            foreach (SuggestedFeedRow suggestedFeedRow in suggestedFeedRows)
            {
                SuggestedFeed suggestedFeed = new SuggestedFeed(suggestedFeedRow.Id, suggestedFeedRow.Name, suggestedFeedRow.GroupId, suggestedFeedRow.Forced);
                // Members are loaded per suggested feed, and each member is resolved with its own
                // `GetFeedFilter` call, so the number of queries grows with feeds × members.
                foreach (var feedViewMember in _database.ListFeedViewMembers(suggestedFeedRow.Id))
                {
                    // Member rows with no `FeedFilterId` are skipped and do not show up in
                    // `Feeds`.
                    if (feedViewMember.FeedFilterId.HasValue)
                    {
                        // `AccessLevel.None` is the access level passed when resolving member
                        // filters here, in `GetSuggestedFeed` and in `GetFeedView`.
                        suggestedFeed.Feeds.Add(GetFeedFilter(feedViewMember.FeedFilterId.Value, AccessLevel.None));
                    }
                }
                suggestedFeeds.Add(suggestedFeed);
            }
            return suggestedFeeds;
        }

        public SuggestedFeed GetSuggestedFeed(Guid id)
        {
            // Returns null for an unknown id; otherwise builds the same shape as
            // `ListSuggestedFeeds` does for one row.
            SuggestedFeedRow suggestedFeedRow = _database.GetSuggestedFeed(id);
            if (suggestedFeedRow == null)
            {
                return null;
            }
            SuggestedFeed suggestedFeed = new SuggestedFeed(suggestedFeedRow.Id, suggestedFeedRow.Name, suggestedFeedRow.GroupId, suggestedFeedRow.Forced);
            foreach (var feedViewMember in _database.ListFeedViewMembers(id))
            {
                if (feedViewMember.FeedFilterId.HasValue)
                {
                    suggestedFeed.Feeds.Add(GetFeedFilter(feedViewMember.FeedFilterId.Value, AccessLevel.None));
                }
            }
            return suggestedFeed;
        }

        public FeedView GetFeedView(Guid id)
        {
            FeedViewRow feedViewRow = _database.GetFeedView(id);
            if (feedViewRow == null)
            {
                return null;
            }
            // The stored int type is cast straight to `FeedViewType`, so a stored value outside
            // the enum still casts without error.
            FeedView feedView = new FeedView(feedViewRow.Id, feedViewRow.Name, (FeedViewType)feedViewRow.Type);
            foreach (var feedViewMember in _database.ListFeedViewMembers(id))
            {
                if (feedViewMember.FeedFilterId.HasValue)
                {
                    feedView.Feeds.Add(GetFeedFilter(feedViewMember.FeedFilterId.Value, AccessLevel.None));
                }
            }
            return feedView;
        }

        public void ForceSuggestedFeed(SuggestedFeed feeds)
        {
            _database.ForceSuggestedFeed(feeds.Id);
        }

        public List<FeedViewSummary> ListFeedViewsByType(FeedViewType type)
        {
            // Unlike `ListFeedViews`, this passes a null database result on as null instead of an
            // empty list.
            var feedViewList = _database.ListFeedViewsByType(PulseContext.Current.SecurityContext.Account.Id, (int)type);
            if (feedViewList == null)
            {
                return null;
            }
            List<FeedViewSummary> feedView = new List<FeedViewSummary>();
            foreach (FeedViewRow f in feedViewList)
            {
                feedView.Add(new FeedViewSummary(f.Id, f.Name, (FeedViewType)f.Type));
            }
            return feedView;
        }

        public List<FeedViewSummary> ListFeedViews()
        {
            List<FeedViewSummary> feedView = new List<FeedViewSummary>();
            foreach (FeedViewRow f in _database.ListFeedViewsByAccountId(PulseContext.Current.SecurityContext.Account.Id))
            {
                feedView.Add(new FeedViewSummary(f.Id, f.Name, (FeedViewType)f.Type));
            }
            return feedView;
        }

        public List<SuggestedFeedSummary> ListSuggestedFeeds(Guid? groupId)
        {
            // Builds lightweight summaries only; member feeds are not loaded, unlike the
            // parameterless `ListSuggestedFeeds`.
            var suggestedFeedList = _database.ListSuggestedFeedsbyGroupId(groupId);
            List<SuggestedFeedSummary> suggestedFeed = new List<SuggestedFeedSummary>();
            foreach (var f in suggestedFeedList)
            {
                suggestedFeed.Add(new SuggestedFeedSummary(f.Id, f.Name, f.GroupId, f.Forced));
            }
            return suggestedFeed;
        }

        public List<IFeed> ListTopChildren(IHasFeed stream, EntityType type, int count)
        {
            // `type.Id` and `count` are handed to the database query, which decides the order and
            // the limit.
            var children = _database.ListTopFeedChildren(stream.FeedId, type.Id, count);
            List<IFeed> feeds = new List<IFeed>();
            foreach (var feed in children)
            {
                feeds.Add(Feed.CreateFrom(feed));
            }
            return feeds;
        }

        public Dictionary<EntityType, long> CountStreamChildren(IHasFeed stream)
        {
            var list = _database.ListChildrenByEntityType(stream.FeedId);
            Dictionary<EntityType, long> entityList = new Dictionary<EntityType,long>();
            foreach (var l in list)
            {
                // `Dictionary.Add` throws `ArgumentException` if two rows produce keys that
                // `EntityType` treats as equal.
                entityList.Add(EntityType.CreateFrom(l.Key), l.Value);
            }
            return entityList;
        }

        public EntityType GetEntityTypeByCode(string code)
        {
            return EntityType.CreateFrom(_database.GetEntityTypeByCode(code));
        }

        public EntityType GetEntityType(IFeed feed)
        {
            // Reads the feed row again to get its `EntityTypeId` instead of using any value on the
            // passed `IFeed`, so this costs two lookups.
            return EntityType.CreateFrom(_database.GetEntityType(_database.GetFeed(feed.FeedId).EntityTypeId));
        }

        public EntityType GetEntityType(Guid id)
        {
            return EntityType.CreateFrom(_database.GetEntityType(id));
        }

        public Guid CreateEntityType(string name, string pluralName, string code)
        {
            // Validation runs in a fixed order (name, plural name, code), so only the first
            // missing field is reported.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }
            if (string.IsNullOrWhiteSpace(pluralName))
            {
                throw new ValidationPulseException("A plural name is required.");
            }
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ValidationPulseException("A code is required.");
            }
            // The id is generated here and returned to the caller. New types are always created
            // with the system flag false, so `UpdateEntityType` and `DeleteEntityType` will accept
            // them.
            Guid id = Guid.NewGuid();
            try
            {
                _database.CreateEntityType(id, name, pluralName, code, false);
            }
            catch (DuplicateKeyException ex)
            {
                // A duplicate key is reported as a duplicate code, matching the rule that entity
                // type codes are unique.
                throw new DuplicateActionPulseException("An entity type with the same code already exists.  The entity type code must be unique.", ex);
            }
            return id;
        }

        public void UpdateEntityType(EntityType entityType)
        {
            // System types are rejected before any field is validated, so editing a system type
            // always gives Forbidden even with blank fields.
            if (entityType.IsSystem)
            {
                throw new ForbiddenPulseException("Entity type is a built-in system type and cannot be modified.");
            }
            if (string.IsNullOrWhiteSpace(entityType.Name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }
            if (string.IsNullOrWhiteSpace(entityType.PluralName))
            {
                throw new ValidationPulseException("A plural name is required.");
            }
            if (string.IsNullOrWhiteSpace(entityType.Code))
            {
                throw new ValidationPulseException("A code is required.");
            }
            try
            {
                _database.UpdateEntityType(entityType.Id, entityType.Name, entityType.PluralName, entityType.Code);
            }
            catch (DuplicateKeyException ex)
            {
                throw new DuplicateActionPulseException("An entity type with the same code already exists.  The entity type code must be unique.", ex);
            }
            catch (ItemNotFoundException ex)
            {
                throw new NotFoundPulseException("Entity type cannot be found.", ex);
            }
        }

        public void DeleteEntityType(EntityType entityType)
        {
            if (entityType.IsSystem)
            {
                throw new ForbiddenPulseException("Entity type is a built-in system type and cannot be deleted.");
            }
            try
            {
                _database.DeleteEntityType(entityType.Id);
            }
            catch (ConstraintViolationException ex)
            {
                throw new InUsePulseException("Entity type is in use and cannot be deleted.", ex);
            }
            catch (ItemNotFoundException ex)
            {
                throw new NotFoundPulseException("Entity type cannot be found.", ex);
            }
        }

        public List<EntityType> ListEntityTypes()
        {
            List<EntityType> entityList = new List<EntityType>();
            foreach (EntityTypeRow entityType in _database.ListEntityTypes())
            {
                entityList.Add(EntityType.CreateFrom(entityType));
            }
            return entityList;
        }

        public FileSource GetFileSource(Guid id)
        {
            return FileSource.CreateFrom(_database.GetFileSource(id));
        }

        public Guid CreateFileSource(string name, string url, string entityTypes)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ValidationPulseException("A url is required.");
            }
            Guid id = Guid.NewGuid();
            try
            {
                _database.CreateFileSource(id, name, url, entityTypes);
            }
            catch (DuplicateKeyException ex)
            {
                // Here uniqueness is by name, not by code as for entity types.
                throw new DuplicateActionPulseException("An file source with the same name already exists.  The file source name must be unique.", ex);
            }
            return id;
        }

        public void UpdateFileSource(FileSource fileSource)
        {
            if (string.IsNullOrWhiteSpace(fileSource.Name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }
            if (string.IsNullOrWhiteSpace(fileSource.Url))
            {
                throw new ValidationPulseException("A url is required.");
            }
            try
            {
                _database.UpdateFileSource(fileSource.Id, fileSource.Name, fileSource.Url, fileSource.EntityTypes);
            }
            catch (DuplicateKeyException ex)
            {
                throw new DuplicateActionPulseException("An file source with the same name already exists.  The file source name must be unique.", ex);
            }
            catch (ItemNotFoundException ex)
            {
                throw new NotFoundPulseException("File source cannot be found.", ex);
            }
        }

        public void DeleteFileSource(FileSource fileSource)
        {
            try
            {
                _database.DeleteFileSource(fileSource.Id);
            }
            catch (ConstraintViolationException ex)
            {
                throw new InUsePulseException("File source is in use and cannot be deleted.", ex);
            }
            catch (ItemNotFoundException ex)
            {
                throw new NotFoundPulseException("File source cannot be found.", ex);
            }
        }

        public List<FileSource> ListFileSources()
        {
            List<FileSource> fileSources = new List<FileSource>();
            foreach (FileSourceRow fileSource in _database.ListFileSources())
            {
                fileSources.Add(FileSource.CreateFrom(fileSource));
            }
            return fileSources;
        }

        public List<FileSource> ListFileSourcesByFeed(IFeed feed)
        {
            // Uses the feed's own `EntityTypeId`; if no type is found, no source is filtered out
            // below.
            EntityType entityType = GetEntityType(feed.EntityTypeId);
            List<FileSource> fileSourceList = new List<FileSource>();
            foreach (FileSourceRow fileSource in _database.ListFileSources())
            {
                // A source with a blank `EntityTypes` applies to every feed; only a non-blank list
                // limits it.
                if (!string.IsNullOrWhiteSpace(fileSource.EntityTypes) && entityType != null)
                {
                    string[] entityTypes = fileSource.EntityTypes.Split(',');
                    // Each entry is trimmed and compared without regard to case. For example,
                    // "Task, Project" matches a type with code "project", because " Project" trims
                    // to "Project".
                    if (!entityTypes.Any(x => x.Trim().Equals(entityType.Code, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        continue;
                    }
                }
                // Sources that pass get the feed's `Url` and `ExternalKey` handed to
                // `FileSource.CreateFrom` along with the row.
                fileSourceList.Add(FileSource.CreateFrom(fileSource, feed.Url, feed.ExternalKey));
            }
            return fileSourceList;
        }

        /// <summary>
        /// Returns the parent IFeed of a child IFeed
        /// </summary>
        public IFeed GetParentFeed(Guid feedId)
        {
            return Feed.CreateFrom(_database.GetParentFeed(feedId));
        }

        public IFeed GetParentFeed(IFeed feed)
        {
            return Feed.CreateFrom(_database.GetParentFeed(feed.FeedId));
        }

        public void UnsubscribeFromFeedFilter(IFeedFilter feedFilter)
        {
            // Removes the subscription for the current account only, whatever account owns the
            // filter.
            _database.DeleteFeedSubscription(PulseContext.Current.SecurityContext.Account.Id, feedFilter.FeedFilterId);
        }

        public void SubscribeToFeedFilter(IFeedFilter feedFilter)
        {
            SubscribeToFeedFilter(feedFilter.FeedFilterId);
        }

        public List<IFeedFilter> ListAccountSubscriptions(Account account)
        {
            return ListAccountSubscriptions(account.Id);
        }

        public PageSummary GetPageSummary(Guid pageId)
        {
            return PageSummary.CreateFrom(_database.GetPage(pageId));
        }

        public IFeedFilter GetFeedFilter(IFeed entity, FeedType feedType)
        {
            List<FeedFilterRow> list = _database.ListFeedFilters(entity.FeedId);
            // Picks the first filter row of the entity whose stored int matches `feedType`. If
            // none matches, null is passed to `FeedFilter.CreateFrom`.
            return FeedFilter.CreateFrom(list.FirstOrDefault(x => x.FeedType == (int)feedType));
        }

        public bool FeedViewHasFeed(FeedViewSummary v, IFeedFilter iFeedFilter)
        {
            return _database.FeedViewHasFeed(v.Id, iFeedFilter.FeedFilterId);
        }

        public void UpdateSuggestedFeeds(SuggestedFeed suggestedFeeds)
        {
            Retry.SnapshotTransaction(() =>
            {
                // Suggested feeds share the feed-view member rows, so they are removed through
                // `DeleteFeedView` by id and then recreated with the current members and the
                // `Forced` flag.
                DeleteFeedView(suggestedFeeds.Id);
                CreateSuggestedFeed(suggestedFeeds);
            });
        }    

        public bool IsFollowing(string p)
        {
            // The text is parsed into words to find the matching search filter; with no such
            // filter, nobody can be following it.
            var a = _database.GetSearchFeedFilter(new WordParser().Parse(p));
            if(a == null)
            {
                return false;
            }   
            // True only when the current account has a subscription row for that search filter.
            var feedSub = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, a.FeedFilterId);

            if(feedSub == null)
            {
                return false;
            }
            return true;
        }

        public List<DirectMessage> ListUndeliveredDirectMessages()
        {
            var dmList = new List<DirectMessage>();
            DirectMessage d;

            foreach (var f in _database.ListUndeliveredDirectMessages())
            {
                d = DirectMessage.CreateFrom(f);
                dmList.Add(d);
            }

            return dmList;
        }

        public IEnumerable<Account> ListUndeliveredConversationMembers(Guid directMessageId)
        {
            List<Account> members = new List<Account>();
            Account a;

            foreach (var x in _database.ListUndeliveredConversationMembers(directMessageId))
            {
                a = Account.CreateFrom(x);
                members.Add(a);
            }
            return members;
        }

        public Verb GetVerb(string code)
        {
            return Verb.CreateFrom(_database.GetVerbByCode(code));
        }

        /// <summary>
        /// Static, so one cache is shared by every `FeedStore` instance in the process.
        /// </summary>
        private static Cache<Guid,Guid> _feedAvatarVersions = new Cache<Guid,Guid>();

        public IFeed CreateEntity(Guid id, string name, string url, string externalKey, EntityType entityType, IFeed parent = null)
        {
            // The security record, the feed row and its filter are created in one callback, so the
            // feed and its primary filter always use the same `securityId`.
            Retry.SnapshotTransaction(() =>
            {
                Guid securityId;
                if(parent != null)
                {
                    // A child entity reuses its parent's domain security id, so access to parent
                    // and child is shared rather than copied.
                    DomainSecurity parentSecurity = GetDomainSecurity(parent);
                    securityId = parentSecurity.Id;
                }
                else
                {
                    // A root entity gets a new security record in which the current account is
                    // Owner.
                    Access access = new Access();

                    access.PrincipalAccess.Add(new PrincipalAccess(PulseContext.Current.SecurityContext.Account, AccessLevel.Owner));

                    securityId = CreateDomainSecurity(access);
                }

                // `parent.FeedId` becomes the parent link; a null parent stores no parent, making
                // this a top-level feed.
                _database.CreateFeed(new FeedRow(id, name, securityId, entityType.Id, parent == null ? (Guid?)null : parent.FeedId, url, externalKey));

                // Each entity gets a primary feed filter with a fresh id, named like the feed and
                // tied to the same security id.
                _database.CreateFeedFilter(new FeedFilterRow(Guid.NewGuid(), id, name, null, true, securityId, 0));
            });
            // The returned `Feed` is built from the arguments, not read back from the database.
            return new Feed(id, name, entityType.Id, url, externalKey);
        }

        public void DeleteEntity(IFeed entity)
        {
            _database.DeleteFeed(entity.FeedId);
        }

        /// <summary>
        /// Give access to a Page and any of its members to another User
        /// </summary>
        public void InvitePeopleToPage(Page target, string author, List<string> emailAddresses, List<Group> groups, Access allowedPrincipals, string customMessage)
        {
            // Settings and both mail templates are loaded once before the loop and reused for
            // every address.
            var settings = _settingsStore.GetSettings();
            var subjectTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "subject");
            var registerBodyTemplate = NotificationStore.GetTemplateSection("InviteMessage", "email", "registerBody");

            // Ownership of the inviter is checked once. It decides whether invitees who lack
            // access are added or whether the invite is refused with Forbidden.
            bool isCurrentUserOwner = CanAccess(AccessLevel.Owner, target, PulseContext.Current.SecurityContext.Account, true);
            Guid[] groupIds = null;

            if (groups != null)
            {
                groupIds = groups.Select(g => g.Id).ToArray();
            }

            foreach (string emailAddress in emailAddresses)
            {
                // Each address is handled in its own `Retry.SnapshotTransaction` callback, not in
                // one callback for the whole list.
                Retry.SnapshotTransaction(() =>
                {
                    const string name = null;

                    UserAccount user = _accountStore.GetAccountByEmail(emailAddress);

                    if (user == null)
                    {
                        // The validation code goes into the invite row and into the mail as
                        // RegisterCode, which ties the sign-up mail to this invite.
                        var validationCode = Guid.NewGuid().ToString();

                        // User does not exist, so create a new account
                        user = _accountStore.CreateUser(firstName: name, emailAddress: emailAddress);
                        // The invite row links the address, the code, the inviting account and the
                        // new user's id.
                        _database.CreateInvite(Guid.NewGuid(), emailAddress, validationCode, PulseContext.Current.SecurityContext.Account.Id, user.Id);

                        var replacements = new Dictionary<string, string>
                        {
                            { "Site-Url", settings.SiteUrl }, 
                            { "CustomMessage", customMessage }, 
                            { "Author-DisplayName", author }, 
                            { "RegisterCode", validationCode }
                        };

                        // This MailMessage is NOT disposed because it's put into the queue.
                        MailMessage msg = new MailMessage(settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(), new MailAddress(emailAddress));
                        // The subject takes the raw values, since it is plain text. The body below
                        // uses HTML-encoded copies because `IsBodyHtml` is set.
                        msg.Subject = subjectTemplate.ApplyTemplate(replacements);
                        var bodyReplacements = new Dictionary<string, string>(replacements);
                        // Only the caller-supplied values are encoded. Site-Url and RegisterCode
                        // come from settings and a Guid and are used unchanged.
                        bodyReplacements["CustomMessage"] = HttpUtility.HtmlEncode(customMessage);
                        bodyReplacements["Author-DisplayName"] = HttpUtility.HtmlEncode(author);
                        msg.Body = registerBodyTemplate.ApplyTemplate(bodyReplacements);
                        msg.IsBodyHtml = true;
                        // This header asks receiving mail systems not to send automatic replies
                        // such as out-of-office notices.
                        msg.Headers["X-Auto-Response-Suppress"] = "All";

                        _mailStore.QueueMailMessage(msg);


                        // New users are added to each given group they are not in yet; existing
                        // users are never put into groups by this method.
                        if (groupIds != null)
                        {
                            foreach (Guid groupId in groupIds)
                            {
                                if (!_database.AccountIsInGroup(user.Id, groupId))
                                {
                                    _database.CreateGroupMember(new GroupMemberRow(Guid.NewGuid(), groupId, user.Id));
                                }
                            }
                        }

                        // An invitee who already has Viewer access keeps it unchanged. Otherwise
                        // only an owner may grant access, here as Contributor.
                        if (!CanAccess(AccessLevel.Viewer, target, user, true))
                        {
                            if (isCurrentUserOwner)
                            {
                                // `allowedPrincipals` is the same object for every address, so
                                // users added here build up across iterations and are all written
                                // by each `UpdateAccess` call.
                                if (!(allowedPrincipals.PrincipalAccess.Any(x => (x.Principal is UserAccount) && (((UserAccount)x.Principal).Id == user.Id))))
                                {
                                    allowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(user, AccessLevel.Contributor));
                                }
                            }
                            else
                            {
                                throw new ForbiddenPulseException();
                            }
                        }

                        // For a new user, `UpdateAccess` runs whether or not a principal was
                        // added. For an existing user, it runs only when access was missing.
                        UpdateAccess(target, allowedPrincipals);
                    }
                    else
                    {
                        if (!CanAccess(AccessLevel.Viewer, target, user, true))
                        {
                            if (isCurrentUserOwner)
                            {
                                if (!(allowedPrincipals.PrincipalAccess.Any(x => (x.Principal is UserAccount) && (((UserAccount)x.Principal).Id == user.Id))))
                                {
                                    allowedPrincipals.PrincipalAccess.Add(new PrincipalAccess(user, AccessLevel.Contributor));
                                }
                            }
                            else
                            {
                                throw new ForbiddenPulseException();
                            }

                            UpdateAccess(target, allowedPrincipals);
                        }

                        // Existing users get a page invite record and a notification instead of a
                        // registration mail.
                        _database.CreatePageInvite(Guid.NewGuid(), target.Id, PulseContext.Current.SecurityContext.Account.Id, user.Id);
                        _notificationStore.SendPageNotification(NotificationType.PageInviteNotification, user, target, PulseContext.Current.SecurityContext.Account);
                    }

                    // Users who cannot view public content and do not already follow the page are
                    // subscribed to its primary feed filter, so its content reaches them.
                    if (!canViewPublicContent(user) && !IsFollowing(target, user))
                    {
                        _database.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), GetPrimaryPageFeedFilter(target).FeedFilterId, user.Id, true));
                    }
                });
            }
        }

        public Page CreatePage2(string name, string description, string sourceUrl, SystemAccount systemAccount, FeedSource source)
        {
            Page page = null;

            // `page` is assigned inside the callback and returned once the callback has finished.
            Retry.SnapshotTransaction(() =>
            {
                // create a page under the system account
                var systemAccountPrimaryFeedFilter = _database.GetPrimaryFeedFilter(systemAccount.FeedId);
                var systemAccountPrimaryDomainSecurityId = GetDomainSecurity(GetFeedByStream(systemAccount, AccessLevel.None)).Id;

                page = CreatePage(name, description, null, true, null, true, ExternalAccessLevel.None, null, systemAccountPrimaryDomainSecurityId, systemAccountPrimaryFeedFilter.FeedId, GetEntityType(DatabaseConstants.EntityTypes.Custom), true);

                var feedFilter = GetPrimaryPageFeedFilter(page);

                // Only polling sources get a scheduled task. It runs every `PollPeriod` and
                // carries the page's `FeedFilterId` as an extension id, which links the task to
                // this page.
                if (source is PollingFeedSource)
                {
                    var task = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), string.Format("Poll system feed {0}", name), 1, DateTime.UtcNow, ((PollingFeedSource)source).PollPeriod, true);

                    task.ExtensionIds.Add("FeedFilterId", feedFilter.FeedFilterId);

                    _scheduler.Schedule(task);
                }

                // associate the source with the page feed filter
                SetFeedSource(feedFilter.FeedFilterId, source, _settingsStore.GetSettings());
            });

            return page;
        }
    }
}
