/*
 * Stores and reads account badges, mentions, activity comments, likes, votes, answers,
 * subscriptions, authentication and domain security providers, tokens, badges, clients and domain
 * security entries in MongoDB. Most child records are not separate documents but subdocuments
 * pushed into an array of a parent document (account, activity, answer or domain security) matched
 * by its id. Activity writers stamp the current UTC time and a value from counter, then pass the
 * new id, that time and that sequence to createActivityDelivery with the feed filters. Updates
 * sent with SafeMode.True report how many documents matched, and zero becomes an
 * ItemNotFoundException.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using Nordetra.Data;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        /// <summary>
        /// The badge is embedded in the account's badges array. SafeMode.True makes the driver wait
        /// for the write result, so DocumentsAffected is filled in and can reveal that no account
        /// had this accountId.
        /// </summary>
        public void CreateAccountBadge(
            AccountBadgeRow accountBadgeRow)
        {
            var bson = new BsonDocument();
            bson["accountBadgeId"] = accountBadgeRow.Id;
            bson["badgeId"] = accountBadgeRow.BadgeId;

            var result = Accounts.Update(
                Query.EQ("accountId", accountBadgeRow.AccountId),
                Update.Push("badges", bson), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }

        /// <summary>
        /// The mention is stored as a subdocument tagged with type "mention" inside the mentions
        /// array of the activity it belongs to. The mentioned account id is kept in the
        /// subdocument, but the activity id is not, because the parent document carries it.
        /// </summary>
        public void CreateAccountMention(AccountMentionRow mention)
        {
            var bson = new BsonDocument();
            bson["mentionId"] = mention.Id;
            bson["accountId"] = mention.AccountId;
            bson["type"] = "mention";
            
            var result = Activities.Update(
                Query.EQ("activityId", mention.ActivityId),
                Update.Push("mentions", bson));
        }

        /// <summary>
        /// ElemMatch requires both conditions to hold on the same array element: its mentionId
        /// matches, and its deleted field is false, null or missing. Query.In with BsonNull.Value
        /// also matches elements that have no deleted field at all. The server returns the whole
        /// activity, so the loop below has to locate the element again.
        /// </summary>
        public AccountMentionRow GetAccountMention(Guid mentionId)
        {
            var doc = this.Activities.FindOne(
                Query.ElemMatch("mentions",
                Query.And(
                Query.In("deleted", BsonBoolean.False, BsonNull.Value),
                Query.EQ("mentionId", mentionId))));

            if (doc == null)
                return null;

            // The scan matches on mentionId alone. The parent's activityId is passed in separately
            // because the mention subdocument does not store it. The method returns null when
            // there is no matching activity or no matching element.
            foreach (BsonDocument o in (BsonArray)doc["mentions"])
                if (o["mentionId"].AsGuid == mentionId)
                    return getAccountMentionRow(o, doc["activityId"].AsGuid);

            return null;
        }

        /// <summary>
        /// Unlike comments and likes, this activity is inserted as its own top-level document
        /// rather than pushed into a parent.
        /// </summary>
        public void CreateAccountRelatedActivity(
            AccountRelatedActivityRow row, Guid[] feedFilters)
        {
            var doc = new BsonDocument();
            doc["activityId"] = row.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = row.CreatedBy;
            doc["deleted"] = row.Deleted;
            doc["referencedAccountId"] = row.ReferencedAccountId;
            doc["referencedFeedFilterId"] = row.ReferencedFeedFilterId;
            doc["subType"] = row.ActivityType;
            doc["type"] = ActivityTypes.AccountRelatedActivity;
            // The sequence is read back below with AsInt64, so counter must return a 64-bit
            // integer BsonValue or that read throws.
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["sourceId"] = optional(row.SourceId);
            // Only the first feed filter is stored here, or BSON null when the array is empty. For
            // example, [A, B] stores A, while delivery still receives both A and B.
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            this.Activities.Insert(doc);

            // The time and sequence are read back from the document, so delivery uses exactly the
            // values that were stored.
            createActivityDelivery(
                row.Id,
                doc["postedUtc"].AsDateTime,
                doc["sequence"].AsInt64,
                feedFilters);
        }

        /// <summary>
        /// RequestStart keeps the find and the update on one connection for the duration of the
        /// using block. An account that already has an accountStats field raises
        /// DuplicateKeyException. A missing account raises ItemNotFoundException, both before and
        /// after the update.
        /// </summary>
        public void CreateAccountStats(Guid id, Guid accountId)
        {
            using (_database.RequestStart())
            {
                var account = Accounts.FindOne(Query.EQ("accountId", accountId));
                if (account == null)
                    throw new ItemNotFoundException();

                if (account.Contains("accountStats"))
                    throw new DuplicateKeyException();

                var bson = new BsonDocument();
                bson["accountStatsId"] = id;

                var result = Accounts.Update(Query.EQ("accountId", accountId), Update.Set("accountStats", bson), SafeMode.True);

                if (result.DocumentsAffected < 1)
                    throw new ItemNotFoundException();
            }
        }

        /// <summary>
        /// A comment is first pushed into the referenced activity's own comments array. If no
        /// activity has that id, it is pushed into the comments of the matching answer inside a
        /// question instead.
        /// </summary>
        public void CreateActivityComment(ActivityCommentRow message, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            var doc = new BsonDocument();
            // Text is written only when present, so a comment with null text has no text field
            // rather than a null one.
            if (message.Text != null) doc["text"] = message.Text;
            doc["activityId"] = message.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = message.CreatedBy;
            doc["type"] = ActivityTypes.Comment;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["keywords"] = keywords(words);
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            var result = Activities.Update(
                Query.EQ("activityId", message.ReferencedActivityId),
                Update.Push("comments", doc), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                // question comment?
                result = Activities.Update(
                    Query.EQ("answers.activityId", message.ReferencedActivityId),
                    Update.Push("answers.$.comments", doc), SafeMode.True);

                if (result.DocumentsAffected < 1)
                    throw new ItemNotFoundException();
            }

            // The stored destinationFeedFilterId comes from the caller's feedFilters. Delivery,
            // however, gets the list produced by withSearchFeedFilters from the same filters, the
            // words and the flag.
            createActivityDelivery(
                message.Id,
                doc["postedUtc"].AsDateTime,
                doc["sequence"].AsInt64,
                withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));

        }

        /// <summary>
        /// Same two-step placement as comments: first the referenced activity's likes array, then
        /// the likes array of the matching answer through the positional $.
        /// </summary>
        public void CreateActivityLike(ActivityLikeRow like, Guid[] feedFilters)
        {
            var doc = new BsonDocument();
            doc["activityId"] = like.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = like.CreatedBy;
            doc["type"] = ActivityTypes.Like;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            var result = Activities.Update(
                Query.EQ("activityId", like.ReferencedActivityId),
                Update.Push("likes", doc), SafeMode.True);

            if (result.DocumentsAffected < 1)
            {
                // question like?
                result = Activities.Update(
                    Query.EQ("answers.activityId", like.ReferencedActivityId),
                    Update.Push("answers.$.likes", doc), SafeMode.True);

                if (result.DocumentsAffected < 1)
                    throw new ItemNotFoundException();
            }

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();

            createActivityDelivery(
                like.Id,
                doc["postedUtc"].AsDateTime,
                doc["sequence"].AsInt64,
                feedFilters);
        }

        /// <summary>
        /// activityLocations supplies each place an activity may live, and each location maps field
        /// names into its query and update paths. The first location whose update matches a
        /// document ends the loop. If no location matches, ItemNotFoundException is thrown.
        /// AddToSet keeps each account id at most once in the subscriptions array.
        /// </summary>
        public void CreateActivitySubscription(ActivitySubscriptionRow subscription)
        {
            foreach (var location in activityLocations)
            {
                var result = Activities.Update(
                    Query.EQ(location.Query("activityId"), subscription.ActivityId),
                    Update.AddToSet(location.Update("subscriptions"), subscription.AccountId), SafeMode.True);

                if (result.DocumentsAffected >= 1)
                    return;
            }

            throw new ItemNotFoundException();
        }

        public List<ActivitySubscriptionRow> ListActivitySubscriptions(Guid activityId)
        {
            // The lookup starts from the root activity document, and findChildActivityDoc then
            // picks the document for activityId within it.
            var root = getSingleActivityDoc(activityId);

            if (root != null)
            {
                Guid? parentActivityId;
                var child = findChildActivityDoc(activityId, root, out parentActivityId);
                // Subscriptions are stored only as account ids, so each row gets Guid.Empty as its
                // own id. With no root document or no subscriptions field, the method returns an
                // empty list.
                if (child.ContainsNotNull("subscriptions"))
                    return child["subscriptions"].AsBsonArray
                        .Select(x => x.AsGuid).Select(x =>
                        {
                            return new ActivitySubscriptionRow(
                                Guid.Empty,
                                activityId,
                                x);
                        })
                        .ToList();
            }

            return new List<ActivitySubscriptionRow>();
        }

        public void DeleteActivitySubscription(Guid accountId, Guid activityId)
        {
            foreach (var location in activityLocations)
            {
                // The query also requires the account id to be in the subscriptions array. A
                // location therefore counts as a hit only where there was something to pull. If no
                // location has it, ItemNotFoundException is thrown.
                var result = Activities.Update(
                    Query.And(
                        Query.EQ(location.Query("activityId"), activityId),
                        Query.EQ(location.Query("subscriptions"), accountId)),
                    Update.Pull(location.Update("subscriptions"), accountId), SafeMode.True);

                if (result.DocumentsAffected > 0)
                    return;
            }

            throw new ItemNotFoundException();
        }

        public void CreateActivityVote(ActivityVoteRow vote, Guid[] feedFilters)
        {
            // ElemMatch on answers ties both conditions to one answer: the referenced answer must
            // already hold a vote from the same creator. Votes the creator cast on other answers
            // do not count. Any such match rejects the vote with DuplicateActionPulseException
            // before anything is written.
            var blankVoteCount = this.Activities.Count(
                Query.ElemMatch("answers",
                    Query.And(
                        Query.EQ("activityId", vote.ReferencedActivityId),
                        Query.EQ("votes.createdBy", vote.CreatedBy))));

            if (blankVoteCount > 0)
                throw new DuplicateActionPulseException();

            var doc = new BsonDocument();
            doc["activityId"] = vote.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = vote.CreatedBy;
            doc["deleted"] = false;
            doc["type"] = ActivityTypes.Vote;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["vote"] = vote.Vote;
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            // Votes exist only on answers. The positional $ targets the answer whose activityId is
            // the referenced one, and if none matches, ItemNotFoundException is thrown.
            var result = Activities.Update(
                Query.EQ("answers.activityId", vote.ReferencedActivityId),
                Update.Push("answers.$.votes", doc), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();

            createActivityDelivery(
                vote.Id,
                doc["postedUtc"].AsDateTime,
                doc["sequence"].AsInt64,
                feedFilters);

        }

        /// <summary>
        /// The answer is pushed into the answers array of the activity whose activityId equals
        /// answer.QuestionId. Its comments, likes and votes are later pushed into this subdocument
        /// through answers.$ paths.
        /// </summary>
        public void CreateAnswer(AnswerRow answer, string[] words, Guid[] feedFilters, bool deliverToSearchSubscriptions)
        {
            var doc = new BsonDocument();
            doc["activityId"] = answer.Id;
            doc["text"] = answer.Text;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["type"] = ActivityTypes.Answer;
            doc["createdBy"] = answer.CreatedBy;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["keywords"] = keywords(words);
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            var result = Activities.Update(
                Query.EQ("activityId", answer.QuestionId),
                Update.Push("answers", doc), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();

            createActivityDelivery(
                answer.Id,
                doc["postedUtc"].AsDateTime,
                doc["sequence"].AsInt64,
                withSearchFeedFilters(feedFilters, words, deliverToSearchSubscriptions));
        }
        /// <summary>
        /// The settings string is stored as given, keyed only by the provider id.
        /// </summary>
        public void CreateAuthenticationProvider(
            Guid id, string settings)
        {
            var doc = new BsonDocument();
            doc["authenticationProviderId"] = id;
            doc["settings"] = settings;

            AuthenticationProviders.Insert(doc);
        }
        public void CreateDomainSecurityProvider(
            Guid id, string settings)
        {
            var doc = new BsonDocument();
            doc["domainSecurityProviderId"] = id;
            doc["settings"] = settings;

            DomainSecurityProviders.Insert(doc);
        }
        /// <summary>
        /// The remove is sent without SafeMode and its result is not inspected, so an unknown id
        /// produces no exception here.
        /// </summary>
        public void DeleteAuthenticationProvider(
            Guid id)
        {
            AuthenticationProviders.Remove(
                Query.EQ("authenticationProviderId", id));
        }
        public void DeleteDomainSecurityProvider(
            Guid id)
        {
            DomainSecurityProviders.Remove(
                Query.EQ("domainSecurityProviderId", id));
        }
        public void CreateAuthorizationToken(AuthorizationTokenRow token)
        {
            var doc = new BsonDocument();
            doc["tokenId"] = token.Id;
            doc["accountId"] = token.AccountId;
            doc["clientId"] = token.ClientId;
            doc["token"] = token.Token;
            doc["issuedUtc"] = token.IssuedUtc;
            // The cast to BsonValue gives both branches of the conditional a common type. A token
            // without an expiration is stored with a BSON null.
            doc["expiration"] = token.Expiration.HasValue ? (BsonValue)token.Expiration.Value : BsonNull.Value;

            AuthorizationTokens.Insert(doc);
        }
        /// <summary>
        /// SafeMode.True makes the removal count available, and an unknown token id raises
        /// ItemNotFoundException.
        /// </summary>
        public void DeleteAuthorizationToken(Guid id)
        {
            var result = AuthorizationTokens.Remove(
                Query.EQ("tokenId", id), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }
        /// <summary>
        /// The lookup is by the token string itself, not by tokenId. FindOne yields null when no
        /// document has that token.
        /// </summary>
        public AuthorizationTokenRow GetAuthorizationToken(string token)
        {
            return getAuthorizationTokenRow(AuthorizationTokens.FindOne(Query.EQ("token", token)));
        }

        public void CreateBadge(BadgeRow row)
        {
            var doc = new BsonDocument();
            doc["badgeId"] = row.Id;
            doc["name"] = row.Name;
            doc["description"] = row.Description;

            this.Badges.Insert(doc);
        }

        /// <summary>
        /// The update has no upsert, so an unknown badge id changes nothing. The badge's name and
        /// description are both overwritten.
        /// </summary>
        public void UpdateBadge(BadgeRow row)
        {
            this.Badges.Update(
                Query.EQ("badgeId", row.Id),
                Update.Set("name", row.Name)
                .Set("description", row.Description));
        }

        /// <summary>
        /// Like account-related activities, this is inserted as a standalone activity document
        /// rather than nested in a parent.
        /// </summary>
        public void CreateBadgeRelatedActivity(BadgeRelatedActivityRow row, Guid[] feedFilters)
        {
            var doc = new BsonDocument();
            doc["activityId"] = row.Id;
            doc["postedUtc"] = DateTime.UtcNow;
            doc["createdBy"] = row.CreatedBy;
            doc["referencedBadgeId"] = row.ReferencedBadgeId;
            doc["type"] = ActivityTypes.BadgeRelatedActivity;
            doc["subType"] = row.ActivityType;
            doc["sequence"] = counter(CounterNames.Activity);
            doc["deleted"] = false;
            doc["sourceId"] = optional(row.SourceId);
            doc["destinationFeedFilterId"] = feedFilters.Count() > 0 ? BsonValue.Create(feedFilters.First()) : BsonNull.Value;

            this.Activities.Insert(doc);

            createActivityDelivery(
                row.Id,
                doc["postedUtc"].AsDateTime,
                doc["sequence"].AsInt64,
                feedFilters);
        }

        public void CreateClient(ClientRow client)
        {
            var doc = new BsonDocument();
            doc["clientId"] = client.Id;
            doc["name"] = client.Name;
            doc["clientKey"] = client.ClientKey;
            doc["url"] = optional(client.Url);
            doc["isApp"] = client.IsApp;

            this.Clients.Insert(doc);
        }
        public ClientRow GetClient(Guid clientId)
        {
            return getClientRow(this.Clients.FindOne(Query.EQ("clientId", clientId)));
        }
        /// <summary>
        /// Every client document in the collection is loaded and converted.
        /// </summary>
        public List<ClientRow> ListClients()
        {
            return this.Clients.FindAll().Select(x =>
            {
                return getClientRow(x);
            }).ToList();
        }
        public ClientRow GetClientByKey(string key)
        {
            return getClientRow(this.Clients.FindOne(Query.EQ("clientKey", key)));
        }

        /// <summary>
        /// The new document has no accounts or groups arrays. The first $push in
        /// CreateDomainSecurityAccount or CreateDomainSecurityGroup creates them.
        /// </summary>
        public void CreateDomainSecurity(Guid id, Guid? domainSecurityProviderId)
        {
            using (_database.RequestStart())
            {
                var doc = new BsonDocument();
                doc["domainSecurityId"] = id;
                doc["domainSecurityProviderId"] = optional(domainSecurityProviderId);

                this.DomainSecurity.Insert(doc);
            }
        }
        /// <summary>
        /// The account entry is embedded in the accounts array of the domain security document.
        /// ItemNotFoundException is thrown when no document has domainSecurityId.
        /// </summary>
        public void CreateDomainSecurityAccount(Guid id, Guid accountId, int accessLevel, Guid domainSecurityId)
        {
            var doc = new BsonDocument();
            doc["domainSecurityAccountId"] = id;
            doc["accountId"] = accountId;
            doc["accessLevel"] = accessLevel;

            var result = this.DomainSecurity.Update(
                Query.EQ("domainSecurityId", domainSecurityId),
                Update.Push("accounts", doc), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }
        /// <summary>
        /// The group entry is embedded the same way, in the groups array.
        /// </summary>
        public void CreateDomainSecurityGroup(Guid id, Guid groupId, int accessLevel, Guid domainSecurityId)
        {
            var doc = new BsonDocument();
            doc["domainSecurityGroupId"] = id;
            doc["groupId"] = groupId;
            doc["accessLevel"] = accessLevel;

            var result = this.DomainSecurity.Update(
                Query.EQ("domainSecurityId", domainSecurityId),
                Update.Push("groups", doc), SafeMode.True);

            if (result.DocumentsAffected < 1)
                throw new ItemNotFoundException();
        }
        private BsonDocument getDomainSecurityDoc(Guid id)
        {
            return this.DomainSecurity.FindOne(Query.EQ("domainSecurityId", id));
        }
        public DomainSecurityRow GetDomainSecurity(Guid id)
        {
            return getDomainSecurityRow(getDomainSecurityDoc(id));
        }
        /// <summary>
        /// Dot notation on groups.groupId matches when any element of the groups array has that
        /// groupId.
        /// </summary>
        public bool DomainSecurityContainsGroup(Guid domainSecurityId, Guid groupId)
        {
            return (this.DomainSecurity.Count(
                Query.And(
                Query.EQ("domainSecurityId", domainSecurityId),
                Query.EQ("groups.groupId", groupId))) > 0);
        }
        /// <summary>
        /// The query finds the parent by any accounts element with this id. The loop then picks
        /// that element out of the array, and the method returns null when either step finds
        /// nothing.
        /// </summary>
        public DomainSecurityAccountRow GetDomainSecurityAccount(Guid id)
        {
            var doc = this.DomainSecurity.FindOne(
                Query.EQ("accounts.domainSecurityAccountId", id));

            if (doc == null)
                return null;

            foreach (BsonDocument o in (BsonArray)doc["accounts"])
                if (o["domainSecurityAccountId"].AsGuid == id)
                    return getDomainSecurityAccountRow(o);

            return null;
        }
    }
}
