/*
 * Serves the MongoDB-backed data class with follower and user listings, an age-based purge of
 * activity-related records, files and images, and single-document updates to accounts, images,
 * lists, activities, providers, clients, feeds and groups. Follower lookups go from a list or page
 * to its feed document, collect the feedFilterId of each of its filters and pass them to
 * getUserFollowerQuery to match accounts. ListUsers collects query clauses in a list, ANDs them,
 * counts the matches and then applies paging and sort to the cursor. Most update methods run with
 * SafeMode.True and throw ItemNotFoundException when the server reports no affected document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Data;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        public List<object> ListUserFollowersByListId(Guid listId)
        {
            // get feed filter ids for list
            var feedDoc = getListFeedDocument(listId);
            // The projection is lazy and only runs when getUserFollowerQuery enumerates it; each
            // account document found is then shaped by getAccountRow.
            var feedFilterIds = getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid);

            // get all user accounts following the list feed
            var accDocs = Accounts.Find(getUserFollowerQuery(feedFilterIds));
            return accDocs.Select(x => getAccountRow(x)).ToList();
        }

        public List<object> ListUserFollowersByPageId(Guid pageId)
        {
            // get feed filter ids for page
            var pgDoc = Pages.FindOne(Query.EQ("pageId", pageId));
            // FindOne returns null for an unknown pageId, so the indexer here throws instead of
            // the method returning an empty list.
            var feedDoc = getFeedDoc(pgDoc["feedId"].AsGuid);
            var feedFilterIds = getFeedFilters(feedDoc).Select(x => x["feedFilterId"].AsGuid);

            // get all user accounts following the page feed
            var accDocs = Accounts.Find(getUserFollowerQuery(feedFilterIds));
            return accDocs.Select(x => getAccountRow(x)).ToList();
        }

        public List<object> ListUserFollowingByAccountId(Guid accountId)
        {
            // get all user accounts whose feed it follows
            int rowsTotal;
            // Reuses the shared listAccounts with the FollowedByMe view for this account; the
            // count it reports through rowsTotal is discarded.
            return listAccounts("user", null, EntityListViewType.FollowedByMe, accountId, out rowsTotal, null, null).Select(x => getAccountRow(x)).ToList();
        }

        public List<UserRow> ListUsers(Guid? currentAccountId, out int rowsTotal, string view = "all", bool? excludeUnregistered = null, bool? includeCustomers = null, bool? includeDisabledUser = null, int? pagingSize = null, int? currentPage = null)
        {
            // Every view starts from these two clauses, so only non-deleted documents of type user
            // are ever counted or returned.
            var queriesList = new List<QueryComplete>
                                {
                                  Query.EQ("type", "user"),
                                  Query.EQ("deleted", false),
                                };

            // The view is checked case-insensitively against six names; any other value, including
            // null, fails every comparison and throws ArgumentException before any query runs.
            if ((string.Compare(view, "all", StringComparison.InvariantCultureIgnoreCase) != 0) &&
                (string.Compare(view, "new-people", StringComparison.InvariantCultureIgnoreCase) != 0) &&
                (string.Compare(view, "people-near-you", StringComparison.InvariantCultureIgnoreCase) != 0) &&
                (string.Compare(view, "most-followed", StringComparison.InvariantCultureIgnoreCase) != 0) &&
                (string.Compare(view, "most-updates", StringComparison.InvariantCultureIgnoreCase) != 0) &&
                (string.Compare(view, "followed-by-me", StringComparison.InvariantCultureIgnoreCase) != 0))
            {
                throw new ArgumentException(string.Format("Unknown view '{0}'.", view), "view");
            }

            if (string.Compare(view, "people-near-you", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // This view needs currentAccountId, since Value throws on null; only accounts
                // whose location equals the caller's exactly are kept.
                var account = (UserAccount)GetAccount(currentAccountId.Value);
                queriesList.Add(Query.EQ("location", account.Location));
            }

            // find all user accounts that the current user is following
            if (string.Compare(view, "followed-by-me", StringComparison.InvariantCultureIgnoreCase) == 0 && currentAccountId.HasValue)
            {
                // get all the feed filters of the current user that he's subscribed to
                var feedFilterIds = getAccountSubscribedFeedFilters(currentAccountId.Value);

                // get all feed ids the current user is followed
                var feedDocs = Feeds.Find(Query.And(
                                            Query.EQ("feedKind", "account"),
                                            Query.NE("accountId", BsonNull.Value),
                                            Query.In("filters.feedFilterId", feedFilterIds.ToBsonArray())));

                // get the list of accounts ids of all users that are followed by current user
                var accountIds = feedDocs.Select(x => x["accountId"].AsGuid);
                // If the caller follows no account feeds, the In clause gets an empty array and
                // matches nothing. Without currentAccountId this clause is never added and the
                // view behaves like all.
                queriesList.Add(Query.In("accountId", accountIds.ToBsonArray()));
            }

            if (currentAccountId != null)
            {
                // The caller is always left out of their own listing, whatever the view.
                queriesList.Add(Query.NE("accountId", currentAccountId.Value));
            }

            if (!includeDisabledUser.GetValueOrDefault(false))
            {
                // Disabled accounts are excluded unless includeDisabledUser is explicitly true;
                // null counts as false.
                queriesList.Add(Query.EQ("disabled", false));
            }

            // assemble query
            var query = Query.And(queriesList.ToArray());

            // get rows total
            rowsTotal = (int)Accounts.Count(query);

            // get rows
            var rows = Accounts.Find(query);

            // paging
            if (pagingSize != null)
            {
                // rowsTotal was counted before the limit, so it holds the full match count, not
                // the page size. Limit, skip and sort are set on the cursor before the Select
                // enumerates it, so they all take effect; views all, people-near-you and
                // followed-by-me get no explicit sort.
                rows.SetLimit(pagingSize.Value);
                // currentPage is zero-based: size 20 and page 2 skip 40 documents and return the
                // 41st to 60th; a page without a size is ignored.
                if (currentPage != null)
                    rows.SetSkip(pagingSize.Value * currentPage.Value);
            }

            // sort
            if (string.Compare(view, "new-people", StringComparison.InvariantCultureIgnoreCase) == 0)
                rows.SetSortOrder(SortBy.Descending("createdUtc"));
            else if (string.Compare(view, "most-followed", StringComparison.InvariantCultureIgnoreCase) == 0)
                rows.SetSortOrder(SortBy.Descending("accountStats.totalFollows"));
            else if (string.Compare(view, "most-updates", StringComparison.InvariantCultureIgnoreCase) == 0)
                rows.SetSortOrder(SortBy.Descending("accountStats.totalUpdates"));

            // extract and return results
            return rows.Select(x => getUserRow(x)).ToList();
        }

        /* Admin
         * ------------------------------------------------------------------ */
        public void RunArchive(int maxMessageAgeInSeconds)
        {
            // For 86400 seconds the cutoff is one day before now; only records posted strictly
            // earlier than it are touched.
            var expirationDate = DateTime.UtcNow.AddSeconds(-maxMessageAgeInSeconds);

            // The same cutoff is applied separately below to files and images, so those are chosen
            // by their own postedUtc, not by link to these activities.
            var activityDocs = Activities.Find(Query.LT("postedUtc", expirationDate));
            // The ids come from the activities and also from their nested comments, likes, history
            // and answers, so notifications about replies are removed with their parent.
            var activityIds = getActivityIds(activityDocs);

            //Notifications
            Notifications.Remove(Query.In("referencedActivityId", activityIds.ToBsonArray()));

            //ActivityDeliveries
            ActivityDeliveries.Remove(Query.In("activityId", activityIds.ToBsonArray()));

            // fileDocs is a cursor enumerated twice below, once per Select, so the query runs once
            // for the GridFS ids and again for the file ids.
            var fileDocs = Files.Find(Query.LT("postedUtc", expirationDate));
            // The stored GridFS content is deleted by gridFSId first, then the metadata documents
            // in Files by fileId.
            GridFS.Delete(Query.In("_id", new BsonArray(fileDocs.Select(x => x["gridFSId"]))));
            Files.Remove(Query.In("fileId", fileDocs.Select(x => x["fileId"].AsGuid).ToBsonArray()));

            // Images are removed by date in one call without being read first.
            Images.Remove(Query.LT("postedUtc", expirationDate));
        }

        /// <summary>
        /// The ids of the activities and of everything held inside them: comments, likes, history
        /// and answers, with the comments and likes of each answer. Entries without a non-null
        /// activityId are skipped, and duplicate ids are kept.
        /// </summary>
        private IEnumerable<Guid> getActivityIds(IEnumerable<MongoDB.Bson.BsonDocument> docs)
        {
            // selfAndChildren flattens each document, so an activity with two comments gives up to
            // three ids. ToList materializes the result once, because RunArchive turns it into a
            // BsonArray twice.
            return docs.SelectMany(selfAndChildren).Where(x => x.ContainsNotNull("activityId")).Select(x => x["activityId"].AsGuid).ToList();
        }

        /* Avatar functions
         * ------------------------------------------------------------------ */
        public void SetAccountAvatar(Guid accountId, ImageRow image)
        {
            // The image is created first so the account never points at an imageId that has no
            // Images document.
            CreateImage(image);
            SetAccountAvatar(accountId, image.Id);
        }

        public void SetAccountAvatar(Guid accountId, Guid imageId)
        {
            // Deleted accounts count as missing here and in the update below.
            var accountRow = Accounts.FindOne(Query.And(Query.EQ("accountId", accountId), Query.EQ("deleted", false)));
            if (accountRow == null)
                throw new ItemNotFoundException();
            // Guid.Empty marks an account that had no avatar, which skips clearing the old image's
            // flag.
            var oldImageId = Guid.Empty;
            if (accountRow.Contains("avatarImageId"))
                oldImageId = accountRow["avatarImageId"].AsGuid;
            // Avatar changes run as separate, non-atomic updates in this order; if a later image
            // update throws, the account already points at the new image.
            var result = Accounts.Update(Query.And(Query.EQ("accountId", accountId), Query.EQ("deleted", false)), Update.Set("avatarImageId", imageId), SafeMode.True);
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
            if (oldImageId != Guid.Empty)
            {
                // When the old and new ids are the same, the flag is cleared here and set again
                // below, ending true.
                result = Images.Update(Query.EQ("imageId", oldImageId), Update.Set("isAvatar", false), SafeMode.True);
                if (result.DocumentsAffected < 1)
                    throw new ItemNotFoundException();
            }
            // A missing Images document for the new id throws after the account and old image were
            // already changed.
            result = Images.Update(Query.EQ("imageId", imageId), Update.Set("isAvatar", true), SafeMode.True);
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /* Lists
         * ------------------------------------------------------------------ */
        public void SetListParent(Guid listId, Guid? listParentId)
        {
            SafeModeResult result;
            // A null parent removes the field rather than storing null.
            if (listParentId.HasValue)
                result = Lists.Update(Query.EQ("listId", listId), Update.Set("listParentId", listParentId.Value), SafeMode.True);
            else
                result = Lists.Update(Query.EQ("listId", listId), Update.Unset("listParentId"), SafeMode.True);
            // The list is matched by listId alone, with no deleted check.
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /* MessageTexts
         * ------------------------------------------------------------------ */
        public void SetMessageText(Guid id, string title, string text, string html)
        {
            // The title, text and html are replaced and the words indexed anew. Deleted activities count as not found.
            var words = new Pulse.Text.WordParser().Parse(text + " " + title);
            // title and html pass through optional while text is stored as given; keywords are
            // rebuilt from the words of text and title, so stale keywords from the old text are
            // replaced.
            var result = Activities.Update(Query.And(Query.EQ("activityId", id), Query.EQ("deleted", false)), Update.Set("title", optional(title)).Set("text", text).Set("html", optional(html)).Set("keywords", keywords(words)), SafeMode.True);
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /* Authentication providers
         * ------------------------------------------------------------------ */
        public void UpdateAuthenticationProvider(Guid id, string settings)
        {
            // No SafeMode is passed and no result checked, so an unknown id never raises
            // ItemNotFoundException.
            var authProvider = _database.GetCollection("authenticationProviders");
            var doc = new BsonDocument();
            doc["authenticationProviderId"] = id;
            doc["settings"] = settings;
            // Update.Replace swaps the whole matched document for one holding only the id and
            // settings; with no upsert, an unknown id changes nothing.
            authProvider.Update(Query.EQ("authenticationProviderId", id), Update.Replace(doc));
        }

        /* Domain security providers
         * ------------------------------------------------------------------ */
        public void UpdateDomainSecurityProvider(Guid id, string settings)
        {
            // Same replace-by-id pattern as authentication providers, against the
            // domainSecurityProviders collection.
            var authProvider = _database.GetCollection("domainSecurityProviders");
            var doc = new BsonDocument();
            doc["domainSecurityProviderId"] = id;
            doc["settings"] = settings;
            authProvider.Update(Query.EQ("domainSecurityProviderId", id), Update.Replace(doc));
        }

        /* Clients
         * ------------------------------------------------------------------ */
        public void UpdateClient(ClientRow client)
        {
            var doc = new BsonDocument();
            doc["clientId"] = client.Id;
            doc["name"] = client.Name;
            doc["clientKey"] = client.ClientKey;
            // url goes through optional while the other fields are written as given.
            doc["url"] = optional(client.Url);
            doc["isApp"] = client.IsApp;
            // The whole client document is replaced, so any field not set here is lost.
            var res = this.Clients.Update(Query.EQ("clientId", client.Id), Update.Replace(doc), SafeMode.True);
            if (res.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /* Feeds
         * ------------------------------------------------------------------ */
        public void UpdateFeed(FeedRow row)
        {
            // Only the name changes; deleted feeds count as not found, the same as in
            // UpdateFeedName.
            var res = Feeds.Update(Query.And(Query.EQ("feedId", row.Id), Query.EQ("deleted", false)), Update.Set("name", row.Name), SafeMode.True);
            if (res.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        public void UpdateFeedFilterName(Guid feedFilterId, string name, string description)
        {
            // The positional $ updates the filter element that matched filters.feedFilterId in the
            // query, leaving the feed's other filters untouched.
            var res = Feeds.Update(Query.And(Query.EQ("filters.feedFilterId", feedFilterId), Query.EQ("deleted", false)), Update.Set("filters.$.name", name).Set("filters.$.description", optional(description)), SafeMode.True);
            if (res.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        public void UpdateFeedName(Guid feedId, string name)
        {
            var res = Feeds.Update(Query.And(Query.EQ("feedId", feedId), Query.EQ("deleted", false)), Update.Set("name", name), SafeMode.True);
            if (res.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /* Groups
         * ------------------------------------------------------------------ */
        public void UpdateGroupSetting(GroupSettingRow row)
        {
            // Only hostSiteUrl is written; the group is matched by groupSettingId with no deleted
            // check.
            var res = Groups.Update(
                Query.EQ("groupSettingId", row.Id),
                Update.Set("hostSiteUrl", row.HostSiteUrl),
                SafeMode.True);

            if (res.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /* Lists
         * ------------------------------------------------------------------- */
        public void UpdateList(ListRow list)
        {
            var update = Update.Set("name", list.Name);
            // A null description leaves the stored one unchanged, so this method cannot clear a
            // description; the name is always overwritten.
            if (list.Description != null)
                update = update.Set("description", list.Description);
            var res = Lists.Update(
                Query.EQ("listId", list.Id),
                update,
                SafeMode.True);
            if (res.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }
    }
}
