#region Imports
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Pulse.Web.Utilities;

using Pulse.Data;
using Nordetra.Data;
using System.ServiceModel.Syndication;
using System.Windows.Media;
using System.Windows.Media.Imaging;
#endregion

namespace Pulse
{
    /// <summary>
	/// Data-sources and services (logic) for streams and feeds.
	/// </summary>
	public partial class FeedStore
	{
        #region Lookup

        public Page GetPageByExternalKey(String externalKey)
        {
            Guid g;
            // A key that parses as a GUID is rewritten to the default "D" format, lower case with
            // hyphens, so braced, upper case or hyphen-free spellings of the same GUID all find
            // one page. UpdateFeed stores keys in the same form.
            if (Guid.TryParse(externalKey, out g))
            {
                externalKey = g.ToString();
            }
            return Page.CreateFrom(_database.GetPageByExternalKey(externalKey));
        }

        public Page GetPageByFeedId(Guid feedId, Boolean? ignoreDeleted = null)
        {
            return Page.CreateFrom(_database.GetPageByFeedId(feedId, ignoreDeleted));
        }

        public Object GetStreamByUrl(Uri uri)
        {
            Object result = null;

            // Configure stream URL patterns.
            //
            String[] uriTemplates = new String[]
            {
                "/streams/{stream-id}/activities",
                "/streams/{stream-id}/feeds/{feed-id}/activities",
                "/streams/{stream-id}/activities/{activity-id}",
                "/streams/{prefix}/{handle}/activities",
                "/streams/{prefix}/{handle}/feeds/{feed-id}/activities",
                "/streams/{prefix}/{handle}/activities/{activity-id}"
            };

            // Resolve the local URI for this installation.
            //
            Uri baseUri = new Uri(_settingsStore.GetSettings().SiteUrl);
            UriTemplateMatch match = null;

            // Try to recognize a valid stream URL.
            //
            foreach (String uriTemplate in uriTemplates)
            {
                // Templates are matched relative to the configured site URL, so a URL on another
                // host or under another base path matches none of them and the method returns
                // null.
                match = new UriTemplate(uriTemplate).Match(baseUri, uri);

                // The first matching template wins, so the order of the array decides which
                // variables are bound when more than one pattern could fit.
                if (match != null)
                {
                    // This URL is for a stream in this installation/deployment.
                    //
                    break;
                }
            }

            if (match != null)
            {
                if (match.BoundVariables.AllKeys.Contains("stream-id", StringComparer.InvariantCultureIgnoreCase))
                {
                    // Try to extract the stream ID.  If we don't find it, then we should
                    // return null back to the caller, indicating that the URL is for a
                    // stream in this installation, but there is no content at the specified URL.
                    //
                    String streamName = match.BoundVariables["stream-id"];

                    // This might be an ID.  If it's a GUID value, then it's an ID,
                    // otherwise it's a handle.
                    Guid streamId;

                    // A GUID stream name is looked up first as a page and then as an account, so
                    // when both exist with the same Id the page is returned.
                    if (Guid.TryParse(streamName, out streamId))
                    {
                        // Try to get the page or account using the stream ID.
                        result = GetPage(streamId);

                        if (result == null)
                        {
                            result = _accountStore.GetAccount(streamId);
                        }
                    }
                    else if (streamName.StartsWith("external.", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // return the page based on the external key    
                        result = GetPageByExternalKey(streamName.Substring(9));
                    }
                    else
                    {
                        // Try to get the account using the handle.  We'll enumerate each possible
                        // authentication provider.
                        // 
                        result = _accountStore.GetLinkedAccount("AccountProvider/Name", streamName, DatabaseConstants.AuthenticationProviders.Any);
                    }
                }
                else if (match.BoundVariables.AllKeys.Contains("prefix", StringComparer.InvariantCultureIgnoreCase)
                    && match.BoundVariables.AllKeys.Contains("handle", StringComparer.InvariantCultureIgnoreCase))
                {
                    // Try to extract the prefix and handle.  If we don't find the account, then we should
                    // return null back to the caller, indicating that the URL is for a
                    // stream in this installation, but there is no content at the specified URL.
                    //
                    String prefix = match.BoundVariables["prefix"];
                    String handle = match.BoundVariables["handle"];
                    // Prefix and handle are joined with a backslash, so prefix "CORP" and handle
                    // "jdoe" look up the linked account "CORP\jdoe".
                    String authenticationProviderHandle = String.Format("{0}\\{1}", prefix, handle);

                    // Try to get the account using the authentication provider handle.  This
                    // is the format of DOMAIN\user.
                    result = _accountStore.GetLinkedAccount("AccountProvider/Name", authenticationProviderHandle, DatabaseConstants.AuthenticationProviders.Any);
                }
            }

            // If we can access the stream return it, otherwise return nothing.
            return result;
        }

        #endregion

        public Page CreatePageForUrl(Guid parentFeedId, String url, string title, String description, String externalKey, EntityType entityType, Boolean checkAccess = true)
        {
            Page page = null;

            // The page's feed keeps the URL. Linking the URL into MyFeed's filter
            // (AddHyperlinkToFeedFilter) has no member on either back end and is left out.
            Retry.SnapshotTransaction(delegate
            {
                page = CreatePage(title, description, null, true, url, true, ExternalAccessLevel.None, externalKey, null, parentFeedId, entityType, checkAccess);
            });

            return page;
        }

        public void CreateOrUpdatePageForUrl(IHasFeed parent, String url, string title, String description, String externalKey, EntityType entityType, Boolean checkAccess = true)
        {
            Action action = null;
            Page existingPage = null;
            IFeed existingPageFeed;

            // The external key is the preferred identity; the URL is used only when no key is
            // given or no page has that key.
            if (!String.IsNullOrWhiteSpace(externalKey))
            {
                existingPage = this.GetPageByExternalKey(externalKey);
            }

            if (existingPage == null)
            {
                existingPage = GetPageByUrl(url);

                // the external key did not match and we found a page with the url
                // make sure we are not looking up a different page with the same url
                if (existingPage != null && !String.IsNullOrWhiteSpace(externalKey))
                {
                    existingPageFeed = this.GetFeed(existingPage.FeedId, null);
                    if (!String.IsNullOrWhiteSpace(existingPageFeed.ExternalKey) && !this.externalKeyEquals(existingPageFeed.ExternalKey, externalKey))
                    {
                        existingPage = null;
                    }
                }
            }

            if (existingPage == null)
            {
                // New pages default to the Group entity type when none is given; an existing page
                // keeps its entity type when none is given.
                if (entityType == null)
                    entityType = GetEntityType(DatabaseConstants.EntityTypes.Group);

                this.CreatePageForUrl(parent.FeedId, url, title, description, externalKey, entityType, checkAccess);
                return;
            }
            else if (action == null)
            {
                action = () =>
                {
                    // Name and description are written only when a non-blank value differs
                    // ignoring case, so a blank title never clears the current name and a change
                    // of case alone is not saved.
                    if (!String.IsNullOrWhiteSpace(title) && !String.Equals(existingPage.Name, title, StringComparison.InvariantCultureIgnoreCase) ||
                        !String.IsNullOrWhiteSpace(description) && !String.Equals(existingPage.Description, description, StringComparison.InvariantCultureIgnoreCase))
                    {
                        existingPage.Name = String.IsNullOrWhiteSpace(title) ? existingPage.Name : title;
                        // Unlike the title, a description that is empty but not null is written
                        // through once the update branch runs.
                        existingPage.Description = description ?? existingPage.Description;
                        this.UpdatePage(existingPage, checkAccess);
                    }

                    existingPageFeed = this.GetFeed(existingPage.FeedId, null);
                    // URL, external key and entity type are each replaced only by a non-blank or
                    // non-null value, so passing nothing leaves the stored value as it is.
                    if ((!String.IsNullOrWhiteSpace(url) && !String.Equals(existingPageFeed.Url, url, StringComparison.InvariantCultureIgnoreCase))
                        || (!String.IsNullOrWhiteSpace(externalKey) && !this.externalKeyEquals(externalKey, existingPageFeed.ExternalKey))
                        || (entityType != null && entityType.Id != existingPageFeed.EntityTypeId))
                    {
                        existingPageFeed.Url = String.IsNullOrWhiteSpace(url) ? existingPageFeed.Url : url;
                        existingPageFeed.ExternalKey = String.IsNullOrWhiteSpace(externalKey) ? existingPageFeed.ExternalKey : externalKey;
                        existingPageFeed.EntityTypeId = (entityType == null) ? existingPageFeed.EntityTypeId : entityType.Id;
                        this.UpdateFeed(existingPageFeed);
                    }
                };
            }

            Retry.SnapshotTransaction(action);
        }

        /// <summary>
        /// Both keys go through the same GUID normalisation as lookups before a case-insensitive
        /// compare, so "{ABC...}" and "abc..." are treated as equal.
        /// </summary>
        private bool externalKeyEquals(string key1, string key2)
        {
            Guid g1, g2;
            if (Guid.TryParse(key1, out g1))
            {
                key1 = g1.ToString();
            }

            if (Guid.TryParse(key2, out g2))
            {
                key2 = g2.ToString();
            }

            return string.Equals(key1, key2, StringComparison.InvariantCultureIgnoreCase);
        }

        #region Access

        public Dictionary<Object, PrincipalAccess> GetAllowedFeedFilterPrincipals(Guid feedFilterId)
        {
            Dictionary<Object, PrincipalAccess> result = new Dictionary<Object, PrincipalAccess>();
            FeedFilterRow feedFilter = _database.GetFeedFilter(feedFilterId);

            List<DomainSecurityAccountRow> accountRows = this._database.ListDomainSecurityAccounts(feedFilter.DomainSecurityId);
            foreach (DomainSecurityAccountRow row in accountRows)
            {
                Account resultPrincipal = Account.CreateFrom(row.Account);
                // Dictionary.Add throws on a duplicate key, so a principal listed twice in one
                // domain security entry makes this call fail.
                result.Add(resultPrincipal, new PrincipalAccess(resultPrincipal, row.AccessLevel));
            }

            List<DomainSecurityGroupRow> groupRows = this._database.ListDomainSecurityGroups(feedFilter.DomainSecurityId);
            foreach (DomainSecurityGroupRow row in groupRows)
            {
                Group resultPrincipal = Group.CreateFrom(row.Group);
                result.Add(resultPrincipal, new PrincipalAccess(resultPrincipal, row.AccessLevel));
            }
            
            return result;
        }

        /// <summary>
        /// Returns the principals and levels held by the domain security of the given feed, in the
        /// order the database lists them: accounts first, then groups.
        /// </summary>
        public Access GetFeedAccess(IFeed entity)
        {
            Dictionary<Object, PrincipalAccess> allowed = this.getAllowedStreamPrincipals(entity.FeedId);
            Access result = new Access();

            foreach (KeyValuePair<Object, PrincipalAccess> pair in allowed)
            {
                result.PrincipalAccess.Add(pair.Value);
            }

            return result;
        }

        // Permissions has to do with stream membership and authorship.  Granting editor permission does not
        // imply the user owns the content.  In other words, no Permissions settings are inherited from the
        // user's preferences.
        public Access GetStreamAccess(Object stream)
        {
            Dictionary<Object, PrincipalAccess> allowed;

            if (stream is Page)
            {
                allowed = this.getAllowedStreamPrincipals((Page)stream);
            }
            else if (stream is PageSummary)
            {
                allowed = this.getAllowedStreamPrincipals((PageSummary)stream);
            }
            else if (stream is ListSummary)
            {
                allowed = this.getAllowedStreamPrincipals((ListSummary)stream);
            }
            else if (stream is ListDetail)
            {
                allowed = this.getAllowedStreamPrincipals((ListDetail)stream);
            }
            else if (stream is Account)
            {
                allowed = this.getAllowedStreamPrincipals((Account)stream);
            }
            else
            {
                // Only pages, page summaries, list summaries, list details and accounts have
                // streams with access control here; any other object is rejected.
                throw new NotSupportedException();
            }

            Access result = new Access();
            foreach (KeyValuePair<Object, PrincipalAccess> pair in allowed)
            {
                result.PrincipalAccess.Add(pair.Value);
            }

            return result;
        }

        private Dictionary<Object, PrincipalAccess> getAllowedStreamPrincipals(Account account)
        {
            return getAllowedStreamPrincipals(account.FeedId);
        }

        private Dictionary<Object, PrincipalAccess> getAllowedStreamPrincipals(PageSummary page)
        {
            return getAllowedStreamPrincipals(page.FeedId);
        }

        private Dictionary<Object, PrincipalAccess> getAllowedStreamPrincipals(Page page)
        {
            return getAllowedStreamPrincipals(page.FeedId);
        }

        private Dictionary<Object, PrincipalAccess> getAllowedStreamPrincipals(ListSummary list)
        {
            return getAllowedStreamPrincipals(list.FeedId);
        }

        private Dictionary<Object, PrincipalAccess> getAllowedStreamPrincipals(ListDetail list)
        {
            return getAllowedStreamPrincipals(list.FeedId);
        }

        /// <summary>
        /// Every stream type resolves to its feed, and access always comes from that feed's domain
        /// security record.
        /// </summary>
        private Dictionary<Object, PrincipalAccess> getAllowedStreamPrincipals(Guid feedId)
        {
            Dictionary<Object, PrincipalAccess> result = new Dictionary<Object, PrincipalAccess>();
            FeedRow feed = _database.GetFeed(feedId);

            List<DomainSecurityAccountRow> accountRows = this._database.ListDomainSecurityAccounts(feed.DomainSecurityId);
            foreach (DomainSecurityAccountRow row in accountRows)
            {
                Account resultPrincipal = Account.CreateFrom(row.Account);
                result.Add(resultPrincipal, new PrincipalAccess(resultPrincipal, row.AccessLevel));
            }

            List<DomainSecurityGroupRow> groupRows = this._database.ListDomainSecurityGroups(feed.DomainSecurityId);
            foreach (DomainSecurityGroupRow row in groupRows)
            {
                Group resultPrincipal = Group.CreateFrom(row.Group);
                result.Add(resultPrincipal, new PrincipalAccess(resultPrincipal, row.AccessLevel));
            }
            
            return result;
        }

        public Guid CreateDomainSecurity(Access access)
        {
            Guid domainSecurityId = Guid.NewGuid();
            
            // When we create the domain security, we must do so without a reference
            // to a DomainSecurityProvider.  If the provider reference were set, this object
            // would be considered an extension of the provider.  That's not what we want.
            // We will give this object a unique ID.
            //
            this._database.CreateDomainSecurity(domainSecurityId, null);
            
            foreach (PrincipalAccess entry in access.PrincipalAccess)
            {
                if (entry.Principal is Group)
                {
                    // Principals that are not groups are stored as accounts, so every entry must
                    // be either a Group or an account-like principal.
                    this._database.CreateDomainSecurityGroup(Guid.NewGuid(), entry.Principal.Id, (int)entry.Level, domainSecurityId);
                }
                else
                {
                    this._database.CreateDomainSecurityAccount(Guid.NewGuid(), entry.Principal.Id, (int)entry.Level, domainSecurityId);
                }
            }

            return domainSecurityId;
        }

        /// <summary>
        /// Updates allowed principals in one call.
        /// </summary>
        /// <param name="feedFilter">The feed filter for the stream to update.</param>
        /// <param name="access">List of principals and their access that should be allowed.</param>
        public void UpdateAccess(IFeedFilter feedFilter, Access access)
        {
            UpdateAccess(this._database.GetFeedFilter(feedFilter.FeedFilterId), access);
        }

        public void UpdateAccess(IHasFeed feed, Access access)
        {
            UpdateAccess(this._database.GetFeed(feed.FeedId), access);
        }

        private void UpdateAccess(FeedFilterRow feedFilter, Access access)
        {
            this.UpdateDomainSecurity(feedFilter.DomainSecurityId, access);
        }

        public void UpdateAccess(FeedRow feed, Access access)
        {
            this.UpdateDomainSecurity(feed.DomainSecurityId, access);
        }

        public void UpdateDomainSecurity(Guid domainSecurityId, Guid? domainSecurityProviderId)
        {
            this._database.UpdateDomainSecurity(domainSecurityId,domainSecurityProviderId);
        }

        public void UpdateDomainSecurity(Guid domainSecurityId, Access access)
        {
            Action action = null;
            // A null access leaves the domain security untouched; an empty list removes every
            // principal.
            if (access != null)
            {

                if (action == null)
                {
                    action = () =>
                    {
                        // The provider reference is cleared first, so after this call the record
                        // stands on its own principal list rather than extending a provider.
                        this._database.UpdateDomainSecurity(domainSecurityId, null);

                        // Process accounts.
                        //
                        List<DomainSecurityAccountRow> existingAccountRows = this._database.ListDomainSecurityAccounts(domainSecurityId);
                        List<DomainSecurityGroupRow> existingGroupRows = this._database.ListDomainSecurityGroups(domainSecurityId);

                        foreach (PrincipalAccess allowedAccount in access.PrincipalAccess.Where(x => x.Principal is Account))
                        {
                            // Owner level is refused for any account that cannot view public
                            // content; the check runs before any row is written, and the exception
                            // rolls back the transaction.
                            if (!this._accountStore.CanViewPublicContent((Account)allowedAccount.Principal) && allowedAccount.Level == AccessLevel.Owner)
                            {
                                throw new ValidationPulseException("A customer can not be assigned as owner.");
                            }

                            DomainSecurityAccountRow existingAccount = existingAccountRows.FirstOrDefault(x => x.AccountId == allowedAccount.Principal.Id);

                            // Existing rows are updated only when the level differs, and new rows
                            // are created only for principals not yet present, so an unchanged
                            // list writes nothing.
                            if (existingAccount == null)
                            {
                                this._database.CreateDomainSecurityAccount(Guid.NewGuid(), allowedAccount.Principal.Id, (int)allowedAccount.Level, domainSecurityId);
                            }
                            else if (existingAccount.AccessLevel != allowedAccount.Level)
                            {
                                this._database.UpdateDomainSecurityAccount(existingAccount.Id, existingAccount.AccountId, (int)allowedAccount.Level, domainSecurityId);
                            }
                        }

                        // Process groups.
                        //
                        foreach (PrincipalAccess allowedGroup in access.PrincipalAccess.Where(x => x.Principal is Group))
                        {
                            DomainSecurityGroupRow existingGroup = existingGroupRows.FirstOrDefault(x => x.GroupId == allowedGroup.Principal.Id);

                            if (existingGroup == null)
                            {
                                this._database.CreateDomainSecurityGroup(Guid.NewGuid(), allowedGroup.Principal.Id, (int)allowedGroup.Level, domainSecurityId);
                            }
                            else if (existingGroup.AccessLevel != allowedGroup.Level)
                            {
                                this._database.UpdateDomainSecurityGroup(existingGroup.Id, existingGroup.GroupId, (int)allowedGroup.Level, domainSecurityId);
                            }
                        }

                        // Remove old ones.
                        // 
                        if (existingAccountRows != null)
                        {
                            foreach (DomainSecurityAccountRow existingAccount in existingAccountRows)
                            {
                                // A row is deleted when its principal Id no longer appears in the
                                // requested list; matching is by Id only, whether that Id came
                                // from an account or a group.
                                if (!access.PrincipalAccess.Any(x => x.Principal.Id == existingAccount.AccountId))
                                {
                                    this._database.DeleteDomainSecurityAccount(existingAccount.Id);
                                }
                            }
                        }

                        if (existingGroupRows != null)
                        {
                            foreach (DomainSecurityGroupRow existingGroup in existingGroupRows)
                            {
                                if (!access.PrincipalAccess.Any(x => x.Principal.Id == existingGroup.GroupId))
                                {
                                    this._database.DeleteDomainSecurityGroup(existingGroup.Id);
                                }
                            }
                        }

                        // Stale denied associations are removed last, after the principal list
                        // reaches its final state.
                        this._database.DeleteDeniedDomainSecurityAssociations(domainSecurityId);
                    };
                }

                Retry.SnapshotTransaction(action);
            }
        }

        #endregion

        /// <summary>
        /// Creates a page, with the associated stream and content stream.
        /// </summary>
        /// <remarks>
        /// A page includes a content and engagement stream.  These streams must use the same access control
        /// (domain security), and the pages must have a back reference in the parent feed in case we need to
        /// go from page to parent, or parent to page.
        /// </remarks>
        /// <param name="name">The name of the page.</param>
        /// <param name="description">The description for the page.</param>
        /// <param name="isBrowsable">This page will be visible in listings.</param>
        /// <param name="url">This is an external URL for this page.</param>
        /// <param name="silent">This flag controls whether we will publish an activity when this page is created.</param>
        /// <param name="entityType">The type of content this page represents, if any.  This is optional.</param>
        /// <returns>The new, blank page.</returns>
        public Page CreatePage(String name, String description, String emailAddress, Boolean isBrowsable = true, String url = null, Boolean silent = false, ExternalAccessLevel externalAccess = ExternalAccessLevel.None, String externalKey = null, Guid? domainSecurityId = null, Guid? parentFeedId = null, EntityType entityType = null, Boolean checkAccess = true, Access access = null)
        {
            // All checks run before the transaction, so a rejected request writes nothing.
            if (checkAccess && !this.CanCreatePages())
            {
                throw new ForbiddenPulseException();
            }

            if (String.IsNullOrWhiteSpace(name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }
            // Do not check for duplicate pages for a url, this url may have multiple pages
            if (String.IsNullOrWhiteSpace(url) && this.GetPageByName(name) != null)
            {
                throw new DuplicateActionPulseException(PublicResourceStrings.GetString("GroupAlreadyExists"));
            }

            // check for duplicate external keys
            if (!String.IsNullOrWhiteSpace(externalKey) && this.GetPageByExternalKey(externalKey) != null)
            {
                throw new DuplicateActionPulseException(PublicResourceStrings.GetString("GroupExternalKeyAlreadyExists"));
            }

            // check for duplicate email address
            if (!String.IsNullOrWhiteSpace(emailAddress))
            {
                Page existingPageWithEmail = this.GetPageByEmailAddress(emailAddress);

                if (existingPageWithEmail != null)
                {
                    throw new DuplicateActionPulseException(PublicResourceStrings.GetString("GroupEmailAddressAlreadyExists"));
                }
            }

            Guid pageId = Guid.NewGuid();
            Page page = null;

            Retry.SnapshotTransaction(() =>
            {

                var currentEntityType = DatabaseConstants.EntityTypes.Group;
                if (entityType != null)
                    currentEntityType = entityType.Id;

                // The page row starts with an empty feed Id, which is filled in once the default
                // feeds exist, because the feeds must be created first.
                PageRow pageRow = new PageRow(Guid.Empty, pageId, name, description, DateTime.UtcNow, isBrowsable, (int)externalAccess, emailAddress);

                // Create a default set of page feeds.
                FeedRow pageFeedRow = this.createDefaultPageFeeds(pageRow, parentFeedId, currentEntityType, domainSecurityId, url, externalKey);

                pageRow.FeedId = pageFeedRow.Id;

                // Save the page.
                this._database.CreatePage(pageRow);

                // Create a page related activity
                if (!silent)
                {
                    // A creation activity is published only for pages that are both not silent and
                    // browsable, so hidden pages are never announced in MyFeed.
                    if (isBrowsable)
                    {
                        this._database.CreatePageRelatedActivity(
                            new PageRelatedActivityRow(Guid.NewGuid(), pageId, (int)PageRelatedActivities.Created, PulseContext.Current.SecurityContext.Account.Id, null),
                            new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                    }
                }

                page = new Page(pageFeedRow.Id, pageId, name, description, DateTime.UtcNow, emailAddress, isBrowsable, externalAccess);

                // Explicit access is applied after the page exists and inside the same
                // transaction, so the subscription check below sees the new permissions.
                if (access != null)
                {
                    this.UpdateAccess((IHasFeed)page, access);
                }

                // If we're actually leaving the page in a default state and the user can access it, then subscribe to the page.
                if (url == null && this.CanAccess(AccessLevel.Viewer, page, null, false))
                {
                    this.SubscribeToPage(page);
                }
            });

            return page;
        }

        /// <summary>
        /// Retrieves the thumbnail file associated with an activity's hyperlink.
        /// </summary>
        /// <param name="thumbnailId">Id of the hyperlink thumbnail being requested</param>
        /// <param name="fileName">File name associated with the thumbnail</param>
        /// <param name="contentType">Content type associated with the thumbnail</param>
        /// <returns>File/Image being returned</returns>
        public Byte[] GetThumbnailFile(Guid thumbnailId, out String fileName, out String contentType)
        {
            HyperlinkThumbnailRow thumbRow = this._database.GetHyperlinkThumbnail(thumbnailId);

            // An unknown thumbnail Id yields null data with null file name and content type rather
            // than an exception.
            if (thumbRow != null)
            {
                FileRow imageRow = this._database.GetFile(thumbRow.FileId);
                fileName = imageRow.FileName;
                contentType = imageRow.ContentType;
                return imageRow.Data;
            }

            fileName = null;
            contentType = null;
            return null;
        }

        /// <summary>
        /// Retrieves web preview information for the given URL either from cache or by performing a lookup
        /// </summary>
        /// <param name="url">URL to retrieve the web preview for</param>
        /// <returns>Web preview for the URL.</returns>
        public LinkMetadata GetLinkMetadata(String url)
        {
            // First try to retrieve from cache
            HyperlinkRow row = this._database.GetHyperlink(url);
            List<HyperlinkThumbnailRow> thumbs = new List<HyperlinkThumbnailRow>();

            // A preview is fetched from the web only when no hyperlink row exists yet for this
            // exact url string. Once the row is stored, later calls reuse its title and
            // description and never refresh them.
            if (row == null)
            {
                // Build the preview for the url, and store in database
                WebPreviewLoader loader = new WebPreviewLoader();
                WebPreviewInfo info = loader.GetPreviewForUrl(url);

                // The hyperlink row is created before any thumbnails so that each thumbnail row
                // can reference its Id.
                row = new HyperlinkRow(Guid.NewGuid(), info.PageTitle, info.MetaDescription, url);

                // Create this misnomered HyperlinkRow for each web page url we cache
                this._database.CreateHyperlink(row);

                MemoryStream imageData = new MemoryStream();

                foreach (ImageContainer image in info.Images)
                {
                    // The one MemoryStream is reused for every image; truncating it to zero keeps
                    // bytes of the previous PNG from trailing into this one.
                    imageData.SetLength(0);
                    BitmapSource resizedImageToSave = image.Image;

                    // The original pixel size is read from the source image before any resizing,
                    // so the thumbnail row records the dimensions of the image as found on the
                    // page, not of the stored PNG.
                    Int32 originalWidth = image.Image.PixelWidth;
                    Int32 originalHeight = image.Image.PixelHeight;

                    // Resize image if it's larger than 200px along either axis
                    if (resizedImageToSave.PixelHeight > 200 || resizedImageToSave.PixelWidth > 200)
                    {
                        const int maxThumbnailSize = 200;
                        // This bitmap is the one saved as a PNG, so only images over 200 pixels
                        // along either axis are replaced by a TransformedBitmap before encoding.
                        ScaleTransform resizeTransform = new ScaleTransform((double)maxThumbnailSize / Math.Max(resizedImageToSave.PixelWidth, resizedImageToSave.PixelHeight), (double)maxThumbnailSize / Math.Max(resizedImageToSave.PixelWidth, resizedImageToSave.PixelHeight));
                        resizedImageToSave = new TransformedBitmap(resizedImageToSave, resizeTransform);
                    }

                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(resizedImageToSave));
                    pngEncoder.Save(imageData);

                    // Store image in database
                    Retry.SnapshotTransaction(() =>
                    {
                        FileRow imageRow = new FileRow(Guid.NewGuid(), "thumnail.png", "image/png", PulseContext.Current.SecurityContext.Account.Id, imageData.ToArray(), null);
                        this._database.CreateFile(imageRow);

                        HyperlinkThumbnailRow thumbRow = new HyperlinkThumbnailRow(Guid.NewGuid(), row.Id, imageRow.Id, image.UriSource.ToString(), originalWidth, originalHeight);
                        this._database.CreateHyperlinkThumbnail(thumbRow);
                        thumbs.Add(thumbRow);
                    });
                }
            }

            // The list is always reloaded from the database, so the result is the same whether the
            // preview was just built or already cached.
            thumbs = this._database.ListHyperlinkThumbnails(row.Id);
            return new LinkMetadata(row.Title, row.Description, thumbs.Select(x => new LinkThumbnail(x.SourceUrl)));
        }

        /// <summary>
        /// Updates an existing feed.
        /// </summary>
        /// <param name="feed">Represents the feed to update</param>
        public void UpdateFeed(IFeed feed)
        {
            FeedRow row = this._database.GetFeed(feed.FeedId);
            row.Name = feed.Name;
            row.Url = feed.Url;
            row.EntityTypeId = feed.EntityTypeId;
            row.ExternalKey = feed.ExternalKey;
            Guid g;
            // External keys that are GUIDs are stored in normalised "D" form so lookups by
            // GetPageByExternalKey match regardless of how the GUID was written.
            if (Guid.TryParse(row.ExternalKey, out g))
            {
                row.ExternalKey = g.ToString();
            }

            this._database.UpdateFeed(row);
        }

        /// <summary>
        /// Updates an existing page.
        /// </summary>
        /// <param name="page">Represents the page to update</param>
        /// <param name="checkAccess">Indicates whether to check if the invoking user (context) has permission to edit the page. Default value is true.</param>
        /// <param name="invalidateCache">Indicates whether to invalidate the cache for the page. Default value is false.</param>
        public void UpdatePage(Page page, Boolean checkAccess = true, Boolean invalidateCache = false)
        {
            // Editing a page needs Owner level, not Editor, when access is checked.
            if (checkAccess && !this.CanAccess(AccessLevel.Owner, page))
            {
                throw new ForbiddenPulseException();
            }

            if (String.IsNullOrWhiteSpace(page.Name))
            {
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));
            }

            // check for duplicate email address
            if (!String.IsNullOrWhiteSpace(page.EmailAddress))
            {
                Page existingPageWithEmail = this.GetPageByEmailAddress(page.EmailAddress);

                // The email address stays unique across pages; the page itself is excluded so
                // saving it unchanged is allowed.
                if (existingPageWithEmail != null && existingPageWithEmail.Id != page.Id)
                {
                    throw new DuplicateActionPulseException("A page with the same email address exists.  The page email address must be unique.");
                }
            }

            Retry.SnapshotTransaction(() =>
            {
                PageRow pageRow = new PageRow(page.FeedId, page.Id, page.Name, page.Description, page.CreatedUtc, page.IsBrowsable, (Int32)page.ExternalAccessLevel, page.EmailAddress);
                this._database.UpdatePage(pageRow);

                // Update the names of the default page feeds if they are dependent on this page's name
                this.updateDefaultPageFeedNames(pageRow);
            });

            if (invalidateCache)
            {
                // Invalidate activities for the entire page - content, and events assigned to only this group and general.
                for (int i = 0; i <= 2; i++)
                {
                    foreach (Guid g in Backend.Current.Activities.GetFeedFilterActivityIds(GetPrimaryPageFeedFilter(page).FeedFilterId, i, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None, "", ActivityOrder.None))
                    {
                        Backend.Current.Activities.Cache.InvalidateActivity(g);
                    }
                }
            }
        }

