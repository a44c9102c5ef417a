/*
 * Rebuilds activity rows from stored activity documents and offers lookups of feeds, accounts,
 * pages, lists, read-later recipients and verbs by feed, activity or id. getActivityRow maps one
 * document to an ActivityRow, then recurses into its answers, votes, history, comments, likes and
 * shares. Each rebuilt row becomes the parent of the rows it nests. GetActivityFull is the entry
 * point: it fetches a stored document, resolves the wanted activity and its parent through
 * findChildActivityDoc, and starts the recursion at thread sequence 0. Every method reads the
 * shared collection properties (Activities, Feeds, Accounts, Pages, Lists, ActivityDeliveries,
 * Verbs) and converts the results through the row getters.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Pulse;
using Pulse.Data;
using Pulse.Diagnostics;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        /// <summary>
        /// Required fields (activityId, createdBy, deleted, postedUtc, sequence, type) are read
        /// directly, so a document lacking one throws rather than yielding a row. Every other field
        /// goes through ContainsNotNull and becomes null when it is absent or stored as null.
        /// </summary>
        ActivityRow getActivityRow(BsonDocument doc, int threadSequence, Guid? parentId)
        {
            // A null document gives a null row, so callers can pass a FindOne or lookup result
            // straight in.
            if (doc == null)
            {
                return null;
            }
            Guid activityId = doc["activityId"].AsGuid;
            Guid createdBy = doc["createdBy"].AsGuid;
            bool deleted = doc["deleted"].AsBoolean;
            DateTime postedUtc = doc["postedUtc"].AsDateTime;
            long sequence = doc["sequence"].AsInt64;
            // The parent id and thread sequence come from the caller, so the same stored child can
            // be placed under whichever parent is rebuilding it; a top-level share names its own.
            Guid? ref_parentId = parentId ?? (doc.ContainsNotNull("referencedActivityId") ? doc["referencedActivityId"].AsNullableGuid : null);
            // This is the position within the parent's child group. For example, the third comment
            // under a post gets 2, and the row GetActivityFull asks for gets 0.
            int ref_threadSequence = threadSequence;
            string text = doc.ContainsNotNull("text") ? doc["text"].AsString : null;
            string html = doc.ContainsNotNull("html") ? doc["html"].AsString : null;
            string title = doc.ContainsNotNull("title") ? doc["title"].AsString : null;
            int type = doc["type"].AsInt32;
            int? vote = doc.ContainsNotNull("vote") ? doc["vote"].AsNullableInt32 : (int?)null;
            Guid? referencedAccountId = doc.ContainsNotNull("referencedAccountId") ? doc["referencedAccountId"].AsNullableGuid : (Guid?)null;
            Guid? referencedPageId = doc.ContainsNotNull("referencedPageId") ? doc["referencedPageId"].AsNullableGuid : (Guid?)null;
            Guid? referencedListId = doc.ContainsNotNull("referencedListId") ? doc["referencedListId"].AsNullableGuid : (Guid?)null;
            Guid? referencedFeedFilterId = doc.ContainsNotNull("referencedFeedFilterId") ? doc["referencedFeedFilterId"].AsNullableGuid : (Guid?)null;
            int? subType = doc.ContainsNotNull("subType") ? doc["subType"].AsNullableInt32 : (int?)null;
            Guid? referencedBadgeId = doc.ContainsNotNull("referencedBadgeId") ? doc["referencedBadgeId"].AsNullableGuid : (Guid?)null;
            Guid? hyperlinkThumbnailId = doc.ContainsNotNull("hyperlinkThumbnailId") ? doc["hyperlinkThumbnailId"].AsNullableGuid : (Guid?)null;
            Guid? hyperlinkId = doc.ContainsNotNull("hyperlinkId") ? doc["hyperlinkId"].AsNullableGuid : (Guid?)null;
            Guid? imageId = doc.ContainsNotNull("imageId") ? doc["imageId"].AsNullableGuid : (Guid?)null;
            Guid? fileId = doc.ContainsNotNull("fileId") ? doc["fileId"].AsNullableGuid : (Guid?)null;
            Guid? videoId = doc.ContainsNotNull("videoId") ? doc["videoId"].AsNullableGuid : (Guid?)null;
            DateTime? dueUtc = doc.ContainsNotNull("dueUtc") ? doc["dueUtc"].AsNullableDateTime : (DateTime?)null;
            DateTime? completedUtc = doc.ContainsNotNull("completedUtc") ? doc["completedUtc"].AsNullableDateTime : (DateTime?)null;
            Guid? completedBy = doc.ContainsNotNull("completedBy") ? doc["completedBy"].AsNullableGuid : (Guid?)null;
            int? importance = doc.ContainsNotNull("importance") ? doc["importance"].AsNullableInt32 : (int?)null;
            Guid? destinationFeedFilterId = doc.ContainsNotNull("destinationFeedFilterId") ? doc["destinationFeedFilterId"].AsNullableGuid : (Guid?)null;
            string sourceId = doc.ContainsNotNull("sourceId") ? doc["sourceId"].AsString : null;
            // These three fields are not read from the document, so they are always null in rows
            // built here.
            Guid? serviceConversationId = null;
            Guid? serviceMessageId = null;
            Guid? destinationUserAccessGrantId = null;
            
            var activityRow = new ActivityRow(
                        activityId,
                        createdBy,
                        deleted,
                        postedUtc,
                        sequence,
                    ref_parentId,
                    ref_threadSequence,
                    text,
                    html,
                    title,
                    type,
                    vote,
                    referencedAccountId,
                    referencedPageId,
                    referencedListId,
                    referencedFeedFilterId,
                    subType,
                    referencedBadgeId,
                    hyperlinkThumbnailId,
                    hyperlinkId,
                    imageId,
                    fileId,
                    videoId,
                    dueUtc,
                    completedUtc,
                    completedBy,
                    importance,
                    destinationFeedFilterId,
                    sourceId,
                    serviceConversationId,
                    serviceMessageId,
                    destinationUserAccessGrantId
            );

            // Verb, subject and direct object are set after construction because the constructor
            // does not take them. Missing fields leave them null.
            activityRow.VerbId = doc.ContainsNotNull("verbId") ? doc["verbId"].AsNullableGuid : null;
            activityRow.SubjectEntityId = doc.ContainsNotNull("subjectEntityId") ? doc["subjectEntityId"].AsNullableGuid : null;
            activityRow.DirectObjectEntityId = doc.ContainsNotNull("directObjectEntityId") ? doc["directObjectEntityId"].AsNullableGuid : null;

            // ix restarts at 0 for every group, so sequences count within a group, not across the
            // whole list. Two answers and three comments get 0,1 and 0,1,2.
            int ix = 0;
            // Children are appended group by group, so ChildActivities holds all answers first,
            // then votes, history, comments, likes and shares, each in the order its getter returns them.
            foreach (var childDoc in getAnswers(doc))
            {
                // The parent passed down is this document's activityId. It takes precedence over
                // any referencedActivityId the child stores, through the ?? in the recursive call.
                var childActivity = getActivityRow(childDoc, ix++, doc["activityId"].AsGuid);
                activityRow.ChildActivities.Add(childActivity);
            }

            ix = 0;
            foreach (var childDoc in getVotes(doc))
            {
                activityRow.ChildActivities.Add(getActivityRow(childDoc, ix++, doc["activityId"].AsGuid));
            }

            ix = 0;
            foreach (var childDoc in getHistory(doc))
            {
                activityRow.ChildActivities.Add(getActivityRow(childDoc, ix++, doc["activityId"].AsNullableGuid));
            }

            ix = 0;
            foreach (var childDoc in getComments(doc))
            {
                activityRow.ChildActivities.Add(getActivityRow(childDoc, ix++, doc["activityId"].AsNullableGuid));
            }

            ix = 0;
            foreach (var childDoc in getLikes(doc))
            {
                activityRow.ChildActivities.Add(getActivityRow(childDoc, ix++, doc["activityId"].AsNullableGuid));
            }

            // Shares are activities of their own that reference this one.
            ix = 0;
            // This runs one query per rebuilt row, shares included, so a tree of n rows issues n
            // share queries. Because each share is rebuilt by the same method, shares of shares
            // nest under it.
            foreach (var childDoc in Activities.Find(Query.And(Query.EQ("type", ActivityTypes.Share), Query.EQ("referencedActivityId", doc["activityId"]))))
            {
                activityRow.ChildActivities.Add(getActivityRow(childDoc, ix++, doc["activityId"].AsNullableGuid));
            }

            return activityRow;
        }

        /// <summary>
        /// findChildActivityDoc picks the document for activityId out of the fetched one and
        /// reports its parent id through the out parameter. That document, sequence 0 and the
        /// parent are handed to getActivityRow. With no stored document the result is null.
        /// </summary>
        public ActivityRow GetActivityFull(Guid activityId)
        {
            var doc = getSingleActivityDoc(activityId);

            if (doc != null)
            {
                Guid? parentId;
                var child = findChildActivityDoc(activityId, doc, out parentId);
                return getActivityRow(child, 0, parentId);
            }

            return null;
        }

        /// <summary>
        /// Only feeds whose parentFeedId matches and whose deleted flag is false are returned. With
        /// no match the list is empty.
        /// </summary>
        public List<FeedRow> ListFeedChildren(Guid feedId)
        {
            return Feeds.Find(Query.And(Query.EQ("parentFeedId", feedId), Query.EQ("deleted", false)))
                .Select(x => getFeedRow(x))
                .ToList();

        }

        /// <summary>
        /// A deleted account is never matched. When nothing matches, FindOne's null goes on to
        /// getAccountRow.
        /// </summary>
        public object GetAccountByFeedId(Guid feedId)
        {
            var doc = Accounts.FindOne(Query.And(Query.EQ("feedId", feedId), Query.EQ("deleted", false)));
            return getAccountRow(doc);
        }

        /// <summary>
        /// FindOne takes the first page whose feedId matches, or null, and hands it to getPageRow.
        /// </summary>
        public PageRow GetPageByFeedId(Guid feedId, bool? ignoreDeleted = null)
        {
            var doc = Pages.FindOne(Query.EQ("feedId", feedId));
            return getPageRow(doc);
        }
        
        
        /// <summary>
        /// As with pages, the first matching list or null goes to getListRow.
        /// </summary>
        public ListRow GetListByFeedId(Guid feedId)
        {
            var doc = Lists.FindOne(Query.EQ("feedId", feedId));
            return getListRow(doc);
        }

        /// <summary>
        /// The query keeps deliveries of the activity that name a destination account. For each one
        /// the feed filter is loaded, and the delivery counts only when the filter's feedType,
        /// taken as 0 when absent, equals ReadItLater. For example, deliveries to accounts A, A and
        /// B on read-later filters yield A and B, each loaded once.
        /// </summary>
        public List<object> ListReadLaterAccounts(Guid activityId)
        {
            var doc = ActivityDeliveries.Find(Query.And(
                Query.EQ("activityId", activityId), 
                Query.NE("destinationUserAccountId", BsonNull.Value)));

            // The ContainsNotNull check guards the AsGuid read of the account id. Distinct runs
            // before GetAccount, so repeated deliveries to one account cost one account load but
            // still one filter lookup each.
            return doc.Where(x => x.ContainsNotNull("destinationUserAccountId")
                && getFeedFilter(getFeedByFeedFilterId(x["feedFilterId"].AsGuid), x["feedFilterId"].AsGuid).GetValue("feedType", 0) == (int)FeedType.ReadItLater).Select(x => x["destinationUserAccountId"].AsGuid).Distinct().Select(x => GetAccount(x)).ToList();
        }
        
        /// <summary>
        /// Every document in Verbs is mapped through getVerbRow, with no query filter applied.
        /// </summary>
        public List<VerbRow> ListVerbs()
        {
            return Verbs.FindAll().Select(getVerbRow).ToList();
        }

        /// <summary>
        /// Returns the int half of a pair; a pair of some id and 5 gives 5.
        /// </summary>
        private static int tr(KeyValuePair<Guid, int> x)
        {
            return x.Value;
        }
    }
}
