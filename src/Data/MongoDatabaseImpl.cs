/*
 * Stores and reads activity deliveries, notifications, pages, page invites, questions, account
 * relationships, search filters and feed suggestions as BSON documents in MongoDB collections, as
 * one part of the MongoDatabase class. The create methods insert an activity, then pass its stored
 * postedUtc and sequence to createActivityDelivery. Delivery rows that have isPrimary true and
 * delivered false are picked up by DeliverPendingActivities. It hands each activity to
 * DeliverActivity, which fans it out and then marks those primary rows delivered. Relationships
 * are not a collection of their own: they are entries in a "relationships" array inside the parent
 * account document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Web.Security;
using Newtonsoft.Json.Linq;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using Nordetra.Data;
using Pulse.IO;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        /// <summary>
        /// Builds one delivery document for the filter and copies the feed's name and isPublic onto
        /// it, so readers need not load the feed. At most one of the three destination ids is set;
        /// the other two are stored as explicit BSON nulls rather than left out.
        /// </summary>
        void insertActivityDelivery(Guid feedFilterId, Guid activityId, bool isPrimary, long sequence, bool notify, ActivityDeliveryState state, DateTime activityPostedUtc, bool delivered)
        {
            var feedDoc = getFeedByFeedFilterId(feedFilterId);
            var feedFilter = getFeedFilter(feedDoc, feedFilterId);
            var doc = new BsonDocument();
            doc["activityDeliveryId"] = Guid.NewGuid();
            doc["feedFilterId"] = feedFilterId;
            doc["activityId"] = activityId;
            doc["isPrimary"] = isPrimary;
            doc["sequence"] = sequence;
            doc["notify"] = notify;
            doc["state"] = state;
            doc["activityPostedUtc"] = activityPostedUtc;
            doc["delivered"] = delivered;

            doc["feedFilterName"] = feedDoc["name"].AsString;
            // When isPublic is missing or null on the feed, the delivery gets an explicit null.
            doc["feedFilterIsPublic"] = (feedDoc.ContainsNotNull("isPublic") ? feedDoc["isPublic"] : BsonNull.Value);

            Guid? destinationSystemAccountId = null;
            Guid? destinationUserAccountId = null;
            Guid? destinationPageId = null;

            // An account that has a type takes priority over a page. The page is used only when
            // there is no account or the account has no type. An account whose type is neither
            // "system" nor "user" leaves all three destinations null.
            var accountDoc = getAccountDocByFeedId((Guid)feedDoc["feedId"]);
            var pageDoc = Pages.FindOne(Query.EQ("feedId", feedDoc["feedId"].AsGuid));
            if (accountDoc != null && accountDoc.ContainsNotNull("type"))
            {
                if (accountDoc["type"].AsString == "system")
                {
                    destinationSystemAccountId = accountDoc["accountId"].AsNullableGuid;
                }
                else if (accountDoc["type"].AsString == "user")
                {
                    destinationUserAccountId = accountDoc["accountId"].AsNullableGuid;
                }
            }
            else if (pageDoc != null)
            {
                destinationPageId = pageDoc["pageId"].AsNullableGuid;
            }

            // The cast to BsonValue gives both branches of the conditional a common type; Guid and
            // BsonNull have none otherwise.
            doc["destinationSystemAccountId"] = destinationSystemAccountId.HasValue ? (BsonValue)destinationSystemAccountId.Value : BsonNull.Value;
            doc["destinationUserAccountId"] = destinationUserAccountId.HasValue ? (BsonValue)destinationUserAccountId.Value : BsonNull.Value;
            doc["destinationPageId"] = destinationPageId.HasValue ? (BsonValue)destinationPageId.Value : BsonNull.Value;

            ActivityDeliveries.Insert(doc);
        }

        /// <summary>
        /// SafeMode.True makes the driver return an acknowledged result, so DocumentsAffected can
        /// be checked. An empty feedFilters array builds an $in with nothing in it, which matches
        /// no rows, so that call always throws.
        /// </summary>
        public void UndeliverActivity(Guid activityId, params Guid[] feedFilters)
        {
            var result = ActivityDeliveries.Remove(Query.And(Query.EQ("activityId", activityId), Query.In("feedFilterId", feedFilters.ToBsonArray())), SafeMode.True);
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Setting delivered back to false makes DeliverPendingActivities select this activity
        /// again. Without UpdateFlags.Multi the driver changes only the first matching primary row.
        /// </summary>
        public void RedeliverActivity(Guid activityId)
        {
            var result = ActivityDeliveries.Update(Query.And(Query.EQ("activityId", activityId), Query.EQ("isPrimary", true)), Update.Set("delivered", false), SafeMode.True);
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        public void DeliverPendingActivities()
        {
            // The limit of 100 counts delivery rows, not activities, so Distinct can leave fewer
            // than 100 ids; rows left over wait for a later call. The ids are materialized by
            // ToList before DeliverActivity starts changing the rows this query matched.
            foreach (var ad in ActivityDeliveries.Find(Query.And(Query.EQ("delivered", false),
                        Query.EQ("isPrimary", true))).SetLimit(100).SetSortOrder(SortBy.Descending("sequence")).SetFields(Fields.Include("activityId")).Select(x => x["activityId"].AsGuid).Distinct().ToList())
            {
                DeliverActivity(ad);
            }
        }

        /// <summary>
        /// Each delivery row of the activity, primary or not, names a filter. Every account
        /// subscribed to that filter gets the activity in the primary filter of its own feed, using
        /// the activity's postedUtc and the row's sequence.
        /// </summary>
        public void DeliverActivity(Guid activityId)
        {
            var activityRow = getSingleActivityDoc(activityId);

            // When the activity document is missing, the fan-out is skipped but the update below
            // still runs, so the rows stop being selected as pending.
            if (activityRow != null)
            {
                var activityDeliveries = ActivityDeliveries.Find(Query.EQ("activityId", activityId));
                foreach (var subscription in activityDeliveries)
                {
                    var accountsWithSubscriptionToFilter = Accounts.Find(Query.EQ("subscriptions.feedFilterId", subscription["feedFilterId"].AsGuid));

                    foreach (var account in accountsWithSubscriptionToFilter)
                    {
                        var feedDoc = getFeedDoc(account["feedId"].AsGuid);

                        var filter = getPrimaryFeedFilter(feedDoc);

                        deliverActivityToFeedFilter(activityId, filter.Id, activityRow["postedUtc"].AsDateTime, subscription["sequence"].AsInt64, false);
                    }

                }
            }

            // UpdateFlags.Multi marks every primary row of the activity as state 100 and
            // delivered, not just the first.
            ActivityDeliveries.Update(Query.And(Query.EQ("activityId", activityId), Query.EQ("isPrimary", true)),
                Update.Set("state", 100).Set("delivered", true), UpdateFlags.Multi);

        }

        /// <summary>
        /// Delivers already stored activities to a search filter created after they were posted.
        /// The filter is looked up only inside the Searches feed, so an id from any other feed gets
        /// no filter back and is rejected.
        /// </summary>
        public void DeliverActivityRetroactive(Guid feedFilterId)
        {
            var searchFeed = getFeedDoc(DatabaseConstants.FeedIds.Searches);

            var filter = getFeedFilter(searchFeed, feedFilterId);

            if (filter == null)
            {
                throw new NotSupportedException("DeliverActivityRetroactive feedFilterId must be search feed filter");
            }

            var words = filter["words"].AsBsonArray;

            // Query.All matches only activities whose keywords array holds every converted word.
            // For example, words ["red","car"] matches an activity keyed with red, car and blue,
            // but not one with only red. The words go through the same keywords helper that
            // CreateQuestion uses when storing them.
            foreach (var x in Activities.Find(Query.All("keywords", keywords(words.Select(x => x.AsString)))))
            {
                deliverActivityToFeedFilter(x["activityId"].AsGuid, feedFilterId, x["postedUtc"].AsDateTime, x["sequence"].AsInt64, false);
            }
        }

        /// <summary>
        /// Each referenced id and clientId is written only when set, so an unset reference is an
        /// absent field rather than a null. The sequence comes from the Notification counter.
        /// </summary>
        public void CreateNotification(NotificationRow row)
        {
            var doc = new BsonDocument();
            doc["notificationId"] = row.Id;
            doc["isRead"] = row.IsRead;
            doc["ownerAccountId"] = row.OwnerAccountId;
            doc["notificationType"] = row.NotificationType;
            if (row.ReferencedActivityId != null)
            {
                doc["referencedActivityId"] = row.ReferencedActivityId;
            }
            if (row.ReferencedAccountId != null)
            {
                doc["referencedAccountId"] = row.ReferencedAccountId;
            }
            if (row.ReferencedPageId != null)
            {
                doc["referencedPageId"] = row.ReferencedPageId;
            }
            if (row.ReferencedListId != null)
            {
                doc["referencedListId"] = row.ReferencedListId;
            }
            doc["sequence"] = counter(CounterNames.Notification);
            doc["totalUnreaderCount"] = row.TotalUnreaderCount;
            doc["createdUtc"] = row.CreatedUtc;
            doc["createdBy"] = row.CreatedByAccountId;
            if (row.ClientId != null) doc["clientId"] = row.ClientId;
            Notifications.Insert(doc);
        }

        /// <summary>
        /// The result is not checked, so an unknown id is silently ignored here, unlike the
        /// delivery and relationship deletes.
        /// </summary>
        public void DeleteNotification(Guid notificationId)
        {
            Notifications.Remove(Query.EQ("notificationId", notificationId));
        }

        /// <summary>
        /// Writes the page, then tags its feed with feedKind "page" and the page id.
        /// </summary>
        public void CreatePage(PageRow page)
        {
            var doc = new BsonDocument();
            doc["pageId"] = page.Id;
            doc["feedId"] = page.FeedId;
            doc["name"] = page.Name;
            doc["description"] = optional(page.Description);
            doc["isBrowsable"] = page.IsBrowsable;
            doc["externalAccessLevel"] = page.ExternalAccessLevel;
            doc["emailAddress"] = optional(page.EmailAddress);
            doc["createdUtc"] = DateTime.UtcNow;
            doc["deleted"] = false;

            Pages.Insert(doc);
            // The feed names what it belongs to, as the suggestions read it.
            Feeds.Update(Query.EQ("feedId", page.FeedId), Update.Set("feedKind", "page").Set("pageId", page.Id));
        }

        /// <summary>
        /// The url is stored on the feed document, not the page. The page is found through the
        /// feed's feedId, and only the feed's deleted flag is checked.
        /// </summary>
        public PageRow GetPageByUrl(string url)
        {
            var feedDoc = Feeds.FindOne(Query.And(Query.EQ("url", url), Query.EQ("deleted", false)));
            return feedDoc == null ? null : getPageRow(Pages.FindOne(Query.EQ("feedId", feedDoc["feedId"].AsGuid)));
        }

        /// <summary>
        /// An invite starts with accepted set to false.
        /// </summary>
        public void CreatePageInvite(Guid id, Guid pageId, Guid createdByAccountId, Guid accountId)
        {
            var doc = new BsonDocument();
            doc["pageInviteId"] = id;
            doc["pageId"] = pageId;
            doc["createdByAccountId"] = createdByAccountId;
            doc["accountId"] = accountId;
            doc["createdUtc"] = DateTime.UtcNow;
            doc["accepted"] = false;

            PageInvites.Insert(doc);
        }

        /// <summary>
        /// postedUtc and sequence are read back from the stored document, so the delivery rows
        /// carry exactly the values the activity got.
        /// </summary>
        public void CreatePageRelatedActivity(PageRelatedActivityRow row, Guid[] feedFilters)
        {
            var doc = new BsonDocument();
            doc["activityId"] = row.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = row.CreatedBy;
            doc["deleted"] = row.Deleted;
            doc["referencedPageId"] = row.ReferencedPageId;
            doc["subType"] = row.ActivityType;

            doc["type"] = ActivityTypes.PageRelatedActivity;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["sourceId"] = optional(row.SourceId);
            // Only the first filter is recorded on the activity: for [A, B] A is stored, and for
            // an empty array null is stored. BsonValue.Create gives both branches one type.
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            Activities.Insert(doc);

            createActivityDelivery(row.Id,
                (DateTime)doc["postedUtc"],
                (long)doc["sequence"],
                feedFilters);
        }

        /// <summary>
        /// The sequence comes from the same Activity counter as page-related activities, so the two
        /// kinds share one ordering. The keywords stored here are what DeliverActivityRetroactive
        /// matches against.
        /// </summary>
        public void CreateQuestion(QuestionRow question, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            var doc = new BsonDocument();
            doc["activityId"] = question.Id;
            doc["text"] = question.Text;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["type"] = ActivityTypes.Question;
            doc["createdBy"] = question.CreatedBy;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["keywords"] = keywords(words);
            doc["sourceId"] = optional(question.SourceId);
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? feedFilters.First() : (BsonValue)BsonNull.Value;
            Activities.Insert(doc);

            // The delivery targets are the given filters passed through withSearchFeedFilters,
            // together with the words and the deliverToSearchSubscriptions flag.
            createActivityDelivery(question.Id,
                (DateTime)doc["postedUtc"],
                (long)doc["sequence"],
                withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));
        }

        #region relationships

        /// <summary>
        /// Appends an entry to the parent account's relationships array; the entry keeps the
        /// child's id under accountId. Push does not check for an existing entry, so calling this
        /// twice stores two entries.
        /// </summary>
        public void CreateRelationship(RelationshipRow row)
        {
            var relationship = new BsonDocument();
            relationship["relationshipId"] = row.Id;
            relationship["accountId"] = row.ChildAccountId;
            relationship["type"] = row.RelationshipType;

            Accounts.Update(Query.EQ("accountId", row.ParentAccountId), Update.Push("relationships", relationship));
        }

        /// <summary>
        /// SingleOrDefault throws if the same relationship id appears more than once in that
        /// account's array.
        /// </summary>
        public RelationshipRow GetRelationship(Guid id)
        {
            var doc = Accounts.FindOne(Query.EQ("relationships.relationshipId", id));
            return doc != null ? getRelationshipRows(doc).SingleOrDefault(x => x.Id == id) : null;
        }

        /// <summary>
        /// The pull removes every entry for the child, whatever its type. The query also requires
        /// such an entry, so no match raises ItemNotFoundException.
        /// </summary>
        public void DeleteParentRelationship(Guid parentAccountId, Guid childAccountId)
        {
            var remove = Query.And(Query.EQ("accountId", parentAccountId),
                                   Query.EQ("relationships.accountId", childAccountId));

            var result = Accounts.Update(remove, Update.Pull("relationships", Query.EQ("accountId", childAccountId)), SafeMode.True);
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Without UpdateFlags.Multi only the first account holding this relationship id is
        /// changed.
        /// </summary>
        public void DeleteRelationship(Guid id)
        {
            var result = Accounts.Update(Query.EQ("relationships.relationshipId", id), Update.Pull("relationships", Query.EQ("relationshipId", id)), SafeMode.True);
            if (result.DocumentsAffected < 1)
            {
                throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// Combines the accounts on both sides of relationships of the given type.
        /// </summary>
        public List<object> ListRelatedAccountsByAccount(Guid accountId, int relationshipType)
        {
            return ListRelatedAccountsByChild(accountId, relationshipType).Union(ListRelatedAccountsByParent(accountId, relationshipType)).Distinct().ToList();
        }

        public List<object> ListRelatedAccountsByChild(Guid accountId, int relationshipType)
        {
            // The two conditions on the relationships array can be met by different entries. For
            // example, entries {X, type 1} and {Y, type 2} match a query for X with type 2. That
            // is why the filter below checks child and type on the same entry.
            var docs = Accounts.Find(Query.And(Query.EQ("deleted", false), Query.EQ("disabled", false), Query.EQ("relationships.accountId", accountId), Query.EQ("relationships.type", relationshipType))).ToList();

            var relationships = getRelationshipRows(docs);

            // Each parent account is loaded with its own GetAccount call.
            return relationships.Where(x => x.ChildAccountId == accountId && x.RelationshipType == relationshipType).Select(x => (object)GetAccount(x.ParentAccountId, null)).ToList();

        }

        public List<object> ListRelatedAccountsByParent(Guid accountId, int relationshipType)
        {
            // Requiring relationships.type means the parent has at least one entry of this type. A
            // null result yields an empty list from getRelationshipRows.
            var doc = Accounts.FindOne(Query.And(Query.EQ("accountId", accountId), Query.EQ("deleted", false), Query.EQ("disabled", false), Query.EQ("relationships.type", relationshipType)));
            var relationships = getRelationshipRows(doc);

            // Disabled or deleted children are left out, as a disabled parent is.
            return relationships.Where(x => x.RelationshipType == relationshipType &&
                    Accounts.Count(Query.And(Query.EQ("accountId", x.ChildAccountId), Query.EQ("deleted", false), Query.EQ("disabled", false))) > 0)
                .Select(x => (object)GetAccount(x.ChildAccountId, null)).ToList();
        }

        /// <summary>
        /// Filters only on deleted, not disabled, and returns entries of every type, including
        /// entries for other children in the matched parents.
        /// </summary>
        public List<RelationshipRow> ListRelationshipsByChildAccountId(Guid childAccountId)
        {
            var docs = Accounts.Find(Query.And(Query.EQ("deleted", false), Query.EQ("relationships.accountId", childAccountId))).ToList();
            return getRelationshipRows(docs);
        }

        public List<RelationshipRow> ListRelationshipsByParentAccountId(Guid parentAccountId)
        {
            var doc = Accounts.FindOne(Query.And(Query.EQ("accountId", parentAccountId), Query.EQ("deleted", false)));

            return getRelationshipRows(doc);
        }

        /// <summary>
        /// Flattens the entries of all given accounts into one list.
        /// </summary>
        private List<RelationshipRow> getRelationshipRows(List<BsonDocument> accountDocs)
        {
            return accountDocs.SelectMany(x => getRelationshipRows(x)).ToList();
        }

        /// <summary>
        /// Each row gets the account's accountId as its parent. A null document or one with no
        /// relationships array gives an empty list.
        /// </summary>
        private List<RelationshipRow> getRelationshipRows(BsonDocument accountDoc)
        {
            if (accountDoc != null && accountDoc.Contains("relationships"))
            {
                return accountDoc["relationships"].AsBsonArray.Select(x => getRelationshipRow(accountDoc["accountId"].AsGuid, x.AsBsonDocument)).ToList();
            }
            return new List<RelationshipRow>();
        }

        /// <summary>
        /// True when either account is the parent of the other.
        /// </summary>
        public bool MutualRelationshipExists(Guid accountId1, Guid accountId2)
        {
            return this.ParentRelationshipExists(accountId1, accountId2) || ParentRelationshipExists(accountId2, accountId1);
        }

        /// <summary>
        /// Only the parent's deleted and disabled flags are checked; the child's state is not.
        /// </summary>
        public bool ParentRelationshipExists(Guid parentAccountId, Guid childAccountId)
        {
            var count = Accounts.Count(Query.And(Query.EQ("accountId", parentAccountId),
                   Query.EQ("deleted", false), Query.EQ("disabled", false),
                   Query.EQ("relationships.accountId", childAccountId)));
            return count > 0;
        }

        #endregion

        /// <summary>
        /// The phrase is the words joined by single spaces; for example ["red","car"] gives "red
        /// car".
        /// </summary>
        public void CreateSearchFeedFilter(Guid id, Guid feedFilterId, string[] words)
        {
            var doc = new BsonDocument();
            doc["searchFeedFilterId"] = id;
            doc["phrase"] = string.Join(" ", words);
            doc["words"] = BsonArray.Create(words);

            // ElemMatch makes both conditions apply to the same filter element, and the positional
            // $ then writes the search into that element. A filter that already has a search does
            // not match, so it ends in the exception below.
            var result = Feeds.Update(Query.ElemMatch("filters", Query.And(Query.EQ("feedFilterId", feedFilterId),
                                                                   Query.Exists("search", false))), Update.Set("filters.$.search", doc), SafeMode.True);
            if (result.DocumentsAffected < 1)
            {
                //did not find anything to update
                throw new ItemNotFoundException();
            }

        }

        #region suggestedFeeds

        /// <summary>
        /// Suggested feed names are unique within a group: the count is checked before the insert.
        /// </summary>
        public void CreateSuggestedFeed(Guid id, string name, Guid groupId, bool forced)
        {
            if (FeedViews.Count(Query.And(Query.EQ("groupId", groupId), Query.EQ("name", name))) > 0)
            {
                throw new DuplicateActionPulseException("A feed suggestion with this name already exists for this group.");
            }

            var doc = new BsonDocument();
            doc["feedViewId"] = id;
            doc["name"] = name;
            doc["groupId"] = groupId;
            doc["forced"] = forced;

            FeedViews.Insert(doc);
        }

        public void MarkSuggestedFeedAsRead(Guid suggestedFeedId, Guid accountId)
        {
            // Don't let the user read the same feed suggestion twice.

            if (SuggestedFeedDeliveries.Count(Query.And(Query.EQ("feedViewId", suggestedFeedId), Query.EQ("accountId", accountId))) > 0)
                return;

            // A read is recorded as a row keyed by feedViewId and accountId, which is what the
            // count above looks for.
            var doc = new BsonDocument();
            doc["suggestedFeedDeliveryId"] = Guid.NewGuid();
            doc["feedViewId"] = suggestedFeedId;
            doc["accountId"] = accountId;
            doc["createdUtc"] = DateTime.UtcNow;

            SuggestedFeedDeliveries.Insert(doc);
        }

        /// <summary>
        /// Suggested feeds live in the FeedViews collection under feedViewId, as
        /// CreateSuggestedFeed stores them.
        /// </summary>
        public SuggestedFeedRow GetSuggestedFeed(Guid id)
        {
            return getSuggestedFeedRow(FeedViews.FindOne(Query.EQ("feedViewId", id)));
        }

        #endregion
    }
}
