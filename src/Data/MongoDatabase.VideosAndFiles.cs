/*
 * Reads and writes account, feed, badge, video and file data in MongoDB for the MongoDatabase
 * partial class. Most list methods run a collection query and turn each BsonDocument into a row
 * type through private helpers. Videos and files live as documents in the Files collection, each
 * pointing at its bytes in GridFS through gridFSId. CreateVideoVersion and UpdateFile insert a new
 * document per upload, with a version one higher than the latest. Readers find a document by
 * fileId (plus fileType for videos) and then stream its GridFS content; GetVideo returns only a
 * clamped byte range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GridFS;
using System.IO;
using System.Drawing.Imaging;
using Nordetra.Data;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        /// <summary>
        /// Suggests at most four active user accounts, ranked by answer count, leaving out accounts
        /// this account subscribes to and customer accounts.
        /// </summary>
        public List<object> ListAccountSuggestionsForQuestions(Guid accountId)
        {
            var account = getAccountDoc(accountId);
            var subscriptions = getSubscribedAccountIds(accountId);
            // Customer accounts join the exclusion list, so they are never suggested.
            subscriptions.AddRange(getCustomerAccounts());

            var accountsQuery = Query.And(
                Query.NotIn("accountId",subscriptions.ToBsonArray()),
                Query.EQ("deleted",false),
                Query.EQ("disabled",false),
                Query.EQ("type","user"),
                Query.NE("accountStats.totalAnswers", BsonNull.Value)
                );

            // Only accountId is fetched here; each full account is then loaded by a separate
            // GetAccount call, one per result.
            var accountDocs = Accounts.Find(accountsQuery).SetSortOrder(SortBy.Descending("accountStats.totalAnswers")).SetFields(Fields.Include("accountId")).SetLimit(4);

            return accountDocs.Select(x => GetAccount(x["accountId"].AsGuid)).ToList<object>();

        }

        public List<ActivityLikeRow> ListActivityLikes(Guid activityId)
        {
            var result = new List<ActivityLikeRow>();

            var activity = getSingleActivityDoc(activityId);

            if (activity.ContainsNotNull("likes"))
            {
                // OfType keeps only document elements of the likes array, so any non-document
                // entries are skipped rather than failing the mapping.
                return activity["likes"].AsBsonArray.OfType<BsonDocument>().Select(x => getActivityLikeRow(x, activityId)).ToList();
            }

            return result;
        }

        public List<AuthenticationProviderRow> ListAuthenticationProviders()
        {
            var result = new List<AuthenticationProviderRow>();
            foreach (var doc in AuthenticationProviders.FindAll())
            {
                result.Add(getAuthenticationProviderRow(doc));
            }
            return result;
        }

        public List<DomainSecurityProviderRow> ListDomainSecurityProviders()
        {
            var result = new List<DomainSecurityProviderRow>();
            foreach (var doc in DomainSecurityProviders.FindAll())
            {
                result.Add(getDomainSecurityProviderRow(doc));
            }
            return result;
        }

        public List<BadgeRow> ListBadges()
        {
            var result = new List<BadgeRow>();
            foreach (var doc in Badges.FindAll())
            {
                result.Add(getBadgeRow(doc));
            }
            return result;
        }

        public List<BadgeRow> ListBadgesByAccountId(Guid accountId)
        {
            // The account must not be deleted. Each badge entry is resolved with its own GetBadge
            // lookup by badgeId, so a badge list of n entries costs n reads.
            var account = Accounts.FindOne(Query.And(Query.EQ("accountId", accountId), Query.EQ("deleted", false)));
            if (account.ContainsNotNull("badges"))
            {
                // The typed range variable casts every array element to BsonDocument, so each
                // badges entry must be a document.
                return (from BsonDocument badge in account["badges"].AsBsonArray select GetBadge(badge["badgeId"].AsGuid)).ToList();
            }

            return new List<BadgeRow>();

        }

        /// <summary>
        /// Ranks answer authors on the list named by the tag by the total votes their answers
        /// received on non-deleted questions that have votes.
        /// </summary>
        public List<ExpertRow> ListExpertsByTag(string tag)
        {
            var list = Lists.FindOne(Query.EQ("name", tag));
            if (list == null) return new List<ExpertRow>();
            var activityIds = getListActivityIds(list);
            // Rows are keyed by author, so answers from one author across many questions add into
            // a single ExpertRow.
            var accounts = new Dictionary<Guid, ExpertRow>();
            foreach (var activityId in activityIds)
            {
                var activity = Activities.FindOne(Query.And(
                    Query.EQ("activityId", activityId),
                    Query.EQ("deleted", false),
                    Query.EQ("type", ActivityTypes.Question),
                    Query.NE("answers.votes", BsonNull.Value)
                    ));

                if (activity != null)
                {
                    var answers = getAnswers(activity);
                    foreach (var answer in answers)
                    {
                        var account = answer["createdBy"].AsGuid;
                        var votes = getVotes(answer);
                        // The first answer seen from an author creates a row starting at zero
                        // votes and zero answers.
                        if (!accounts.ContainsKey(account)) accounts[account] = new ExpertRow(getUserRow(getAccountDoc(account)), 0, 0);
                        // Votes add up as signed values. Example: an author answers two questions
                        // and gets votes [1, 1] and [-1], ending with Votes 1 and Answers 2.
                        accounts[account].Votes += votes.Sum(x => x["vote"].AsInt32);
                        accounts[account].Answers += 1;
                    }
                }
            }
            if (accounts.Count > 0) return accounts.OrderByDescending(x => x.Value.Votes).Select(x => x.Value).ToList();

            return new List<ExpertRow>();
        }

        public List<AccountLinkRow> ListExternalSystemGroupMembers(Guid groupId, string externalSystem)
        {
            // The Select is lazy, so each member's account document is fetched as the loop reaches
            // it.
            var accountDocs = getGroupMembers(groupId);
            var accounts = accountDocs.Select(x => getAccountDoc(x["accountId"].AsGuid));
            var result = new List<AccountLinkRow>();
            foreach (var account in accounts)
            {
                // Only link rows whose ExternalSystemKey equals externalSystem exactly (ordinal,
                // case-sensitive) are kept. A member with no such link adds nothing.
                result.AddRange(getAccountLinkRows(account["accountId"].AsGuid, account)
                    .Where(x => x.ExternalSystemKey == externalSystem));
            }
            return result;
        }

        public List<FeedFilterRow> ListFeedFilters(Guid feedId)
        {
            var feedDoc = getFeedDoc(feedId);
            var feedFilterDocs = getFeedFilters(feedDoc);
            var result = new List<FeedFilterRow>();
            foreach (var feedFilterDoc in feedFilterDocs)
            {
                result.Add(getFeedFilterRow(feedFilterDoc, feedId));
            }
            return result;
        }

        public List<FeedFilterRow> ListFeedSubscriptionsByAccount(Guid accountId)
        {
            var result = new List<FeedFilterRow>();
            var accountDoc = Accounts.FindOne(Query.And(Query.EQ("accountId", accountId), Query.EQ("deleted", false)));
            // An account with no subscriptions field gives an empty list.
            if (accountDoc.Contains("subscriptions"))
            {
                var feedFilterIds = accountDoc["subscriptions"].AsBsonArray.Select(x => x.AsBsonDocument["feedFilterId"].AsGuid).ToList();
                // The feed query matches any non-deleted feed holding at least one subscribed
                // filter. Filters in deleted feeds drop out here.
                var feedDocs = Feeds.Find(Query.And(Query.EQ("deleted", false), Query.In("filters.feedFilterId", feedFilterIds.ToBsonArray())));
                foreach (var feedDoc in feedDocs)
                {
                    var feedFilterDocs = getFeedFilters(feedDoc);
                    foreach (var feedFilterDoc in feedFilterDocs)
                    {
                        // A matched feed can hold other filters the account did not subscribe to,
                        // so each filter is checked against the subscribed ids again. Results
                        // follow feed order, not subscription order.
                        if (feedFilterIds.Contains(feedFilterDoc["feedFilterId"].AsGuid))
                            result.Add(getFeedFilterRow(feedFilterDoc, feedDoc["feedId"].AsGuid));
                    }
                }
            }
            return result;
        }

        public List<FeedFilterRow> ListFeedSubscriptionsByAccountForAccount(Guid accountId, Guid forAccountId)
        {
            // These are feed filter ids. Each one costs a lookup of its owning feed and then a
            // search for the filter inside it.
            var feedIds = getAccountSubscribedFeedFilters(accountId);
            var result = new List<FeedFilterRow>();
            foreach (var feedId in feedIds)
            {
                var feedDoc = getFeedByFeedFilterId(feedId);
                var feedFilterDoc = getFeedFilter(feedDoc, feedId);
                result.Add(getFeedFilterRow(feedFilterDoc, feedDoc["feedId"].AsGuid));
            }
            return result;
        }

        public List<FeedSubscriptionRow> ListFeedSubscriptionsByFeedFilter(Guid feedFilterId)
        {
            // Finds non-deleted accounts with a subscription entry for this filter; the account id
            // is attached to each row.
            var accounts = Accounts.Find(Query.And(Query.EQ("subscriptions.feedFilterId", feedFilterId), Query.EQ("deleted", false)));
            var result = new List<FeedSubscriptionRow>();
            foreach (var account in accounts)
            {
                var subscriptions = account["subscriptions"].AsBsonArray;
                // Single throws if an account holds more than one subscription entry for the same
                // filter id.
                var subscription = subscriptions.Where(x => x.AsBsonDocument["feedFilterId"].AsGuid == feedFilterId).Single().AsBsonDocument;
                result.Add(getFeedSubscriptionRow(subscription, account["accountId"].AsGuid));
            }
            return result;
        }

        /// <summary>
        /// Adds bytes to the end of an existing video's GridFS content in place, so chunked uploads
        /// build up one stored file.
        /// </summary>
        public void AppendVideoStream(Guid videoId, string fileType, byte[] dataToAppend)
        {
            var file = Files.FindOne(Query.And(
                Query.EQ("fileId", videoId),
                Query.EQ("fileType", fileType)
                ));

            // Both lookups fail loudly: first the Files document, then the GridFS entry it points
            // to.
            if (file == null)
                throw new ItemNotFoundException(string.Format("Could not find document for videoId = '{0}'", videoId));

            var fileInfo = GridFS.FindOneById(file["gridFSId"]);

            if (fileInfo == null)
                throw new ItemNotFoundException(string.Format("Could not find file in GridFS for videoId = '{0}', gridFSId='{1}'", videoId, file["gridFSId"]));

            using (var gridFSStream = fileInfo.OpenWrite())
            {
                // Without this seek, writing would start at position 0 and overwrite the existing
                // content.
                gridFSStream.Seek(0, SeekOrigin.End); // Seek to end of stream
                gridFSStream.Write(dataToAppend, 0, dataToAppend.Length);
            }
            // The stored length grows with the data, as range reads return it.
            Files.Update(Query.EQ("fileDataId", file["fileDataId"]), Update.Set("dataLength", file["dataLength"].ToInt64() + dataToAppend.Length));
        }

        /// <summary>
        /// Stores a new video as version 0 with a fresh fileDataId. The bytes go to GridFS, and its
        /// id and length are recorded on the document.
        /// </summary>
        public void CreateVideo(VideoRow video)
        {
            var doc = new BsonDocument();

            doc["fileId"] = video.Id;
            doc["fileDataId"] = Guid.NewGuid();
            doc["filename"] = video.FileName;
            doc["contentType"] = video.ContentType;
            doc["createdBy"] = video.CreatedBy;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["fileType"] = video.FileType;
            doc["deleted"] = false;
            doc["version"] = 0;


            doc["cdnId"] = optional(video.CdnId);
            doc["cdnContentKey"] = optional(video.CdnContentKey);
            doc["thumbnailImageId"] = optional(video.ThumbImageId);

            // The MemoryStream is created read-only over video.Data, and only the upload reads it.
            var fileInfo = GridFS.Upload(new MemoryStream(video.Data, false), video.FileName);

            doc["gridFSId"] = fileInfo.Id;
            doc["dataLength"] = fileInfo.Length;

            Files.Insert(doc);
        }

        /// <summary>
        /// Adds a new version document under the same fileId. It expects getMostRecentFileVersion
        /// to return an earlier document, whose fields are indexed directly.
        /// </summary>
        public void CreateVideoVersion(VideoRow video)
        {
            // used to get contenttype, version and thumbnail values from last version
            var prevDoc = getMostRecentFileVersion(video.Id);

            var doc = new BsonDocument();

            doc["fileId"] = video.Id;
            doc["fileDataId"] = Guid.NewGuid();
            doc["createdBy"] = video.CreatedBy;
            doc["filename"] = video.FileName;
            doc["fileType"] = video.FileType;
            doc["contentType"] = prevDoc["contentType"];
            doc["postedUtc"] = DateTime.UtcNow;
            doc["deleted"] = false;
            // Example: if the latest stored version is 2, this document gets version 3.
            doc["version"] = prevDoc["version"].AsInt32 + 1;

            // The CDN fields are cleared on purpose, because a copy of the old version's CDN data
            // would not describe the new bytes.
            doc["cdnId"] = BsonNull.Value;
            doc["cdnContentKey"] = BsonNull.Value;

            doc["thumbnailImageId"] = prevDoc["thumbnailImageId"];

            var fileInfo = GridFS.Upload(new MemoryStream(video.Data, false), video.FileName);

            doc["gridFSId"] = fileInfo.Id;
            doc["dataLength"] = fileInfo.Length;

            Files.Insert(doc);
        }

        /// <summary>
        /// Returns the bytes in [start, end) of the chosen video file, or null when either the
        /// Files document or its GridFS entry is missing.
        /// </summary>
        public VideoRow GetVideo(Guid videoId, long? rangeStart, long? rangeEnd, string fileType)
        {
            // A null fileType means the original upload.
            fileType = fileType ?? "Video_Original";

            // Fall back to the original when the requested file type does not exist
            if (Files.Count(Query.And(Query.EQ("fileId", videoId),Query.EQ("fileType",fileType))) == 0)
            {
                fileType = "Video_Original";
            }

            var file = Files.FindOne(Query.And(
                Query.EQ("fileId", videoId),
                Query.EQ("fileType", fileType)
                ));

            if (file != null)
            {
                var fileInfo = GridFS.FindOneById(file["gridFSId"]);

                if (fileInfo != null)
                {
                    long length = fileInfo.Length;

                    long start = 0;
                    if (rangeStart.HasValue)
                        start = Math.Max(0, Math.Min(rangeStart.Value, length));

                    long end = length;
                    if (rangeEnd.HasValue)
                        end = Math.Max(start, Math.Min(rangeEnd.Value, length));

                    var imageData = new byte[end - start];

                    using (var stream = new MongoGridFSStream(fileInfo, FileMode.Open, FileAccess.Read))
                    {
                        stream.Position = start;
                        stream.Read(imageData, 0, imageData.Length);
                    }

                    var video = getVideoRow(file, imageData);
                    // The creator account is loaded separately and attached after the row is
                    // built.
                    video.CreatedByAccount = GetAccount(file["createdBy"].AsGuid);

                    return video;
                }
            }

            return null;
        }

        public void UpdateVideoData(Guid videoId, string fileType, string fileName, byte[] data)
        {
            // A new GridFS entry is uploaded first, and then the first matching document is
            // pointed at it. Only filename and gridFSId change.
            var fileInfo = GridFS.Upload(new MemoryStream(data, false), fileName);
            var result = Files.Update(Query.And(
                Query.EQ("fileId", videoId),
                Query.EQ("fileType", fileType)
                ),
                Update.Set("filename", fileName).Set("gridFSId", fileInfo.Id), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        public void UpdateVideoThumbImageId(Guid videoId, Guid imageId)
        {
            var result = Files.Update(
                Query.EQ("fileId", videoId),
                Update.Set("thumbnailImageId", imageId), UpdateFlags.Multi, SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        public Guid? GetVideoIdByActivityId(Guid activityId)
        {
            var activity = getSingleActivityDoc(activityId);

            // Returns null both when the activity is not found and when it has no non-null
            // videoId.
            if (activity != null && activity.ContainsNotNull("videoId"))
            {
                return activity["videoId"].AsNullableGuid;
            }

            return null;
        }

        public FileRow GetFile(Guid fileId)
        {
            // Sorting by version descending picks the latest non-deleted version. When none
            // exists, FirstOrDefault passes null to getFileRow.
            var doc = Files.Find(Query.And(
                Query.EQ("fileId", fileId),
                Query.EQ("deleted", false)))
                .SetSortOrder(SortBy.Descending("version")).FirstOrDefault();

            return getFileRow(doc);
        }

        public List<FileSummary> ListFiles()
        {
            var list = new List<FileSummary>();

            // Each version is its own document, so a file with three live versions gives three
            // summaries.
            foreach (var doc in Files.Find(Query.EQ("deleted", false)))
            {
                list.Add(getFileSummary(doc));
            }

            return list;
        }

        public FileVersionRow GetFileVersion(Guid fileId, int version)
        {
            var doc = Files.FindOne(Query.And(
                Query.EQ("fileId", fileId),
                Query.EQ("version", version),
                Query.EQ("deleted", false)));

            // This call passes true to getFileVersionRow, while ListFileVersions passes false.
            return getFileVersionRow(doc, true);
        }

        public List<FileVersionRow> ListFileVersions(Guid fileId)
        {
            var docs = Files.Find(Query.And(
                Query.EQ("fileId", fileId),
                Query.EQ("deleted", false))).SetSortOrder(SortBy.Descending("version"));

            // Versions come back newest first.
            return docs.Select(x => getFileVersionRow(x, false)).ToList();
        }

        public void UpdateFile(Guid fileId, Guid fileVersionId, string fileName, string contentType, byte[] data, Guid createdBy)
        {
            // The count includes deleted documents, so a file whose versions are all deleted can
            // still get a new version. A fileId with no documents at all throws instead of
            // creating a file.
            if (Files.Count(Query.EQ("fileId", fileId)) > 0)
            { // file exists, add a version

                var prevDoc = getMostRecentFileVersion(fileId);

                var doc = new BsonDocument();

                doc["fileId"] = fileId;
                doc["fileDataId"] = Guid.NewGuid();
                doc["filename"] = fileName;
                doc["contentType"] = contentType;
                doc["createdBy"] = createdBy;
                doc["postedUtc"] = DateTime.UtcNow;
                // The version is the latest stored version plus one, the same rule
                // CreateVideoVersion uses.
                doc["version"] = prevDoc["version"].AsInt32 + 1;
                doc["deleted"] = false;

                var fileInfo = GridFS.Upload(new MemoryStream(data, false), fileName);

                doc["gridFSId"] = fileInfo.Id;
                doc["dataLength"] = fileInfo.Length;

                Files.Insert(doc);
            }
            else
            {
                throw new ItemNotFoundException();
            }
        }
    }
}
