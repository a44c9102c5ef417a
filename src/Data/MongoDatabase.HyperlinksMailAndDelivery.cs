/*
 * Stores and reads the program's records in MongoDB: images, files kept in GridFS with a metadata
 * document, groups, hyperlinks with thumbnails embedded in them, invites, lists, logins, mail
 * messages and activities. Activities are first inserted with a sequence number taken from the
 * activity counter. They are then handed to createActivityDelivery, which writes one delivery
 * record per feed filter and increments that filter's updates count inside its feed. Thumbnails
 * live in the hyperlink's thumbnails array, so finding or removing one means querying the parent
 * hyperlink. Deletes and checked updates use SafeMode.True so that DocumentsAffected can be read,
 * and they throw ItemNotFoundException when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using Nordetra.Data;
using MongoDB.Driver.GridFS;
using System.IO;

namespace Pulse.Data
{
    public partial class MongoDatabase:  IDatabase
    {
        /// <summary>
        /// Differs from GetAccountAvatarWithoutData only in the flag it passes to getAccountAvatar:
        /// true here, false there.
        /// </summary>
        public ImageRow GetAccountAvatar(Guid accountId)
        {
            return getAccountAvatar(accountId, true);
        }

        public ImageRow GetAccountAvatarWithoutData(Guid accountId)
        {
            return getAccountAvatar(accountId, false);
        }

        public ImageRow GetImage(Guid imageId)
        {
            // FindOne yields null when no image has this id, and that null is passed to
            // getImageRow as it is.
            return getImageRow(Images.FindOne(Query.EQ("imageId", imageId)), true);
        }

        /// <summary>
        /// Reads every image document and makes one summary per document, in cursor order; an empty
        /// collection gives an empty list.
        /// </summary>
        public List<ImageSummary> ListImages()
        {
            var docs = Images.FindAll();
            var result = new List<ImageSummary>();

            foreach (var doc in docs)
            {
                result.Add(getImageSummary(doc));
            }
            return result;
        }

        /// <summary>
        /// Writes the file's bytes to GridFS, then inserts a metadata document into Files that
        /// points at them; version starts at 0 and deleted at false.
        /// </summary>
        public void CreateFile(FileRow file)
        {
            BsonDocument fileInfoDoc = new BsonDocument();

            fileInfoDoc["fileId"] = file.Id;
            // fileDataId is a new Guid on every call, separate from file.Id.
            fileInfoDoc["fileDataId"] = System.Guid.NewGuid();
            fileInfoDoc["filename"] = file.FileName;
            fileInfoDoc["contentType"] = file.ContentType;
            fileInfoDoc["createdBy"] = file.CreatedBy;
            fileInfoDoc["postedUtc"] = DateTime.UtcNow;
            fileInfoDoc["version"] = 0;
            fileInfoDoc["deleted"] = false;
            fileInfoDoc["url"] = optional(file.Url);

            // The upload has to finish first, because its id is written into the metadata
            // document. If the insert fails, the GridFS data stays behind. A linked file has no
            // data and stores none.
            MongoGridFSFileInfo fileInfo = GridFS.Upload(new MemoryStream(file.Data ?? new byte[0], false), file.FileName);

            // gridFSId is what links the metadata document to its GridFS data.
            fileInfoDoc["gridFSId"] = fileInfo.Id;
            // The length is the one GridFS reports for the upload, so a file whose Data is null is
            // recorded with 0.
            fileInfoDoc["dataLength"] = fileInfo.Length;

            Files.Insert(fileInfoDoc);
        }

        /// <summary>
        /// Sorts the file's documents by version, highest first, and takes the top one, so versions
        /// 0, 1 and 2 give the version 2 document; with no match, First throws
        /// InvalidOperationException.
        /// </summary>
        private BsonDocument getMostRecentFileVersion(Guid fileId)
        {
            return Files.Find(Query.EQ("fileId", fileId)).SetSortOrder(SortBy.Descending("version")).First();
        }

        /// <summary>
        /// Appends the member to the group's members array; the update is not checked, so a missing
        /// group raises nothing, and pushing the same member twice stores it twice.
        /// </summary>
        public void CreateGroupMember(GroupMemberRow row)
        {
            var member = new BsonDocument();

            member["groupMemberId"] = row.Id;
            member["accountId"] = row.AccountId;

            Groups.Update(Query.EQ("groupId", row.GroupId), Update.Push("members", member));
        }

        public void CreateGroupSetting(GroupSettingRow row)
        {
            // The setting's fields are set on the group document itself rather than kept in a
            // separate collection.
            var result = Groups.Update(Query.EQ("groupId", row.GroupId), Update
                .Set("groupSettingId", row.Id)
                .Set("hostSiteUrl", row.HostSiteUrl)
                , SafeMode.True);

            // Zero affected documents means no group has this id.
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Inserts a standalone hyperlink document without checking whether the same linkUrl is
        /// already stored, unlike IndexHyperlink.
        /// </summary>
        public void CreateHyperlink(HyperlinkRow row)
        {
            var link = new BsonDocument();

            link["hyperlinkId"] = row.Id;
            link["title"] = optional(row.Title);
            link["linkUrl"] = row.LinkUrl;
            link["description"] = optional(row.Description);
            link["createdUtc"] = row.CreatedUtc;

            Hyperlinks.Insert(link);
        }

        public void CreateHyperlinkThumbnail(HyperlinkThumbnailRow thumb)
        {
            var thumbnail = new BsonDocument();

            thumbnail["thumbnailId"] = thumb.Id;
            thumbnail["fileId"] = thumb.FileId;
            thumbnail["height"] = thumb.Height;
            thumbnail["width"] = thumb.Width;
            thumbnail["sourceUrl"] = thumb.SourceUrl;

            // The thumbnail is embedded in its hyperlink's thumbnails array, so an unknown
            // hyperlink id leaves nothing changed and triggers the exception below.
            var result = Hyperlinks.Update(Query.EQ("hyperlinkId", thumb.HyperlinkId), Update.Push("thumbnails", thumbnail), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Finds the hyperlink that holds this thumbnail inside its thumbnails array. If no
        /// hyperlink matches, the result is null.
        /// </summary>
        public HyperlinkThumbnailRow GetHyperlinkThumbnail(Guid id)
        {
            // A query on the dotted path thumbnails.thumbnailId matches the hyperlink whose array
            // holds an element with this id.
            var hyperlink = Hyperlinks.FindOne(Query.EQ("thumbnails.thumbnailId", id));
            if (hyperlink == null) return null;

            // The query has already matched an element with this id, so First finds it in the
            // array.
            var thumbnail = hyperlink["thumbnails"].AsBsonArray.OfType<BsonDocument>().First(x => x["thumbnailId"].AsGuid == id);

            // The embedded thumbnail stores no hyperlink id, so it is taken from the parent
            // document.
            return getHyperlinkThumbnailRow(thumbnail, hyperlink["hyperlinkId"].AsGuid);
        }

        private HyperlinkThumbnailRow getHyperlinkThumbnailRow(BsonDocument document, Guid hyperlinkId)
        {
            if (document == null)
            {
                return null;
            }

            // sourceUrl may be missing, so it is read through optionalString; width and height
            // must be stored as 32-bit integers.
            return new HyperlinkThumbnailRow(document["thumbnailId"].AsGuid, hyperlinkId, document["fileId"].AsGuid, optionalString(document, "sourceUrl"), document["width"].AsInt32, document["height"].AsInt32);
        }

        /// <summary>
        /// Returns an empty list when the hyperlink does not exist or has no thumbnails.
        /// </summary>
        public List<HyperlinkThumbnailRow> ListHyperlinkThumbnails(Guid hyperlinkId)
        {
            // The thumbnails are held in the hyperlink's thumbnails array, which a hyperlink
            // without any lacks.
            return Hyperlinks.Find(Query.EQ("hyperlinkId", hyperlinkId)).Where(x => x.ContainsNotNull("thumbnails")).SelectMany(x => x["thumbnails"].AsBsonArray.OfType<BsonDocument>()).Select(x => getHyperlinkThumbnailRow(x, hyperlinkId)).ToList();
        }

        public HyperlinkRow GetHyperlink(Guid hyperlinkId)
        {
            var doc = Hyperlinks.FindOne(Query.EQ("hyperlinkId", hyperlinkId));

            return getHyperlinkRow(doc);
        }

        /// <summary>
        /// CreateHyperlink does not stop two documents from sharing a linkUrl; in that case FindOne
        /// returns whichever the server yields first.
        /// </summary>
        public HyperlinkRow GetHyperlink(string linkUrl)
        {
            var doc = Hyperlinks.FindOne(Query.EQ("linkUrl", linkUrl));

            return getHyperlinkRow(doc);
        }

        public void DeleteHyperlink(Guid hyperlinkId)
        {
            // Removing the hyperlink also removes its embedded thumbnails; the Files documents
            // they point at are not touched here.
            var result = Hyperlinks.Remove(Query.EQ("hyperlinkId", hyperlinkId), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        public void DeleteHyperlinkThumbnail(Guid id)
        {
            // The dotted-path query limits the update to the hyperlink that holds this thumbnail,
            // and Pull removes the matching element from its array.
            var result = Hyperlinks.Update(Query.EQ("thumbnails.thumbnailId", id), Update.Pull("thumbnails", Query.EQ("thumbnailId", id)), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }


        /// <summary>
        /// Returns the id of the hyperlink stored for this URL, creating one on first use; a new
        /// record has only an id and the URL, with no title, description or createdUtc.
        /// </summary>
        public Guid IndexHyperlink(string linkUrl)
        {
            var record = Hyperlinks.FindOne(Query.EQ("linkUrl", linkUrl));

            if (record == null)
            {
                record = new BsonDocument();
                record["hyperlinkId"] = Guid.NewGuid();
                record["linkUrl"] = linkUrl;

                Hyperlinks.Insert(record);
            }
            return record["hyperlinkId"].AsGuid;
        }

        public void UpdateHyperlinkMetadata(Guid id, string title, string description, IEnumerable<FileRow> thumbnails)
        {
            // RequestStart keeps the read and the replace below on one connection.
            using (_database.RequestStart())
            {
                var doc = Hyperlinks.FindOne(Query.EQ("hyperlinkId", id));

                if (doc == null)
                {
                    throw new ItemNotFoundException();
                }

                // optional is applied to both fields, so null title or description values are not
                // assigned to the document directly.
                doc["title"] = optional(title);
                doc["description"] = optional(description);

                // This array replaces the whole thumbnails array below, so thumbnails the
                // hyperlink had before are dropped; an empty sequence leaves an empty array.
                var thumbs = new BsonArray();

                foreach (var x in thumbnails)
                {
                    var thumb = new BsonDocument();

                    // The thumbnail id and the file id are both the file's id, so each thumbnail
                    // shares its id with its file.
                    thumb["thumbnailId"] = x.Id;
                    thumb["fileId"] = x.Id;
                    // The file has no image size, so the thumbnail's is stored as 0 by 0.
                    thumb["sourceUrl"] = optional(x.Url);
                    thumb["height"] = 0;
                    thumb["width"] = 0;

                    thumbs.Add(thumb);

                    // Each file is stored before the hyperlink is updated; if a later step throws,
                    // the files already created stay.
                    CreateFile(x);
                }

                doc["thumbnails"] = thumbs;

                // Replace writes the whole modified document back; the call is unchecked, so no
                // count is read from it.
                Hyperlinks.Update(Query.EQ("hyperlinkId", id), Update.Replace(doc));
            }
        }

        

        /// <summary>
        /// A new invite starts unaccepted, and its creation time comes from this machine's clock.
        /// </summary>
        public void CreateInvite(Guid id, string emailAddress, string key, Guid createdByAccountId, Guid accountId)
        {
            var doc = new BsonDocument();

            doc["inviteId"] = id;
            doc["emailAddress"] = emailAddress;
            doc["key"] = key;
            doc["createdBy"] = createdByAccountId;
            doc["createdUtc"] = DateTime.UtcNow;
            doc["accepted"] = false;
            doc["accountId"] = accountId;

            Invites.Insert(doc);
        }

        public List<InviteRow> ListInvites(bool? accepted)
        {
            // A null query is how the driver expresses matching every invite, so a null accepted
            // lists all of them, while false lists only those not yet accepted.
            IMongoQuery q = null;

            if (accepted.HasValue)
            {
                q = Query.EQ("accepted", accepted.Value);
            }

            return Invites.Find(q).Select(x => getInviteRow(x)).ToList();
        }

        public void DeleteInvite(Guid id)
        {
            // Throws when no invite has this id.
            var result = Invites.Remove(Query.EQ("inviteId", id), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        public void CreateListInvite(Guid id, Guid listId, Guid createdByAccountId, Guid accountId)
        {
            var doc = new BsonDocument();

            doc["listInviteId"] = id;
            doc["listId"] = listId;
            doc["createdByAccountId"] = createdByAccountId;
            doc["accountId"] = accountId;

            ListInvitations.Insert(doc);
        }

        /// <summary>
        /// The parameters are stored crosswise: toAccountId goes into accountId, and accountId goes
        /// into referencedAccountId.
        /// </summary>
        public void CreateAccountInvite(Guid id, Guid accountId, Guid createdByAccountId, Guid toAccountId)
        {
            var doc = new BsonDocument();

            doc["accountInviteId"] = id;
            doc["accountId"] = toAccountId;
            doc["createdByAccountId"] = createdByAccountId;
            doc["referencedAccountId"] = accountId;

            AccountInvites.Insert(doc);
        }

        public void CreateList(ListRow list)
        {
            // List names are unique, as the list store expects.
            if (Lists.Count(Query.EQ("name", list.Name)) > 0)
                throw new DuplicateKeyException();

            // followers and updates start at 0 for a new list.
            var doc = new BsonDocument();

            doc["listId"] = list.Id;
            doc["feedId"] = list.FeedId;
            doc["name"] = list.Name;
            doc["description"] = optional(list.Description);
            doc["createdUtc"] = DateTime.UtcNow;
            doc["followers"] = 0;
            doc["updates"] = 0;

            Lists.Insert(doc);
            // After the list is inserted, its feed is marked as a list feed and linked back to it;
            // this update is unchecked, so a missing feed raises nothing.
            Feeds.Update(Query.EQ("feedId", list.FeedId), Update.Set("feedKind", "list").Set("listId", list.Id));
        }

        /// <summary>
        /// Both public overloads reduce to the list id and the filter id.
        /// </summary>
        public void DeleteListFeedFilterMember(ListFeedFilterMemberRow member)
        {
            deleteListFeedFilterMember(member.ListId, member.FeedFilterId);
        }

        public void DeleteListFeedFilterMember(Guid listId, SearchFeedFilterRow member)
        {
            deleteListFeedFilterMember(listId, member.FeedFilterId);
        }

        private void deleteListFeedFilterMember(Guid listId, Guid feedFilterId)
        {
            // The query requires both the list and that filter inside its feedFilters array, so a
            // list that lacks the filter also leads to ItemNotFoundException.
            var result = Lists.Update(Query.And(Query.EQ("listId", listId), Query.EQ("feedFilters.feedFilterId", feedFilterId)), Update.Pull("feedFilters", Query.EQ("feedFilterId", feedFilterId)), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        public List<ListRow> ListListSubscriptionsByAccount(Guid accountId)
        {
            var account = getAccountDoc(accountId);

            // Each subscription is a separate FindOne, in subscription order; a subscription whose
            // list is gone hands null to getListRow.
            return getAccountListSubscriptions(account).Select(x => getListRow(Lists.FindOne(Query.EQ("listId", x["listId"])))).ToList();
        }

        public void CreateListRelatedActivity(ListRelatedActivityRow row, Guid[] feedFilters)
        {
            var doc = new BsonDocument();

            doc["activityId"] = row.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = row.CreatedBy;
            doc["referencedListId"] = row.ReferencedListId;

            doc["subType"] = row.ActivityType;
            doc["type"] = ActivityTypes.ListRelatedActivity;
            // The sequence comes from the shared activity counter, the same one messages and
            // custom activities use.
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;

            doc["sourceId"] = optional(row.SourceId);
            // Only the first feed filter is stored as the destination, and BSON null is stored
            // when there are none.
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            Activities.Insert(doc);

            // postedUtc and sequence are read back from the stored document so that the delivery
            // records carry the same values; search subscriptions are not added for this kind of
            // activity.
            createActivityDelivery(row.Id, doc["postedUtc"].AsDateTime, doc["sequence"].AsInt64, feedFilters);
        }

        public void CreateLogin(Guid id, string userName, string password)
        {
            var doc = new BsonDocument();

            doc["loginId"] = id;
            doc["userName"] = userName;
            // The password string is stored exactly as passed in.
            doc["password"] = password;

            Logins.Insert(doc);
        }

        public void UpdateLoginByUserName(string userName, string password)
        {
            // The update is unchecked and has no multi flag, so at most one login with this name
            // changes, and a name with no login raises nothing.
            Logins.Update(Query.EQ("userName", userName), Update.Set("password", password));
        }

        /// <summary>
        /// Throws when no login has this id.
        /// </summary>
        public void DeleteLogin(Guid id)
        {
            var result = Logins.Remove(Query.EQ("loginId", id), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Copies each field of the row into a new document with no checks or defaults.
        /// </summary>
        public void CreateMailMessage(MailMessageRow row)
        {
            var doc = new BsonDocument();

            doc["mailMessageId"] = row.Id;
            doc["isBodyHtml"] = row.IsBodyHtml;

            doc["fromAddress"] = row.FromAddress;
            doc["fromDisplay"] = row.FromDisplay;
            doc["toAddress"] = row.ToAddress;
            doc["toDisplay"] = row.ToDisplay;
            doc["extraHeaders"] = row.ExtraHeadersText;

            doc["subject"] = row.Subject;
            doc["body"] = row.Body;

            MailMessages.Insert(doc);
        }

        public void CreateMessage(MessageRow message, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            var doc = new BsonDocument();

            // text is written only when present, so a message without text has no text field
            // rather than a null one.
            if(message.Text != null)
            {
                doc["text"] = message.Text;
            }
            

            doc["activityId"] = message.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = message.CreatedBy;
            doc["deleted"] = false;

            doc["type"] = ActivityTypes.Message;
            doc["sequence"] = counter(CounterNames.Activity);

            if (message.Title != null)
            {
                doc["title"] = message.Title;
            }

            // Only one attachment kind is stored, with precedence html, then image, then file,
            // then video, then hyperlink. A message that has html keeps none of the ids.
            if (message.Html != null)
            {
                doc["html"] = message.Html;
            }
            else if (message.ImageId.HasValue)
            {
                doc["imageId"] = message.ImageId;
            }
            else if (message.FileId.HasValue)
            {
                doc["fileId"] = message.FileId;
            }
            else if (message.VideoId.HasValue)
            {
                doc["videoId"] = message.VideoId;
            }
            else if (message.HyperlinkId.HasValue)
            {
                doc["hyperlinkId"] = message.HyperlinkId;

                // A thumbnail id is kept only together with a hyperlink id.
                if (message.HyperlinkThumbnailId.HasValue)
                {
                    doc["hyperlinkThumbnailId"] = message.HyperlinkThumbnailId;
                }
            }

            // The keywords written here come from the same words that select search subscriptions
            // for delivery below.
            doc["keywords"] = keywords(words);

            doc["sourceId"] = optional(message.SourceId);
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            Activities.Insert(doc);

            // Delivery goes to the given filters, followed by any search filters whose words
            // match, when deliverToSearchSubscriptions is set.
            createActivityDelivery(message.Id, doc["postedUtc"].AsDateTime, doc["sequence"].AsInt64, withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));
        }

        /// <summary>
        /// Follows the same steps as CreateMessage but has no title or attachments and adds the
        /// referenced account.
        /// </summary>
        public void CreateCustomActivity(CustomActivityRow customActivity, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            var doc = new BsonDocument();

            if (customActivity.Text != null)
            {
                doc["text"] = customActivity.Text;
            }
            doc["activityId"] = customActivity.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = customActivity.CreatedBy;
            doc["referencedAccountId"] = customActivity.ReferencedAccountId;
            doc["keywords"] = keywords(words);

            doc["type"] = ActivityTypes.Custom;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            
            doc["sourceId"] = optional(customActivity.SourceId);
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            Activities.Insert(doc);

            createActivityDelivery(customActivity.Id, doc["postedUtc"].AsDateTime, doc["sequence"].AsInt64, withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));
        }

        /// <summary>
        /// Delivers an activity that is already stored, reusing its postedUtc and sequence so a
        /// later delivery keeps the original order; filters that already hold the activity are
        /// skipped.
        /// </summary>
        public void DeliverActivity(Guid activityId, params Guid[] feedFilters)
        {
            var row = getSingleActivityDoc(activityId);

            var activity = getInnerActivityDoc(row, activityId);

            createActivityDelivery(activityId, activity["postedUtc"].AsDateTime, activity["sequence"].AsInt64, feedFilters);
        }

        /// <summary>
        /// The feed filters to deliver an activity to: the given ones, then, when it goes to search
        /// subscriptions, each saved search or list phrase whose words the activity holds.
        /// </summary>
        private Guid[] withSearchFeedFilters(Guid[] feedFilters, string[] words, bool deliverToSearchSubscriptions)
        {
            // In this case the given filters are returned unchanged, without removing duplicates.
            if (!deliverToSearchSubscriptions || words == null) return feedFilters;
            // Words are matched without regard to case.
            var held = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
            // A saved search matches when every one of its words is among the activity's: words
            // mongo and driver match an activity with Mongo, driver and csharp, but not one with
            // only mongo; a search with an empty words array matches every activity. Concat keeps
            // the given filters first, and Distinct removes a filter that is both given and
            // matched.
            return feedFilters.Concat(getFeedFilters(getFeedDoc(DatabaseConstants.FeedIds.Searches))
                .Where(x => x.ContainsNotNull("search") && x["search"]["words"].AsBsonArray.All(w => held.Contains(w.AsString)))
                .Select(x => x["feedFilterId"].AsGuid)).Distinct().ToArray();
        }

        /// <summary>
        /// Each filter is checked and delivered in array order. A filter that already has the
        /// activity is skipped, and the filters after it are still delivered and counted.
        /// </summary>
        public void createActivityDelivery(Guid activityId, DateTime activityPostedUtc, long sequence, params Guid[] feedFilters)
        {
            // notify stays false, so each delivery inserted below is recorded with notify false.
            var notify = false;

            for (int i = 0; i < feedFilters.Length; i++)
            {
                // This duplicate check is what makes repeated delivery to the same filter do
                // nothing.
                var delivered = ActivityDeliveries.Count(Query.And(Query.EQ("activityId", activityId), Query.EQ("feedFilterId", feedFilters[i]))) > 0;

                if (delivered)
                {
                    continue;
                }

                // The third argument is true only at index 0; if the first filter already had the
                // activity, no new record gets true. New deliveries start in the Created state.
                insertActivityDelivery(feedFilters[i], activityId, i == 0, sequence, notify, ActivityDeliveryState.Created, activityPostedUtc, false);

                var feed = getFeedByFeedFilterId(feedFilters[i]);

                // The positional $ operator increments updates on the array element of the feed's
                // filters whose feedFilterId matched.
                Feeds.Update(Query.EQ("filters.feedFilterId", feedFilters[i]), Update.Inc("filters.$.updates", 1));
            }
        }

        /// <summary>
        /// Single-filter delivery that never marks the record as first; its state is
        /// ReceivedMetadata, with Created added when notify is true.
        /// </summary>
        private void deliverActivityToFeedFilter(Guid activityId, Guid feedFilterId, DateTime activityPostedUtc, long sequence, bool notify)
        {
            var delivered = ActivityDeliveries.Count(Query.And(Query.EQ("activityId", activityId), Query.EQ("feedFilterId", feedFilterId))) > 0;

            if (delivered)
            {
                return;
            }

            insertActivityDelivery(feedFilterId, activityId, false, sequence, notify, notify ? ActivityDeliveryState.Created | ActivityDeliveryState.ReceivedMetadata : ActivityDeliveryState.ReceivedMetadata, activityPostedUtc, false);

            var feed = getFeedByFeedFilterId(feedFilterId);

            // Increments the matched filter's updates count in the same way as
            // createActivityDelivery.
            Feeds.Update(Query.EQ("filters.feedFilterId", feedFilterId), Update.Inc("filters.$.updates", 1));
        }
    }
}