        /// <summary>
        /// Searches pages and returns PageSummary objects as a result.
        /// </summary>
        /// <param name="phrase">The phrase to search for in the pages names</param>
        /// <param name="account">The Account subscriber, may be null</param>
        /// <param name="rowsTotal">The total number of rows for paging</param>
        /// <param name="pagingSize">The number of rows to return, the paging size</param>
        /// <param name="currentPage">The current page being displayed, zero-based</param>
        /// <param name="view">The view of which pages are returned: Categories, Associations, All or Default</param>
        /// <returns>Returns a list of pages in PageSummary form which match the phrase</returns>
        public List<PageSummary> FindPages(String phrase, Account account, out int rowsTotal, Int32 pagingSize, Int32 currentPage, EntityListViewType view = EntityListViewType.All, EntityType entityType = null)
        {
            rowsTotal = 0;
            var result = new List<PageSummary>();

            // A null or empty phrase falls back to plain listing by view; whitespace-only phrases
            // are still sent to the search.
            if (phrase != null && phrase != "")
            {
                // Without an entity type the search is limited to Group pages.
                foreach (PageRow row in _database.FindPages(PulseContext.Current.SecurityContext.Account.Id, phrase, out rowsTotal, account != null ? (Guid?)account.Id : null, pagingSize, currentPage, entityType == null ? DatabaseConstants.EntityTypes.Group : (Guid?)entityType.Id))
                {
                    // Search results always report ExternalAccessLevel.None and a zero count,
                    // whatever the stored page holds.
                    result.Add(new PageSummary(row.FeedId, row.Id, row.Name, row.Description, row.CreatedUtc, row.EmailAddress, row.IsBrowsable, ExternalAccessLevel.None, new Int32()));
                }
            }
            else
            {
                result = this.ListPages(out rowsTotal, pagingSize, currentPage, view);
            }

            return result;
        }

        // returns the pages where the feed has the matching entity type id
        public List<PageSummary> FindSystemPages(String phrase, Account account, out int rowsTotal, Int32 pagingSize, Int32 currentPage, EntityListViewType view = EntityListViewType.All, EntityType entityType = null)
        {
            rowsTotal = 0;
            var result = new List<PageSummary>();

            if (phrase != null && phrase != "")
            {
                // Unlike FindPages, a missing entity type is passed as null instead of defaulting
                // to Group.
                foreach (PageRow row in _database.FindSystemPages(PulseContext.Current.SecurityContext.Account.Id, phrase, out rowsTotal, account != null ? (Guid?)account.Id : null, pagingSize, currentPage, entityType != null ? (Guid?)entityType.Id : null))
                {
                    result.Add(new PageSummary(row.FeedId, row.Id, row.Name, row.Description, row.CreatedUtc, row.EmailAddress, row.IsBrowsable, ExternalAccessLevel.None, new Int32()));
                }
            }
            else
            {
                result = this.ListPages(out rowsTotal, pagingSize, currentPage, view);
            }

            return result;
        }
	}
}
