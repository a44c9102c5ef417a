/*
 * Builds usage reports from the MongoDB collections. It ranks the top 20 accounts, activities and
 * file, image or link shares by comments or likes, lists the 20 most followed accounts, totals
 * storage per day and counts activity per period. Each public ranking method fixes the activity
 * type, and for shares the id field, then hands off to one private helper. The helper fills
 * missing bounds from defaultReportStart and defaultReportEnd, queries Activities, tallies counts
 * in a Guid-keyed dictionary and keeps the highest 20. The account, activity and system reports
 * first gather activities from every entry of activityLocations, keeping one copy per activityId,
 * and then walk their comments, likes and answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordetra.Data;
using Pulse.Data;
using Pulse.Data.Interface;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GridFS;

namespace Pulse.Data
{
    public partial class MongoDatabase : Pulse.Data.Interface.IDatabase
    {
        #region Reports

        /// <summary>
        /// Ranks accounts by the comments that their own activities and answers received in the
        /// range; the helper shows how each comment is credited.
        /// </summary>
        public List<AccountActivityRow> ListMostCommentedAccounts(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedAccounts(startDate, endDate, ActivityTypes.Comment);
        }

        public List<AccountActivityRow> ListMostLikedAccounts(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedAccounts(startDate, endDate, ActivityTypes.Like);
        }

        /// <summary>
        /// Accepts only Like or Comment and throws ArgumentException for any other type. Missing
        /// bounds fall back to the report defaults, and both bounds pass through convertToLocalTime
        /// before querying. The range is half-open, so an item posted exactly at endDate is
        /// excluded.
        /// </summary>
        private List<AccountActivityRow> listMostCommentedLikedAccounts(DateTime? startDate, DateTime? endDate, ActivityTypes type)
        {
            if (type != ActivityTypes.Like && type != ActivityTypes.Comment)
                throw new ArgumentException(String.Format("ActivityType '{0}' is not supported.", type), "type");

            if (!startDate.HasValue) startDate = defaultReportStart;
            if (!endDate.HasValue) endDate = defaultReportEnd;
            startDate = convertToLocalTime(startDate);
            endDate = convertToLocalTime(endDate);
            List<BsonDocument> topActivities = new List<BsonDocument>();

            // Runs one query per activity location. A document matches when the postedUtc at that
            // location is in range and the deleted flags both there and on the activity itself are
            // false.
            foreach (var activityLocation in activityLocations.Where(alm => true))
            {
                var queries = new List<QueryComplete>() 
                {
                    Query.GTE(activityLocation.Query("postedUtc"), startDate.Value),
                    Query.LT(activityLocation.Query("postedUtc"), endDate.Value),
                    Query.EQ(activityLocation.Query("deleted"), false),
                    Query.EQ("deleted", false)
                };
                var activityCursor = Activities.Find(Query.And(queries.ToArray()));
                if (activityCursor != null)
                {
                    foreach (var doc in activityCursor)
                    {
                        if (doc != null)
                        {
                            // An activity that matches in more than one location is kept only
                            // once, so its comments or likes are not counted twice.
                            if (topActivities.
                                Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0)
                            {
                                topActivities.Add(doc);
                            }
                        }
                    }
                }
            }

            var accountComment = new Dictionary<Guid, int>();
            // Each comment or like is checked against the same half-open range, because an
            // activity found by its own date can carry comments or likes from outside the range.
            Func<DateTime, bool> timeCheck = x => x >= startDate.Value && x < endDate.Value;
            foreach (var activityDoc in topActivities)
            {
                //For each comment and answer in the activity, increment the creator's count by one
                if (type == ActivityTypes.Comment)
                {
                    // Credit goes to the author of the item that received the comment, not to the
                    // commenter. For example, an activity by A with two in-range comments, plus an
                    // answer by B with one, leaves A at 2 and B at 1.
                    foreach (var comment in getComments(activityDoc))
                    {
                        if (timeCheck(comment["postedUtc"].AsDateTime))
                        {
                            accountComment.Increment(activityDoc["createdBy"].AsGuid);
                        }
                    }
                    foreach (var answerDoc in getAnswers(activityDoc))
                    {
                        foreach (var comment in getComments(answerDoc))
                        {
                            if (timeCheck(comment["postedUtc"].AsDateTime))
                            {
                                accountComment.Increment(answerDoc["createdBy"].AsGuid);
                            }
                        }
                    }
                }

                if (type == ActivityTypes.Like)
                {
                    // Only likes from getStandingLikes count here, whereas ListSystemActivity
                    // gathers every like through getLikes.
                    foreach (var like in getStandingLikes(activityDoc))
                    {
                        if (timeCheck(like["postedUtc"].AsDateTime))
                        {
                            accountComment.Increment(activityDoc["createdBy"].AsGuid);
                        }
                    }
                    foreach (var answerDoc in getAnswers(activityDoc))
                    {
                        foreach (var like in getStandingLikes(answerDoc))
                        {
                            if (timeCheck(like["postedUtc"].AsDateTime))
                            {
                                accountComment.Increment(answerDoc["createdBy"].AsGuid);
                            }
                        }
                    }
                }
            }

            // Sorts by highest tally and keeps 20. An account with no in-range comment or like
            // never enters the dictionary, so it never appears.
            var accountIdComments = accountComment.OrderByDescending(p => p.Value).Take(20);
            var sortedAccounts = new List<AccountActivityRow>();
            foreach (var accountIdComment in accountIdComments)
            {
                //get account info
                var account = GetAccount(accountIdComment.Key, null);
                // An id that resolves to neither a UserRow nor a SystemRow is dropped and not
                // replaced, so the list can hold fewer than 20 rows. The date field of every row
                // is DateTime.MinValue.
                if (account is UserRow)
                {
                    sortedAccounts.Add(new AccountActivityRow(accountIdComment.Key, ((UserRow)account).FirstName, ((UserRow)account).LastName, DateTime.MinValue, accountIdComment.Value));
                }
                else if (account is SystemRow)
                {
                    sortedAccounts.Add(new AccountActivityRow(accountIdComment.Key, ((SystemRow)account).Name, null, DateTime.MinValue, accountIdComment.Value));
                }
            }
            return sortedAccounts;
        }

        public List<MessageQueryRow> ListMostCommentedActivities(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedActivities(startDate, endDate, ActivityTypes.Comment);
        }

        public List<MessageQueryRow> ListMostLikedActivities(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedActivities(startDate, endDate, ActivityTypes.Like);
        }

        /// <summary>
        /// Uses the same type check, defaults and half-open range as the account helper, but the
        /// bounds are not passed through convertToLocalTime here. The result ranks activities and
        /// answers rather than their authors.
        /// </summary>
        private List<MessageQueryRow> listMostCommentedLikedActivities(DateTime? startDate, DateTime? endDate, ActivityTypes type)
        {
            if (type != ActivityTypes.Like && type != ActivityTypes.Comment)
                throw new ArgumentException(String.Format("ActivityType '{0}' is not supported.", type), "type");

            if (!startDate.HasValue) startDate = defaultReportStart;
            if (!endDate.HasValue) endDate = defaultReportEnd;
            List<BsonDocument> topActivities = new List<BsonDocument>();

            foreach (var activityLocation in activityLocations)
            {
                var queries = new List<QueryComplete>() 
                {
                    Query.GTE(activityLocation.Query("postedUtc"), startDate.Value),
                    Query.LT(activityLocation.Query("postedUtc"), endDate.Value),
                    Query.EQ(activityLocation.Query("deleted"), false),
                    Query.EQ("deleted", false)
                };
                var activityCursor = Activities.Find(Query.And(queries.ToArray()));
                if (activityCursor != null)
                {
                    foreach (var doc in activityCursor)
                    {
                        if (doc != null)
                        {
                            // Keeps one copy per activityId, as the account report does.
                            if (topActivities.
                                Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0)
                            {
                                topActivities.Add(doc);
                            }
                        }
                    }
                }
            }

            var activityComment = new Dictionary<Guid, int>();
            Func<DateTime, bool> timeCheck = x => x >= startDate.Value && x < endDate.Value;
            foreach (var activityDoc in topActivities)
            {
                //For each comment and answer in the activity, increment the activity's count by one
                if (type == ActivityTypes.Comment)
                {
                    //get comments for pulse object
                    if (timeCheck(activityDoc["postedUtc"].AsDateTime))
                    {
                        // The range test here applies to the activity's own postedUtc, not to each
                        // comment. Once the activity is in range, every comment on it counts,
                        // whatever the comment's date.
                        foreach (var comment in getComments(activityDoc))
                        {
                            activityComment.Increment(activityDoc["activityId"].AsGuid);
                        }
                    }
                    //get comments for answer
                    foreach (var answerDoc in getAnswers(activityDoc))
                    {
                        // An answer is scored under its own activityId, so an answer and its
                        // parent rank as separate entries. For example, an in-range answer with
                        // three comments adds 3 to the answer's id and nothing to the parent's.
                        if (timeCheck(answerDoc["postedUtc"].AsDateTime))
                        {
                            foreach (var comment in getComments(answerDoc))
                            {
                                activityComment.Increment(answerDoc["activityId"].AsGuid);
                            }
                        }
                    }
                }
                if (type == ActivityTypes.Like)
                {
                    //get likes for pulse object
                    if (timeCheck(activityDoc["postedUtc"].AsDateTime))
                    {
                        // Likes follow the comment rule: every standing like counts once the liked
                        // item was posted in range.
                        foreach (var like in getStandingLikes(activityDoc))
                        {
                            activityComment.Increment(activityDoc["activityId"].AsGuid);
                        }
                    }
                    //get likes for answer
                    foreach (var answerDoc in getAnswers(activityDoc))
                    {
                        if (timeCheck(answerDoc["postedUtc"].AsDateTime))
                        {
                            foreach (var like in getStandingLikes(answerDoc))
                            {
                                activityComment.Increment(answerDoc["activityId"].AsGuid);
                            }
                        }
                    }
                }
            }

            // Each of the top 20 ids, including answer ids, is loaded through getSingleActivityDoc
            // and turned into a MessageQueryRow, in count order.
            return activityComment.OrderByDescending(x => x.Value).Take(20).Select(x => getMessageQueryRow(getSingleActivityDoc(x.Key))).ToList();
        }

        public List<MessageQueryRow> ListMostCommentedFileShares(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedShares(startDate, endDate, "fileId", ActivityTypes.Comment);
        }

        public List<MessageQueryRow> ListMostLikedFileShares(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedShares(startDate, endDate, "fileId", ActivityTypes.Like);
        }

        public List<MessageQueryRow> ListMostCommentedImageShares(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedShares(startDate, endDate, "imageId", ActivityTypes.Comment);
        }

        public List<MessageQueryRow> ListMostLikedImageShares(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedShares(startDate, endDate, "imageId", ActivityTypes.Like);
        }

        public List<MessageQueryRow> ListMostCommentedLinkShares(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedShares(startDate, endDate, "hyperlinkId", ActivityTypes.Comment);
        }

        public List<MessageQueryRow> ListMostLikedLinkShares(DateTime? startDate, DateTime? endDate)
        {
            return
                listMostCommentedLikedShares(startDate, endDate, "hyperlinkId", ActivityTypes.Like);
        }

        /// <summary>
        /// idName picks the share field that a message must carry: fileId, imageId or hyperlinkId.
        /// Only top-level Message activities are read, straight from Activities without
        /// activityLocations, and their answers are not walked.
        /// </summary>
        private List<MessageQueryRow> listMostCommentedLikedShares
            (
                DateTime? startDate,
                DateTime? endDate,
                string idName,
                ActivityTypes type
            )
        {
            if (type != ActivityTypes.Like && type != ActivityTypes.Comment)
                throw new ArgumentException(String.Format("ActivityType '{0}' is not supported.", type), "type");

            if (!startDate.HasValue) startDate = defaultReportStart;
            if (!endDate.HasValue) endDate = defaultReportEnd;
            startDate = convertToLocalTime(startDate);
            endDate = convertToLocalTime(endDate);

            // Query.NE against BsonNull excludes messages whose share field is null or missing,
            // which leaves only messages that carry the chosen share.
            var activityCursor = Activities.Find(Query.And(new IMongoQuery[] 
            {
                Query.GTE("postedUtc", startDate.Value),
                Query.LT("postedUtc", endDate.Value),
                Query.EQ("deleted", false),
                Query.EQ("type", ActivityTypes.Message),
                Query.NE(idName, BsonNull.Value)
            }));

            var fileComment = new Dictionary<Guid, int>();
            Func<DateTime, bool> timeCheck = x => x >= startDate.Value && x < endDate.Value;
            foreach (var doc in activityCursor)
            {
                // Repeats the query's range on the message's own date. A message that passes
                // counts all its comments, or all its standing likes, whatever their own dates.
                if (timeCheck(doc["postedUtc"].AsDateTime))
                {
                    //For each comment, increment the share's count by one
                    if (type == ActivityTypes.Comment)
                    {
                        foreach (var comment in getComments(doc))
                        {
                            // For example, a file message with four comments scores 4 under its
                            // activityId.
                            fileComment.Increment(doc["activityId"].AsGuid);
                        }
                    }
                    if (type == ActivityTypes.Like)
                    {
                        foreach (var like in getStandingLikes(doc))
                        {
                            fileComment.Increment(doc["activityId"].AsGuid);
                        }
                    }
                }
            }

            return fileComment.OrderByDescending(x => x.Value).Take(20).Select(x => getMessageQueryRow(getSingleActivityDoc(x.Key))).ToList();
        }

        /// <summary>
        /// Takes no dates and ranks by the stored accountStats.totalFollowed counter. The database
        /// sorts descending and returns at most 20 accounts that are not deleted, not disabled and
        /// of type user or system.
        /// </summary>
        public List<AccountActivityRow> ListMostFollowedAccounts()
        {
            var accountCursor = Accounts.Find(Query.And(new IMongoQuery[] 
            {
                Query.EQ("deleted", false),
                Query.EQ("disabled", false),
                Query.In("type", BsonArray.Create(new string[] { "user", "system" })),
                Query.Exists("accountStats.totalFollowed", true),
                Query.NE("accountStats.totalFollowed", BsonNull.Value)
            }));
            var accountCursorSorted = accountCursor.SetSortOrder(SortBy.Descending("accountStats.totalFollowed")).SetLimit(20);
            return accountCursorSorted.Select(
                x =>
                {
                    // Stays 0 when accountStats is missing or not a document, or when
                    // totalFollowed is absent or not numeric.
                    int totalFollows = 0;

                    // totalFollowed, the followers, is read whatever its number type: the stats
                    // counters are kept as Int64.
                    if (x.ContainsNotNull("accountStats") && x["accountStats"].IsBsonDocument)
                    {
                        var accountStatsDoc = x["accountStats"].AsBsonDocument;
                        if (accountStatsDoc != null && accountStatsDoc.ContainsNotNull("totalFollowed") && accountStatsDoc["totalFollowed"].IsNumeric)
                        {
                            totalFollows = accountStatsDoc["totalFollowed"].ToInt32();
                        }

                    }
                    // User rows take first and last name, and system rows take the single name
                    // field. Any other type raises DatabaseException, though the query admits only
                    // these two.
                    if (x["type"].AsString == "user")
                    {
                        return new AccountActivityRow(x["accountId"].AsGuid, x["firstName"].AsString, x["lastName"].AsString, DateTime.MinValue, totalFollows);
                    }
                    else if (x["type"].AsString == "system")
                    {
                        return new AccountActivityRow(x["accountId"].AsGuid, x["name"].AsString, null, DateTime.MinValue, totalFollows);
                    }
                    else
                        throw new DatabaseException($"Unknown account type '{x["type"].AsString}'");
                }).ToList();
        }

        /// <summary>
        /// Will provide usage in bytes
        /// </summary>
        public List<StorageUsageRow> ListStorageUsage(DateTime? startDate = null, DateTime? endDate = null)
        {
            // With both bounds left out, the report runs from defaultReportStart to
            // defaultReportEnd.
            if (!startDate.HasValue) startDate = defaultReportStart;
            if (!endDate.HasValue) endDate = defaultReportEnd;
            // Both bounds are cut to local midnight, so the report covers whole days from
            // startDate's day up to, but not including, endDate's day. For example, a start at
            // 09:00 on day 1 and an end at 15:00 on day 4 give rows for days 1, 2 and 3. Bounds on
            // the same day give an empty list.
            startDate = convertToLocalTime(startDate).Value.Date;
            endDate = convertToLocalTime(endDate).Value.Date;
            DateTime currentDate = startDate.Value;
            List<StorageUsageRow> storageUsages = new List<StorageUsageRow>();
            while (currentDate < endDate)
            {
                // Each row is cumulative: it takes every file and image posted before the next
                // midnight, with no lower bound and no deleted filter, so each day's totals
                // include all earlier days.
                var fileCursor = Files.Find(Query.LT("postedUtc", currentDate.AddDays(1)));
                var imageCursor = Images.Find(Query.LT("postedUtc", currentDate.AddDays(1)));
                // File and image records point at GridFS entries through gridFSId, and the byte
                // counts are the Length of those GridFS entries, summed separately for files and
                // images.
                var storedFiles = GridFS.Find(Query.In("_id", fileCursor.Select(x => x["gridFSId"].AsObjectId).ToBsonArray()));
                var storedImages = GridFS.Find(Query.In("_id", imageCursor.Select(x => x["gridFSId"].AsObjectId).ToBsonArray()));
                storageUsages.Add(new StorageUsageRow(currentDate, storedFiles.Sum(x => x.Length), storedImages.Sum(x => x.Length)));
                currentDate = currentDate.AddDays(1);
            }
            return storageUsages;
        }

        /// <summary>
        /// Counts post, comment, like and answer events per period. Activities are picked by their
        /// own dates across every activity location. The comment, like and answer dates taken from
        /// them are not range-filtered here, so the period buckets decide what is counted.
        /// </summary>
        public List<SystemActivityRow> ListSystemActivity(DateTime? startDate = null, DateTime? endDate = null, ReportPeriod period = ReportPeriod.Day)
        {
            if (!startDate.HasValue) startDate = defaultReportStart;
            if (!endDate.HasValue) endDate = defaultReportEnd;
            startDate = convertToLocalTime(startDate);
            endDate = convertToLocalTime(endDate);
            List<BsonDocument> topActivities = new List<BsonDocument>();

            foreach (var activityLocation in activityLocations)
            {
                var queries = new List<QueryComplete>() 
                {
                    Query.GTE(activityLocation.Query("postedUtc"), startDate.Value),
                    Query.LT(activityLocation.Query("postedUtc"), endDate.Value),
                    Query.EQ(activityLocation.Query("deleted"), false),
                    Query.EQ("deleted", false)
                };
                var activityCursor = Activities.Find(Query.And(queries.ToArray()));
                if (activityCursor != null)
                {
                    foreach (var doc in activityCursor)
                    {
                        if (doc != null)
                        {
                            // Keeps one copy per activityId, so the events of an activity found
                            // through several locations are gathered once.
                            if (topActivities.
                                Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0)
                            {
                                topActivities.Add(doc);
                            }
                        }
                    }
                }
            }

            // Records one timestamp per event: the activity, each comment and like on it, each
            // answer, and each answer's comments and likes.
            List<DateTime> allDates = new List<DateTime>();
            foreach (var doc in topActivities)
            {
                allDates.Add(doc["postedUtc"].AsDateTime);
                foreach (var comment in getComments(doc))
                {
                    allDates.Add(comment["postedUtc"].AsDateTime);
                }
                foreach (var like in getLikes(doc))
                {
                    allDates.Add(like["postedUtc"].AsDateTime);
                }
                foreach (var answer in getAnswers(doc))
                {
                    allDates.Add(answer["postedUtc"].AsDateTime);
                    foreach (var comment in getComments(answer))
                    {
                        allDates.Add(comment["postedUtc"].AsDateTime);
                    }
                    foreach (var like in getLikes(answer))
                    {
                        allDates.Add(like["postedUtc"].AsDateTime);
                    }
                }
            }
            // Buckets begin at getStartPeriod of startDate and step forward through advancePeriod.
            // Each bucket counts the local-time timestamps in its half-open span.
            var currentDate = getStartPeriod(startDate.Value, period);
            var systemActivity = new List<SystemActivityRow>();
            // Select is lazy, so convertToLocalTime runs again over every timestamp for each
            // period's Count.
            var allDatesLocal = allDates.Select(x => convertToLocalTime(x));
            // The loop runs while a bucket starts before endDate, so the last bucket may reach
            // past endDate and still counts its full span. Events before the first bucket are
            // never counted.
            while (currentDate < endDate.Value)
            {
                // Every period adds a row, even one whose count is 0.
                var thisCurrentDate = currentDate;
                var values = advancePeriod(thisCurrentDate, period);
                systemActivity.Add(new SystemActivityRow(currentDate, allDatesLocal.
                    Count(x => x >= thisCurrentDate && x < values)));
                currentDate = values;
            }
            return systemActivity;
        }
        #endregion //Reports
    }
}
