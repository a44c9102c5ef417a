/*
 * Builds activity reports from MongoDB and manages account, account link, group, group link and
 * setting documents. Both reports query Activities once per entry in activityLocations and merge
 * the matches by activityId. Each activity is then expanded into its comments, likes and answers,
 * plus the answers' comments and likes, and creation times or keywords are tallied from all of
 * them. Most writes that must find an existing document pass SafeMode.True, so DocumentsAffected
 * can be checked and ItemNotFoundException thrown. CreateUser inserts the account before adding it
 * to the AllUsers group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Data;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Bson.Serialization.Options;
using System.Net.Mail;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{
        /// <summary>
        /// Gets a list of statistics on the number of unique users that have contributed to activity in the system during a given time period.
        /// </summary>
        /// <param name="startDate">Optional start date to determine contribution in.  Defaults to an early date in the past.</param>
        /// <param name="endDate">Optional end date to determine contribution in.  Defaults to a future date.</param>
        /// <param name="period">The time period to break the report into: Day, Week, or Month.</param>
        public List<UserCountStatisticRow> ListUserCount(
            DateTime? startDate = null, 
            DateTime? endDate = null,
            ReportPeriod period = ReportPeriod.Day)
        {
            // Missing bounds fall back to the defaultReportStart and defaultReportEnd fields, so
            // the Value reads below cannot hit a null.
            startDate = startDate ?? defaultReportStart;
            endDate = endDate ?? defaultReportEnd;

            //ensure server date
            startDate = convertToLocalTime(startDate);
            endDate = convertToLocalTime(endDate);

            // Collects activity documents from every location; the same activity can match through
            // more than one location.
            var activityTasks = new List<BsonDocument>();
            foreach (var activityLocation in activityLocations)
            {
                // Half-open range [startDate, endDate) on the located item's postedUtc. Both the
                // located item and the top-level document must be undeleted.
                var criterias = new List<QueryComplete> {
                Query.GTE(activityLocation.Query("postedUtc"), startDate.Value),
                Query.LT(activityLocation.Query("postedUtc"), endDate.Value),
                Query.EQ(activityLocation.Query("deleted"), false),
                Query.EQ("deleted", false)
            };

                var cursor = Activities.Find(Query.And(criterias.ToArray()));
                if (cursor != null)
                {
                    using (var cursorEnumerator = cursor.GetEnumerator())
                    {
                        while (cursorEnumerator.MoveNext())
                        {
                            var doc = cursorEnumerator.Current;
                            if (doc != null)
                            {
                                // Merges duplicates by activityId with a linear scan of the
                                // matches kept so far, so an activity found through two locations
                                // is counted once.
                                if (activityTasks.Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0)
                                {
                                    activityTasks.Add(doc);
                                }
                            }
                        }
                    }
                }
            }

            // Maps each creator id to the local times of every item they created; a user counts
            // once per period however many items they posted.
            var userPostedTimes = new Dictionary<Guid, List<DateTime>>();

            activityTasks.ForEach(activityTask =>
            {
                // Only the activity is date-filtered by the query; its comments, likes and answers
                // are added whatever their dates. They only count if they fall inside a generated
                // period.
                var postedItems = new List<BsonDocument> { activityTask };

                foreach (var comment in getComments(activityTask))
                    postedItems.Add(comment);

                foreach (var like in getLikes(activityTask))
                    postedItems.Add(like);

                foreach (var answer in getAnswers(activityTask))
                {
                    postedItems.Add(answer);

                    foreach (var comment in getComments(answer))
                        postedItems.Add(comment);

                    foreach (var like in getLikes(answer))
                        postedItems.Add(like);
                }

                foreach (var item in postedItems)
                {
                    // AsGuid throws if createdBy is missing or not a Guid, which aborts the whole
                    // report.
                    var posterId = item["createdBy"].AsGuid;
                    var postedTime = convertToLocalTime(item["postedUtc"].AsDateTime);

                    if (!userPostedTimes.ContainsKey(posterId))
                        userPostedTimes[posterId] = new List<DateTime> {postedTime};
                    else
                        userPostedTimes[posterId].Add(postedTime);
                }
            });

            //generate the desired items
            var periodStart = getStartPeriod(startDate.Value, period);
            // Periods start at getStartPeriod(startDate) and advance with advancePeriod. Rows are
            // added while a period starts before endDate, so the last period may end after
            // endDate.
            var list = new List<UserCountStatisticRow>();
            while (periodStart < endDate.Value)
            {
                var currentPeriodStart = periodStart;
                var currentPeriodEnd = advancePeriod(currentPeriodStart, period);

                // Both bounds are inclusive. For Day periods, an item posted exactly at midnight
                // is counted in the day it ends and in the day it starts. Each row is labelled
                // with its period start.
                list.Add(new UserCountStatisticRow(periodStart, userPostedTimes.Count(x => x.Value.Any(y => y >= currentPeriodStart && y <= currentPeriodEnd))));
                periodStart = currentPeriodEnd;
            }

            return list;
        }

        /// <summary>
        /// Unlike ListUserCount, both dates are required and the result is a top-ten keyword list
        /// rather than a time series.
        /// </summary>
        public List<WordStatisticRow> ListTrendingWords(DateTime startDate, DateTime endDate)
        {
            //ensure server date
            startDate = convertToLocalTime(startDate);
            endDate = convertToLocalTime(endDate);

            //obtain activities
            var activityTasks = new List<BsonDocument>();
            foreach (var activityLocation in activityLocations)
            {
                // Same criteria as ListUserCount: a half-open posting range, and both the located
                // item and the top-level document undeleted.
                var criterias = new List<QueryComplete> {
                    Query.GTE(activityLocation.Query("postedUtc"), startDate),
                    Query.LT(activityLocation.Query("postedUtc"), endDate),
                    Query.EQ(activityLocation.Query("deleted"), false),
                    Query.EQ("deleted", false)
                };

                var cursor = Activities.Find(Query.And(criterias.ToArray()));
                if (cursor != null)
                {
                    using (var cursorEnumerator = cursor.GetEnumerator())
                    {
                        while (cursorEnumerator.MoveNext())
                        {
                            var doc = cursorEnumerator.Current;
                            if (doc != null)
                            {
                                if (activityTasks.Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0)
                                {
                                    activityTasks.Add(doc);
                                }
                            }
                        }
                    }
                }
            }

            // accumulate keyword times
            var keywordTimes = new Dictionary<string, List<DateTime>>();
            // Records, for each keyword string, the local posting time of every item carrying it.
            // A keyword repeated within one item's array is recorded once per occurrence.
            // Documents where ContainsNotNull fails for keywords add nothing.
            Action<BsonDocument> accumulatorAction = (x =>
            {
                    // accumulate descendent keywords
                    // users don't have keywords
                    if (x.ContainsNotNull("keywords"))
                    {
                        foreach (BsonValue keyword in x["keywords"].AsBsonArray)
                        {
                            if (!keywordTimes.ContainsKey(keyword.AsString))
                            {
                                keywordTimes[keyword.AsString] = new List<DateTime> { convertToLocalTime(x["postedUtc"].AsDateTime) };
                            }
                            else
                            {
                                keywordTimes[keyword.AsString].Add(convertToLocalTime(x["postedUtc"].AsDateTime));
                            }
                        }
                    }
            });


            activityTasks.ForEach(activityTask =>
            {
                // Gathers the same two-level tree as ListUserCount, so comments and likes on
                // answers contribute keywords too.
                var postedItems = new List<BsonDocument> { activityTask };

                foreach (var comment in getComments(activityTask))
                    postedItems.Add(comment);

                foreach (var like in getLikes(activityTask))
                    postedItems.Add(like);

                foreach (var answer in getAnswers(activityTask))
                {
                    postedItems.Add(answer);

                    foreach (var comment in getComments(answer))
                        postedItems.Add(comment);

                    foreach (var like in getLikes(answer))
                        postedItems.Add(like);
                }

                foreach (var item in postedItems)
                    accumulatorAction(item);
            });



            //get the most frequently used words
            var mostFrequentlyUsed = keywordTimes.OrderByDescending(x => x.Value.Count).Take(10);
            // Whole days spanned, rounded up: a span of 7.5 days gives 8.
            var numDays = Math.Ceiling(endDate.Subtract(startDate).TotalDays);

            // Slope is (uses on endDate's calendar day minus uses on startDate's calendar day)
            // divided by numDays. For example, 3 uses on the first day, 9 on the last and 6 days
            // give 1.0. When the dates are equal, numDays is 0 and the double division yields NaN
            // or an infinity.
            Func<List<DateTime>, double> calcSlope = (list =>
            {
                int firstDayCount = list.Count(x => x.Date == startDate.Date);
                int lastDayCount = list.Count(x => x.Date == endDate.Date);
                return (double)(lastDayCount - firstDayCount) / numDays;
            });
            
            //count words during date and calculate stats
            return mostFrequentlyUsed.Select(x => new WordStatisticRow(x.Key, calcSlope(x.Value), startDate, x.Value.Count)).ToList();
        }

        /// <summary>
        /// True only when every group has canViewPublicContent false, and also for an empty
        /// sequence. AsBoolean throws if a document lacks the field or holds a non-boolean.
        /// </summary>
        private bool isCustomer(IEnumerable<BsonDocument> groupDocs)
        {
            return groupDocs.All(x => x["canViewPublicContent"].AsBoolean == false);
        }

		/// <summary>
		/// Convert a .NET value to a BSON value, but optionally as null.
		/// </summary>
        private static BsonValue optional(object value)
        {
            // A null becomes an explicit BsonNull, so the field is still written as null rather
            // than left out of the document.
            return value != null ? BsonValue.Create(value) : BsonNull.Value;
        }

        public void CreateUser(UserRow user)
        {
            // RequestStart keeps these operations on one connection, so the group membership write
            // runs after the account insert on the same connection.
            using (_database.RequestStart())
            {
                var accountDoc = new BsonDocument();
                accountDoc["type"] = "user";
                accountDoc["accountId"] = user.AccountId;
                accountDoc["userId"] = user.Id;
                accountDoc["feedId"] = user.FeedId;
                accountDoc["firstName"] = optional(user.FirstName);
                accountDoc["lastName"] = optional(user.LastName);
                accountDoc["emailAddress"] = optional(user.EmailAddress);
                accountDoc["title"] = optional(user.Title);
                accountDoc["location"] = optional(user.Location);
                accountDoc["phone"] = optional(user.Phone);
                accountDoc["cell"] = optional(user.Cell);
                accountDoc["department"] = optional(user.Department);
                accountDoc["defaultLanguage"] = optional(user.DefaultLanguage);
                accountDoc["createdUtc"] = user.CreatedUtc;
                accountDoc["disabled"] = user.Disabled;
                // New accounts start undeleted, which GetAccountLink's deleted filter relies on.
                accountDoc["deleted"] = false;
                
                this.Accounts.Insert(accountDoc);

                // Every new user joins the AllUsers group under a fresh membership id. If this
                // call throws, the account document stays inserted, since nothing here removes it.
                CreateGroupMember(new GroupMemberRow(Guid.NewGuid(), DatabaseConstants.GroupIds.AllUsers, user.AccountId));
            }
        }

        public void DeleteAccount(Guid accountId)
        {
            // Soft delete: only the flag changes, and links and group memberships are left in
            // place. Without a multi flag, only the first matching account is updated.
            this.Accounts.Update(Query.EQ("accountId", accountId), Update.Set("deleted", true));
        }

        public void CreateAccountLink(AccountLinkRow row)
        {
            var bsonRow = new BsonDocument();
            bsonRow["id"] = row.Id;
            bsonRow["externalSystemKey"] = row.ExternalSystemKey;
            bsonRow["externalSystem"] = row.ExternalSystem;
            bsonRow["authenticationProviderId"] = row.AuthenticationProviderId;

            // Appends the link to the account's accountLinks array; nothing here stops a duplicate
            // link being pushed. SafeMode makes DocumentsAffected available, so a missing account
            // raises ItemNotFoundException.
            var result = this.Accounts.Update(Query.EQ("accountId", row.AccountId), Update.Push("accountLinks", bsonRow), SafeMode.True);
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        public AccountLinkRow GetAccountLink(string externalSystem, string externalSystemKey, Guid authenticationProviderId, bool includeDisabled = false)
        {
            // The key is escaped so that regex metacharacters in external keys match literally,
            // and anchored so that it matches the whole key; matching is case-insensitive.
            var keyPattern = externalSystemKey != null ? "^" + Regex.Escape(externalSystemKey) + "$" : externalSystemKey;
            // These conditions on accountLinks fields are not combined with an element match. An
            // account can therefore match when different links satisfy the system, key and
            // provider conditions separately, which is why the links are filtered again below.
            var queryList = new List<QueryComplete> {
            Query.EQ("deleted", false),
            Query.EQ("accountLinks.externalSystem", externalSystem),
            Query.Matches("accountLinks.externalSystemKey", new BsonRegularExpression(keyPattern, "i"))
        };

            if (!includeDisabled)
                queryList.Add(Query.EQ("disabled", false));

            // The Any sentinel drops the provider condition entirely.
            if (authenticationProviderId != DatabaseConstants.AuthenticationProviders.Any)
                queryList.Add(Query.EQ("accountLinks.authenticationProviderId", authenticationProviderId));
            
            // Only one account is examined. If several accounts carry matching links, the others
            // are never considered.
            var doc = this.Accounts.FindOne(Query.And(queryList.ToArray()));
            if (doc != null)
            {
                var links = getAccountLinkRows(doc["accountId"].AsGuid, doc);
                // Applies all conditions to a single link, comparing keys with
                // InvariantCultureIgnoreCase to match the case-insensitive regex. Returns null
                // when no single link of this account satisfies them together.
                return links.FirstOrDefault(x => 
                                x.ExternalSystem == externalSystem &&
                                String.Compare(x.ExternalSystemKey, externalSystemKey, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                                (x.AuthenticationProviderId == authenticationProviderId || 
                                 authenticationProviderId == DatabaseConstants.AuthenticationProviders.Any));
            }
            return null;
        }

        public void DeleteAccountLink(Guid accountId, Guid id)
        {
            // No SafeMode or result check, so an unknown account or link id is silently ignored.
            this.Accounts.Update(Query.EQ("accountId", accountId), Update.Pull("accountLinks", Query.EQ("id", id)));
        }

		/// <summary>
		/// Create a group.
		/// </summary>
        public void CreateGroup(GroupRow row)
        {
            var groupDoc = new BsonDocument();
            groupDoc["canViewPublicContent"] = row.CanViewPublicContent;
            groupDoc["isSystem"] = row.IsSystem;
            groupDoc["name"] = row.Name;
			groupDoc["description"] = optional(row.Description);
            groupDoc["groupId"] = row.Id;

            try
            {
                this.Groups.Insert(groupDoc, SafeMode.True);
            }
            catch (MongoSafeModeException ex)
            {
                // 11000 is MongoDB's duplicate key error code, raised when the insert violates a
                // unique index. Any other failure is wrapped in DatabaseException.
                if (ex.CommandResult.Response["code"].AsInt32 == 11000)
                    throw new DuplicateKeyException();
                else
                    throw new DatabaseException(ex.Message, ex);
            }
        }

        public void DeleteGroup(Guid groupId)
        {
            // Only non-system groups are removed, so a system group id and an unknown id both end
            // in ItemNotFoundException.
            var result = this.Groups.Remove(Query.And(
                Query.EQ("isSystem", false),    //system should never be deleted
                Query.EQ("groupId", groupId)
            ), SafeMode.True);

            if (result.DocumentsAffected == 0)
                throw new ItemNotFoundException();
        }

        public GroupRow GetGroup(Guid groupId)
        {
            var doc = this.Groups.FindOne(Query.EQ("groupId", groupId));
            // doc is null when no group matches, and it is passed to getGroupRow as is.
            return getGroupRow(doc);
        }

        public void UpdateGroup(GroupRow group)
        {
            // groupId and isSystem are left unchanged. No SafeMode is passed, so an unknown group
            // id goes unreported.
            this.Groups.Update(Query.EQ("groupId", group.Id), Update
                .Set("name", group.Name)
                .Set("canViewPublicContent", group.CanViewPublicContent)
                .Set("description", optional(group.Description)));
        }

        public void CreateGroupLink(GroupLinkRow row)
        {
            var bsonRow = new BsonDocument();
            bsonRow["id"] = row.Id;
            bsonRow["externalSystemKey"] = row.ExternalSystemKey;
            bsonRow["externalSystem"] = row.ExternalSystem;
            bsonRow["authenticationProviderId"] = row.AuthenticationProviderId;

            // Unlike CreateAccountLink, no SafeMode or result check is used, so a missing group is
            // not reported.
            this.Groups.Update(Query.EQ("groupId", row.GroupId), Update.Push("groupLinks", bsonRow));
        }

        public void DeleteGroupLink(Guid groupId, Guid id)
        {
            // Throws when the update reports no affected group document.
            var result = this.Groups.Update(Query.EQ("groupId", groupId), Update.Pull("groupLinks", Query.EQ("id", id)), SafeMode.True);
            if (result.DocumentsAffected == 0)
                throw new ItemNotFoundException();
        }

        public void CreateSetting(SettingRow row)
        {
            var settingDoc = new BsonDocument();
            settingDoc["settingId"] = row.Id;
            // A null Value is stored as an explicit BsonNull.
            settingDoc["value"] = optional(row.Value);
            settingDoc["modifiedUtc"] = row.ModifiedUtc;
            settingDoc["version"] = row.Version;
            this.Settings.Insert(settingDoc);
        }

        public void UpdateSetting(SettingRow row)
        {
            // The filter is only settingId; the stored version is overwritten with row.Version
            // without being compared first.
            var result = this.Settings.Update(Query.EQ("settingId", row.Id), Update
                             .Set("value", optional(row.Value))
                             .Set("modifiedUtc", row.ModifiedUtc)
                             .Set("version", row.Version)
                             , SafeMode.True);
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        public void DeleteSetting(Guid settingId)
        {
            // Throws ItemNotFoundException when no setting with this id existed.
            var result = this.Settings.Remove(Query.EQ("settingId", settingId), SafeMode.True);
            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }


    }
}
