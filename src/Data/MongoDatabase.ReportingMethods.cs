namespace Pulse.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MongoDB.Bson;
    using MongoDB.Driver;
    using MongoDB.Driver.Builders;

    /// <summary>
    /// MongoDatabase class
    /// </summary>
    public partial class MongoDatabase : IDatabase
    {             
        #region Private Static Members

        /// <summary>
        /// Gets the max sequence.
        /// </summary>
        /// <param name="activity">The activity.</param>
        /// <returns></returns>
        private static long getMaxSequence(BsonDocument activity)
        {
            // The starting value is the outer document's own sequence, so the result is never
            // below it. A missing or non-Int64 sequence throws.
            var max = activity["sequence"].AsInt64;          

            // comments
            if (activity.ContainsNotNull("comments")) {
                // An array that is present but holds no documents falls back to the current max.
                // The same holds for likes and history.
                max = Math.Max(max, activity["comments"].AsBsonArray.OfType<BsonDocument>().Select(x => x["sequence"].AsInt64).DefaultIfEmpty(max).Max());
            }

            // likes
            if (activity.ContainsNotNull("likes")) {
                max = Math.Max(max, activity["likes"].AsBsonArray.OfType<BsonDocument>().Select(x => x["sequence"].AsInt64).DefaultIfEmpty(max).Max());
            }

            // history
            if (activity.ContainsNotNull("history")) {
                max = Math.Max(max, activity["history"].AsBsonArray.OfType<BsonDocument>().Select(x => x["sequence"].AsInt64).DefaultIfEmpty(max).Max());
            }

            // answers
            if (activity.ContainsNotNull("answers")) {
                var answers = activity["answers"].AsBsonArray.OfType<BsonDocument>();
                var answerComments = answers.SelectMany(x => {
                    if (!x.ContainsNotNull("comments")) {
                        // An answer without comments contributes nothing instead of failing.
                        return new List<BsonDocument>();
                    }
                    return x["comments"].AsBsonArray.OfType<BsonDocument>();                
                });
                var answerLikes = answers.SelectMany(x => {
                    if (!x.ContainsNotNull("likes")) {
                        return new List<BsonDocument>();
                    }
                    return x["likes"].AsBsonArray.OfType<BsonDocument>();
                });

                // The answer-level collections can be empty, so their Max is guarded by a Count
                // check. The answers and the flattened collections are lazy and are enumerated
                // again by each Count and Max.
                if (answers.Count() > 0) {
                    max = Math.Max(max, answers.Max(x => x["sequence"].AsInt64));
                }
                if (answerComments.Count() > 0) {
                    max = Math.Max(max, answerComments.Max(x => x["sequence"].AsInt64));
                }
                if (answerLikes.Count() > 0) {
                    max = Math.Max(max, answerLikes.Max(x => x["sequence"].AsInt64));
                }
            }

            return max;
        }
        
        /// <summary>
        /// Gets the inner activity document.  This might be in the attachments, comments, likes, history, or answers
        /// </summary>
        private static BsonDocument getInnerActivityDoc(BsonDocument outerActivity, Guid activityId)
        {
            IEnumerable<BsonDocument> comments = null, likes = null, history = null, answers = null;

            if (outerActivity.ContainsNotNull("comments")) {
                comments = outerActivity["comments"].AsBsonArray.OfType<BsonDocument>();
            }

            if (outerActivity.ContainsNotNull("likes")) {
                likes = outerActivity["likes"].AsBsonArray.OfType<BsonDocument>();
            }

            if (outerActivity.ContainsNotNull("history")) {
                history = outerActivity["history"].AsBsonArray.OfType<BsonDocument>();
            }

            if (outerActivity.ContainsNotNull("answers")) {
                answers = outerActivity["answers"].AsBsonArray.OfType<BsonDocument>();
            }

            // Check the outer activity to see if this is what we're looking for
            if (outerActivity["activityId"].AsGuid == activityId) {
                return outerActivity;
            }

            // Check the outer activity comments
            if (comments != null && comments.Count(x => x["activityId"].AsGuid == activityId) > 0) {
                return comments.First(x => x["activityId"].AsGuid == activityId);
            }

            // Check the outer activity likes
            if (likes != null && likes.Count(x => x["activityId"].AsGuid == activityId) > 0) {
                return likes.First(x => x["activityId"].AsGuid == activityId);
            }

            // Check the outer activity history
            if (history != null && history.Count(x => x["activityId"].AsGuid == activityId) > 0) {
                return history.First(x => x["activityId"].AsGuid == activityId);
            }

            // Check the answer level
            if (answers != null) {
                // These replace the outer comments and likes, which are no longer needed once the
                // outer level has been checked.
                comments = answers.SelectMany(x => {
                    if (!x.ContainsNotNull("comments")) {
                        return new List<BsonDocument>();
                    }
                    return x["comments"].AsBsonArray.OfType<BsonDocument>();
                });
                likes = answers.SelectMany(x => {
                    if (!x.ContainsNotNull("likes")) {
                        return new List<BsonDocument>();
                    }
                    return x["likes"].AsBsonArray.OfType<BsonDocument>();
                });

                // Check the answers
                if (answers.Count(x => x["activityId"].AsGuid == activityId) > 0) {
                    return answers.First(x => x["activityId"].AsGuid == activityId);
                }

                // Check the answer comments
                if (comments.Count(x => x["activityId"].AsGuid == activityId) > 0) {
                    return comments.First(x => x["activityId"].AsGuid == activityId);
                }

                // Check the answer likes
                if (likes.Count(x => x["activityId"].AsGuid == activityId) > 0) {
                    return likes.First(x => x["activityId"].AsGuid == activityId);
                }
            }

            return null;
        }        
        #endregion

        #region Interface Methods

        /// <summary>
        /// Lists the account activity.
        /// </summary>
        /// <param name="accountId">The account id.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="period">The period.</param>
        /// <returns></returns>
        public List<AccountActivityRow> ListAccountActivity(Guid accountId, DateTime? startDate = null, DateTime? endDate = null, ReportPeriod period = ReportPeriod.Day)
        {
            if (!startDate.HasValue) {
                startDate = defaultReportStart;
            }

            if (!endDate.HasValue) {
                endDate = defaultReportEnd;
            }

            // Convert both to the users local time
            startDate = this.convertToLocalTime(startDate);
            endDate = this.convertToLocalTime(endDate);

            // get the account name
            var account = this.GetAccount(accountId);
            string firstName = account is UserRow ? ((UserRow)account).FirstName : (account is SystemRow ? ((SystemRow)account).Name : null);
            string lastName = account is UserRow ? ((UserRow)account).LastName : null;

            var activityDocs = new List<BsonDocument>();
            foreach (var actLoc in this.activityLocations) {
                // A document qualifies only when the element at this location was created by the
                // account, that element is not deleted, and the outer document is not deleted. The
                // per-element dates below then count only items whose createdBy equals the
                // account.
                var queries = new List<QueryComplete>() {
                    Query.In(actLoc.Query("createdBy"), new BsonValue[] { accountId }),
                    Query.EQ(actLoc.Query("deleted"), false),
                    Query.EQ("deleted", false)
                };
                var cursor = this.Activities.Find(Query.And(queries.ToArray()));
                if (cursor != null) {
                    foreach (var doc in cursor) {
                        // One document can match the filters for several locations, so documents
                        // are kept once by activityId. The lookup scans the list each time, so
                        // cost grows with the square of the number of documents.
                        if (doc != null  && activityDocs.Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0) {
                            activityDocs.Add(doc);
                        }
                    }
                }
            }
             
            // We separate this out to make the code more readable
            // Get all of the activity dates 
            var activityDates = new List<DateTime>();
            foreach (var outerActivity in activityDocs) {
                // Check the outer activity 
                if (outerActivity.ContainsNotNull("createdBy") && outerActivity["createdBy"].AsGuid == accountId) {
                    activityDates.Add(outerActivity["postedUtc"].AsDateTime);
                }

                // Loop through the comments                
                foreach (var comment in getComments(outerActivity)) {
                    if (comment.ContainsNotNull("createdBy") && comment["createdBy"].AsGuid == accountId) {
                        activityDates.Add(comment["postedUtc"].AsDateTime);
                    }
                }

                // Loop through the likes
                foreach (var like in getLikes(outerActivity)) {
                    if (like.ContainsNotNull("createdBy") && like["createdBy"].AsGuid == accountId) {
                        activityDates.Add(like["postedUtc"].AsDateTime);
                    }
                }

                // Check the answers 
                foreach (var answer in getAnswers(outerActivity)) {
                    if (answer.ContainsNotNull("createdBy") && answer["createdBy"].AsGuid == accountId) {
                        activityDates.Add(answer["postedUtc"].AsDateTime);
                    }

                    // Check the comments in the answers
                    foreach (var comment in getComments(answer)) {
                        if (comment.ContainsNotNull("createdBy") && comment["createdBy"].AsGuid == accountId) {
                            activityDates.Add(comment["postedUtc"].AsDateTime);
                        }
                    }

                    // Check the likes in the answers
                    foreach (var like in getLikes(answer)) {
                        if (like.ContainsNotNull("createdBy") && like["createdBy"].AsGuid == accountId) {
                            activityDates.Add(like["postedUtc"].AsDateTime);
                        }
                    }
                }
            }

            // Go through the activities by period and count the dates
            var acctActivity = new List<AccountActivityRow>();
            var currentPeriodStart = this.getStartPeriod(startDate.Value, period);
            // This is deferred, so each period below converts every activity date again. The
            // period bounds were built from start and end dates that went through the same shift,
            // so both sides of the comparison use the same offset.
            var adates = activityDates.Select(x => this.convertToLocalTime(x));
            // The last period can run past the end date because periods are whole days, weeks or
            // months. With monthly periods, a start of Jan 15 and an end of Mar 10 give rows for
            // Jan 1, Feb 1 and Mar 1, and the March row counts up to Apr 1.
            while (currentPeriodStart < endDate.Value) {
                // get the current period end date
                var currentPeriodEnd = advancePeriod(currentPeriodStart, period);
                // The bounds are half-open, start inclusive and end exclusive, so an activity on a
                // period boundary counts once, in the later period. Periods with no activity still
                // produce a row with a count of zero.
                acctActivity.Add(new AccountActivityRow(accountId, firstName, lastName, currentPeriodStart, adates.Count(x => x >= currentPeriodStart && x < currentPeriodEnd)));

                // advance to the next period
                currentPeriodStart = currentPeriodEnd;
            }

            return acctActivity;
        }

        /// <summary>
        /// Advances the period.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="period">The period.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Unknown report period ' + period, 'period</exception>
        private static DateTime advancePeriod(DateTime start, ReportPeriod period)
        {   
            switch (period) {
                case ReportPeriod.Day:
                    return start.AddDays(1);

                case ReportPeriod.Week:
                    return start.AddDays(7);

                case ReportPeriod.Month:
                    // AddMonths clamps to the end of a shorter month. Starting from the first of a
                    // month, as getStartPeriod returns, never hits that case.
                    return start.AddMonths(1);
            }

            // This is reached only for a ReportPeriod value that none of the cases above handle.
            throw new ArgumentException("Unknown report period '" + period, "period");
        }

        /// <summary>
        /// Gets the start period.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="period">The period.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Invalid period</exception>
        private DateTime getStartPeriod(DateTime startDate, ReportPeriod period)
        {
            switch (period) {
                case ReportPeriod.Day:
                    return startDate.Date;

                case ReportPeriod.Week:
                    var dt = startDate.Date;
                    // DayOfWeek counts Sunday as 0, so this goes back to the preceding Sunday. A
                    // Wednesday start (value 3) moves back three days.
                    dt = dt.AddDays((int)startDate.Date.DayOfWeek * -1);
                    return dt;

                case ReportPeriod.Month:
                    // The result has Kind Unspecified whatever the kind of the input, as does Date
                    // in the other two cases.
                    return new DateTime(startDate.Date.Year, startDate.Date.Month, 1);
            }

            throw new ArgumentException("Invalid period", "period");
        }

        /// <summary>
        /// Converts to local time.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        private DateTime convertToLocalTime(DateTime time)
        {
            // The offset is taken for the current moment, not for the value being converted, so
            // dates on the other side of a daylight-saving change shift by the wrong amount.
            // Subtracting the offset moves a local wall-clock time toward UTC; for a UTC+2 zone,
            // 10:00 becomes 08:00.
            var localOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            return time.Subtract(localOffset);
        }

        /// <summary>
        /// Converts to local time.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        private DateTime? convertToLocalTime(DateTime? time)
        {
            var localOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            // Callers must pass a value; an empty nullable throws here. Every caller in this file
            // fills in the default report dates before calling.
            return time.Value.Subtract(localOffset);
        }

        /// <summary>
        /// Lists the most active accounts.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public List<AccountActivityRow> ListMostActiveAccounts(DateTime? startDate = null, DateTime? endDate = null)
        {
            if (!startDate.HasValue) startDate = defaultReportStart;
            if (!endDate.HasValue) endDate = defaultReportEnd;

            // Convert to local times
            startDate = this.convertToLocalTime(startDate);
            endDate = this.convertToLocalTime(endDate);

            var activityDocs = new List<BsonDocument>();
            foreach (var actLoc in this.activityLocations) {
                var queries = new List<QueryComplete>() {
                    Query.GTE(actLoc.Query("postedUtc"), startDate.Value),
                    Query.LT(actLoc.Query("postedUtc"), endDate.Value),
                    Query.EQ(actLoc.Query("deleted"), false),
                    Query.EQ("deleted", false)
                };
                var cursor = this.Activities.Find(Query.And(queries.ToArray()));
                if (cursor != null) {
                    foreach (var doc in cursor) {
                        if (doc != null && activityDocs.Count(x => x["activityId"].AsGuid == doc["activityId"].AsGuid) == 0) {
                            activityDocs.Add(doc);
                        }
                    }
                }
            }

            // We separate this out to make the code more readable
            // Get all of the activity by acount
            var dateCheck = new Func<DateTime, bool>(x => x >= startDate.Value && x < endDate.Value);
            var activity = new Dictionary<Guid, int>();
            foreach (var outerActivity in activityDocs) {
                // Check the outer activity 
                if (dateCheck(outerActivity["postedUtc"].AsDateTime)) {
                    // Every item inside the window must carry createdBy, or AsGuid throws.
                    activity.Increment(outerActivity["createdBy"].AsGuid);
                }

                // Loop through the comments                
                foreach (var comment in getComments(outerActivity)) {
                    if (dateCheck(comment["postedUtc"].AsDateTime)) {
                        activity.Increment(comment["createdBy"].AsGuid);
                    }
                }

                // Loop through the likes
                foreach (var like in getLikes(outerActivity)) {
                    if (dateCheck(like["postedUtc"].AsDateTime)) {
                        activity.Increment(like["createdBy"].AsGuid);
                    }
                }

                // Check the answers 
                foreach (var answer in getAnswers(outerActivity)) {
                    if (dateCheck(answer["postedUtc"].AsDateTime)) {
                        activity.Increment(answer["createdBy"].AsGuid);
                    }

                    // Check the comments in the answers
                    foreach (var comment in getComments(answer)) {
                        if (dateCheck(comment["postedUtc"].AsDateTime)) {
                            activity.Increment(comment["createdBy"].AsGuid);
                        }
                    }

                    // Check the likes in the answers
                    foreach (var like in getLikes(answer)) {
                        if (dateCheck(like["postedUtc"].AsDateTime)) {
                            activity.Increment(like["createdBy"].AsGuid);
                        }
                    }
                }
            }

            // Order the accounts by count, and take the top 20            
            var oActivity = activity.OrderByDescending(x => x.Value).Take(20);

            // Create the return list
            var retList = new List<AccountActivityRow>();
            foreach (var actInfo in oActivity) {
                // get the account
                var acct = this.GetAccount(actInfo.Key);
                // An account that is neither a UserRow nor a SystemRow is dropped, so the result
                // can hold fewer than 20 rows even when more accounts were active.
                if (acct is UserRow) {
                    retList.Add(new AccountActivityRow(actInfo.Key, ((UserRow)acct).FirstName, ((UserRow)acct).LastName, DateTime.MinValue, actInfo.Value));
                }
                else if (acct is SystemRow) {
                    retList.Add(new AccountActivityRow(actInfo.Key, ((SystemRow)acct).Name, null, DateTime.MinValue, actInfo.Value));
                }
            }

            return retList;
        }

        /// <summary>
        /// Lists the most active pages.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public List<PageActivityRow> ListMostActivePages(DateTime? startDate = null, DateTime? endDate = null)
        {
            if (!startDate.HasValue) {
                startDate = defaultReportStart;
            }

            if (!endDate.HasValue) {
                endDate = defaultReportEnd;
            }

            // Convert both to the users local time
            startDate = this.convertToLocalTime(startDate);
            endDate = this.convertToLocalTime(endDate);
            
            // Get all of the pages
            var pages = this.Pages.FindAll();  
            // The pages cursor is enumerated here and again in the loop below, and each
            // enumeration runs the query again.
            var feeds = this.Feeds.Find(Query.In("feedId", pages.Select(x => x["feedId"].AsGuid).ToBsonArray()));            

            // Get all of the feedFilters for all of these pages keyed by feedFilterId
            var feedFilters = new Dictionary<Guid, Guid>();
            foreach(var page in pages) {
                // Single throws unless exactly one feed has this page's feedId. The feeds cursor
                // is queried again for each page.
                var feedFilter = this.getPrimaryFeedFilter(feeds.Single(x => x["feedId"] == page["feedId"]));
                // Map keys are feed filter ids, so a delivery can be traced back to its page. If
                // two pages share a filter, the later page wins.
                feedFilters[feedFilter.Id] = page["pageId"].AsGuid;
            }

            // Get all of the activity deliveries that fall into this date range -- Use feed filters
            var activityDeliveries = this.ActivityDeliveries.Find(Query.And(
                                                                    Query.In("feedFilterId", feedFilters.Keys.ToList().ToBsonArray()),
                                                                    Query.GTE("activityPostedUtc", startDate.Value),
                                                                    Query.LT("activityPostedUtc", endDate.Value)
                                                                  ));

            // Count the activity by page
            var activity = new Dictionary<Guid, int>();
            // Each delivery counts once, so an activity delivered through several filters that map
            // to one page adds to that page once per filter.
            foreach(var activityDelivery in activityDeliveries) {
                // translate feedFilterId to pageId
                activity.Increment(feedFilters[activityDelivery["feedFilterId"].AsGuid]);
            }

            // Order the activity by count, and take the top 20
            var oActivity = activity.OrderByDescending(x => x.Value).Take(20);

            // Create the return list
            var retList = new List<PageActivityRow>();
            foreach (var actInfo in oActivity) {
                // get the page
                var page = this.GetPage(actInfo.Key);
                retList.Add(new PageActivityRow(actInfo.Key, page.Name, actInfo.Value));
            }

            return retList;
        }
        #endregion
    }
}
