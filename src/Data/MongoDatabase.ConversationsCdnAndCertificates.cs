/*
 * Stores and reads conversations, CDN entries, online-presence times, forced feed subscriptions,
 * entity types and X509 certificates as MongoDB documents, using the legacy driver's Query and
 * Update builders. A conversation keeps its members in an embedded array, and each member has its
 * own lastReadSequence and hideSequence. getDirectMessages filters the conversation's embedded
 * directMessages by those markers and by paging bounds, then builds each row through
 * getDirectMessageRow, which also loads the sender and attached files. Most update and delete
 * methods run in SafeMode and throw ItemNotFoundException when no document was affected. Entity
 * type and certificate creation count existing matches before inserting and throw
 * DuplicateKeyException on a hit.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IDatabase = Nordetra.ServiceModel.Channels.Feed.IDatabase<System.Guid>;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        #region Conversations
        /// <summary>
        /// Returns one page of the conversation's messages, newest first, for the given member. A
        /// null document or a missing or null directMessages field yields an empty list. Both
        /// bounds are exclusive and can be combined: with hideSequence 3, messages 1 to 10, before
        /// 9 and pageSize 2, the result is messages 8 and 7.
        /// </summary>
        private List<DirectMessageRow> getDirectMessages(Guid currentAccountId, long? before, long? after, int pageSize, BsonDocument conversationDoc)
        {
            if (conversationDoc != null)
            {
                // Single throws if the current account is not listed exactly once in members, so a
                // non-member cannot read the conversation this way.
                var lastReadSequence = getLastReadSequence(currentAccountId, conversationDoc);
                if (conversationDoc.ContainsNotNull("directMessages"))
                {
                    IEnumerable<BsonDocument> messages = conversationDoc["directMessages"].AsBsonArray.OfType<BsonDocument>();
                    // Messages up to the member's hide marker stay hidden from it.
                    var member = conversationDoc["members"].AsBsonArray.OfType<BsonDocument>().Single(x => x["accountId"].AsGuid == currentAccountId);
                    // A missing or null hideSequence counts as 0, so nothing is hidden. Members
                    // added by CreateConversationMember never get this field.
                    var hideSequence = member.ContainsNotNull("hideSequence") ? member["hideSequence"].AsInt64 : 0L;
                    messages = messages.Where(x => x["sequence"].AsInt64 > hideSequence);
                    if (before != null)
                        messages = messages.Where(x => x["sequence"].AsInt64 < (long)before);
                    if (after != null)
                        messages = messages.Where(x => x["sequence"].AsInt64 > (long)after);

                    // The sort comes before Take, so a page always holds the newest matches. With
                    // after 5, pageSize 2 and messages up to 10, the page is 10 and 9, not 6 and
                    // 7.
                    return messages.OrderByDescending(x => x["sequence"].AsInt64).Take(pageSize)
                                   .Select(x => getDirectMessageRow(x, currentAccountId, conversationDoc["conversationId"].AsGuid, lastReadSequence))
                                   .ToList();
                }
            }
            return new List<DirectMessageRow>();
        }

        /// <summary>
        /// AsInt64 requires the stored value to be an Int64. CreateConversation and
        /// CreateConversationMember both store 0L.
        /// </summary>
        private static long getLastReadSequence(Guid currentAccountId, BsonDocument conversationDoc)
        {
            return conversationDoc["members"].AsBsonArray.OfType<BsonDocument>()
                                             .Single(x => x["accountId"].AsGuid == currentAccountId)["lastReadSequence"].AsInt64;
        }

        /// <summary>
        /// Returns null for a null document. Otherwise it copies the message fields and resolves
        /// the sender and files. File ids that GetFile resolves to null are dropped rather than
        /// failing the row.
        /// </summary>
        private DirectMessageRow getDirectMessageRow(BsonDocument directMessageDoc, Guid currentAccountId, Guid conversationId, long lastReadSequence)
        {
            if (directMessageDoc == null)
                return null;
            var directMessageRow = new DirectMessageRow(
                directMessageDoc["directMessageId"].AsGuid,
                conversationId,
                directMessageDoc["text"].AsString,
                getDirectMessageIsRead(directMessageDoc, currentAccountId, lastReadSequence),
                directMessageDoc["from"].AsGuid,
                directMessageDoc["postedUtc"].AsDateTime,
                "Pulse",
                directMessageDoc["sequence"].AsInt64
                );
            // Each row makes its own GetAccount call, plus one GetFile call per file id. A page of
            // n messages therefore costs at least n account lookups.
            directMessageRow.From = GetAccount(directMessageRow.FromAccountId, null);
            if (directMessageDoc.ContainsNotNull("fileIds"))
                directMessageRow.Files = directMessageDoc["fileIds"].AsBsonArray.Select(x => GetFile(x.AsGuid)).Where(x => x != null).ToArray();

            return directMessageRow;
        }

        /// <summary>
        /// A message counts as read if the member sent it, or if its sequence is at or below the
        /// member's marker. With lastReadSequence 5, another member's message 5 is read and message
        /// 6 is unread.
        /// </summary>
        private static bool getDirectMessageIsRead(BsonDocument directMessageDoc, Guid currentAccountId, long lastReadSequence)
        {
            return (directMessageDoc["from"].AsGuid == currentAccountId ||
                    (directMessageDoc["sequence"].AsInt64 <= lastReadSequence));
        }

        #region group conversations

        /// <summary>
        /// Every member starts with both markers at 0, so nothing is hidden and all messages from
        /// others count as unread. A null pageId is stored as BSON null. No directMessages array is
        /// created, so getDirectMessages returns an empty list until one exists. Duplicate ids are
        /// kept as separate members.
        /// </summary>
        public void CreateConversation(Guid id, Guid? pageId, params Guid[] accountIds)
        {
            var conversationDoc = new BsonDocument();
            conversationDoc["pageId"] = pageId;
            conversationDoc["conversationId"] = id;
            conversationDoc["members"] = new BsonArray(accountIds.Select(x => new BsonDocument(
                               new BsonElement("accountId", x),
                               new BsonElement("lastReadSequence", 0L),
                               new BsonElement("hideSequence", 0L))));
            Conversations.Insert(conversationDoc);
        }

        public ConversationRow GetConversation(Guid currentAccountId, Guid id)
        {
            var doc = Conversations.FindOne(Query.EQ("conversationId", id));
            return getConversationRow(currentAccountId, doc);
        }

        /// <summary>
        /// Matches a conversation whose members array has exactly as many entries as ids given and
        /// contains each id. The size counts duplicates: [A, A] asks for two members including A,
        /// so a conversation of A and B matches. If several conversations match, FindOne returns
        /// just one of them.
        /// </summary>
        public ConversationRow GetConversation(Guid currentAccountId, IEnumerable<Guid> accountIds)
        {
            var queries = new List<QueryComplete>();
            queries.Add(Query.Size("members", accountIds.Count()));
            foreach (var groupUserId in accountIds)
                queries.Add(Query.EQ("members.accountId", groupUserId));

            var doc = Conversations.FindOne(Query.And(queries.ToArray()));
            return getConversationRow(currentAccountId, doc);
        }

        public void UpdateConversationLastReadSequence(Guid conversationId, Guid currentAccountId, long sequence)
        {
            // The query on members.accountId is what lets the positional $ operator pick that
            // member's entry. The other members' markers stay unchanged.
            var result = Conversations.Update(Query.And(Query.EQ("conversationId", conversationId), Query.EQ("members.accountId", currentAccountId)),
                                              Update.Set("members.$.lastReadSequence", sequence), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void UpdateConversationHideSequence(Guid conversationId, Guid currentAccountId, long sequence)
        {
            // After this call, getDirectMessages drops every message with a sequence at or below
            // the new value for this member only.
            var result = Conversations.Update(Query.And(Query.EQ("conversationId", conversationId), Query.EQ("members.accountId", currentAccountId)),
                                              Update.Set("members.$.hideSequence", sequence), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void CreateConversationMember(Guid conversationId, Guid accountId)
        {
            // Adding an existing member changes nothing and throws nothing.
            if (Conversations.Count(Query.And(Query.EQ("conversationId", conversationId), Query.EQ("members.accountId", accountId))) == 0)
            {
                // The new member starts at lastReadSequence 0, so earlier messages from others
                // count as unread for them. The entry has no hideSequence, which getDirectMessages
                // reads as 0.
                var accountDoc = new BsonDocument(new BsonElement("accountId", accountId), new BsonElement("lastReadSequence", 0L));
                var result = Conversations.Update(Query.EQ("conversationId", conversationId),
                                                  Update.Push("members", accountDoc), SafeMode.True);
                if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
            }
        }

        public void DeleteConversationMember(Guid conversationId, Guid accountId)
        {
            // $pull removes every members entry with this accountId, including duplicates.
            var result = Conversations.Update(Query.EQ("conversationId", conversationId),
                                              Update.Pull("members", Query.EQ("accountId", accountId)), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        #endregion group conversations

        public ConversationRow GetConversationByPageId(Guid currentAccountId, Guid pageId)
        {
            var doc = Conversations.FindOne(Query.EQ("pageId", pageId));
            return getConversationRow(currentAccountId, doc);
        }
        #endregion Conversations

        #region CDN Management

        public void CreateCdn(CdnRow cdn)
        {
            // No uniqueness check is made on cdnId before the insert.
            var cdnDoc = new BsonDocument();
            cdnDoc["cdnId"] = cdn.Id;
            cdnDoc["name"] = cdn.Name;
            cdnDoc["config"] = cdn.Config;
            cdnDoc["createdBy"] = cdn.CreatedBy;
            cdnDoc["forDocument"] = cdn.ForDocument;
            cdnDoc["forVideo"] = cdn.ForVideo;
            cdnDoc["disabled"] = cdn.Disabled;
            cdnDoc["postedUtc"] = cdn.PostedUtc;
            Cdns.Insert(cdnDoc);
        }

        public List<CdnRow> ListCdn()
        {
            return Cdns.FindAll().Select(x => getCdnRow(x)).ToList();
        }

        public void UpdateCdn(CdnRow cdn)
        {
            // createdBy and postedUtc keep the values they were created with.
            var result = Cdns.Update(Query.EQ("cdnId", cdn.Id),
                                 Update.Set("name", cdn.Name)
                                       .Set("config", cdn.Config)
                                       .Set("disabled", cdn.Disabled)
                                       .Set("forVideo", cdn.ForVideo)
                                       .Set("forDocument", cdn.ForDocument), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void DeleteCdn(Guid cdnId)
        {
            var result = Cdns.Remove(Query.EQ("cdnId", cdnId), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        #endregion

        #region Online Users

        public object[] ListOnlineFollowedAccounts(Guid accountId, DateTime since)
        {
            // The followed accounts seen since the given time, each resolved through GetAccount.
            var followedIds = Accounts.Find(followedByQuery(accountId)).Select(x => x["accountId"].AsGuid);
            // followedIds is deferred, so ToBsonArray runs the Accounts query here, once. GTE
            // makes the bound inclusive: an account seen exactly at since is listed.
            return OnlineAccounts.Find(Query.And(Query.GTE("lastOnlineUtc", since), Query.In("accountId", followedIds.ToBsonArray())))
                .Select(x => GetAccount(x["accountId"].AsGuid, null))
                .ToArray();
        }

        public void UpdateAccountLastOnline(Guid accountId)
        {
            // The account's record is created on its first update; no result is checked.
            OnlineAccounts.Update(Query.EQ("accountId", accountId),
                                  Update.Set("lastOnlineUtc", DateTime.UtcNow), UpdateFlags.Upsert);
        }

        public DateTime? GetAccountLastOnline(Guid accountId)
        {
            // Returns null when there is no record or when lastOnlineUtc is stored as null.
            var doc = OnlineAccounts.FindOne(Query.EQ("accountId", accountId));
            if (doc != null)
                return doc["lastOnlineUtc"].AsNullableDateTime;
            else
                return null;
        }

        #endregion

        #region Feed

        /// <summary>
        /// Turns a domain filter with * wildcards into a regex. A filter without a scheme gets any
        /// scheme in front. For example, "*.example.org" is escaped to \*\.example\.org, its
        /// escaped asterisk becomes .*, and the result is .*://.*\.example\.org. The pattern is not
        /// anchored, so it can match inside a longer string.
        /// </summary>
        private Regex convertDomainSecurityFilterToRegex(string filter)
        {
            var s = new StringBuilder();

            if (!(filter.Contains("://")))
                s.Append(".*://");

            s.Append(Regex.Escape(filter));

            s.Replace("\\*", ".*");

            return new Regex(s.ToString());
        }

        /// <summary>
        /// Subscribes the account to every feed filter named by forced feed views in the account's
        /// groups, skipping filters it already has. Views without feedFilters add nothing.
        /// </summary>
        public void ForceSuggestedFeedsForAccount(Guid accountId)
        {
            var groupIds = listGroupsByAccount(accountId).Select(x => x["groupId"].AsGuid);

            var subscribedFeedFilterIds = this.getAccountSubscribedFeedFilters(accountId);

            var forcedFeedViews = FeedViews.Find(Query.And(Query.EQ("forced", true),
                                                           Query.In("groupId", groupIds.ToBsonArray())));

            var suggestedFeedFilters = new List<Guid>();
            foreach (var forcedFeedView in forcedFeedViews)
                if (forcedFeedView.ContainsNotNull("feedFilters"))
                    suggestedFeedFilters.AddRange(forcedFeedView["feedFilters"].AsBsonArray.OfType<BsonDocument>()
                                                     .Select(x => x["feedFilterId"].AsGuid));

            // Distinct ensures that a filter shared by two forced views gets only one new
            // subscription, because the existing subscription ids were read once, before any
            // subscriptions are created.
            suggestedFeedFilters.Distinct().Where(x => !(subscribedFeedFilterIds.Contains(x)))
                                .ToList()
                                .ForEach(y => this.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), y, accountId, false)));
        }

        #endregion

        #region Entity Type

        public void CreateEntityType(Guid id, string name, string pluralName, string code, bool isSystem)
        {
            // Codes are unique.
            if (EntityTypes.Count(Query.EQ("code", code)) > 0) throw new DuplicateKeyException();
            var entityTypeDoc = new BsonDocument
            {
                {"entityTypeId", id},
                {"name", name},
                {"pluralName", pluralName},
                {"code", code},
                {"isSystem", isSystem}
            };
            EntityTypes.Insert(entityTypeDoc);
        }

        public void UpdateEntityType(Guid id, string name, string pluralName, string code)
        {
            // isSystem is not part of this update and keeps its created value.
            var result = EntityTypes.Update(Query.EQ("entityTypeId", id),
                                 Update.Set("name", name).Set("pluralName", pluralName).Set("code", code), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void DeleteEntityType(Guid id)
        {
            // A type that a feed uses stays.
            if (Feeds.Count(Query.And(Query.EQ("entityTypeId", id), Query.EQ("deleted", false))) > 0) throw new ConstraintViolationException();
            // Only feeds with deleted set to false block removal, so feeds marked deleted do not
            // keep the type alive.
            var result = EntityTypes.Remove(Query.EQ("entityTypeId", id), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        /// <summary>
        /// Returns null for a null document. An absent ownerAppId falls back to BsonNull, which
        /// reads as a null Guid.
        /// </summary>
        private EntityTypeRow getEntityTypeRow(BsonDocument document)
        {
            if (document == null)
                return null;
            return new EntityTypeRow(document["entityTypeId"].AsGuid,
                                     document["name"].AsString, document["pluralName"].AsString,
                                     document["code"].AsString, document["isSystem"].AsBoolean,
                                     document.GetValue("ownerAppId", BsonNull.Value).AsNullableGuid);
        }

        public List<Object> ListAccountsByVerb(Guid verbId, Guid subjectEntityId)
        {
            throw new NotSupportedException();
        }

        public List<Object> ListAccountsFollowingByVerb(Guid currentAccountId, Guid verbId, Guid subjectEntityId)
        {
            throw new NotSupportedException();
        }

        public List<EntityTypeRow> ListEntityTypes()
        {
            return EntityTypes.FindAll().Select(x => getEntityTypeRow(x)).ToList();
        }

        public EntityTypeRow GetEntityType(Guid id)
        {
            return getEntityTypeRow(EntityTypes.FindOne(Query.EQ("entityTypeId", id)));
        }

        public EntityTypeRow GetEntityTypeByCode(string code)
        {
            return getEntityTypeRow(EntityTypes.FindOne(Query.EQ("code", code)));
        }

        #endregion

        #region Certificates
        public X509CertificateRow GetRootCertificate()
        {
            // The root certificate is the one without an account. A MongoDB equality test against
            // null also matches documents that lack the accountId field.
            return getX509CertificateRow(Certificates.FindOne(Query.EQ("accountId", BsonNull.Value)));
        }

        public void CreateCertificate(X509CertificateRow row)
        {
            // Each account can have at most one certificate. Because a null accountId is counted
            // the same way, there can also be only one root certificate.
            if (Certificates.Count(Query.EQ("accountId", (row.AccountId != null) ? BsonValue.Create(row.AccountId) : BsonNull.Value)) > 0)
                throw new DuplicateKeyException();

            var doc = new BsonDocument();
            doc["certificateId"] = row.Id;
            doc["thumbprint"] = row.X509Thumbprint;
            doc["certificate"] = row.X509Certificate;
            doc["accountId"] = (row.AccountId != null) ? BsonValue.Create(row.AccountId) : BsonNull.Value;

            Certificates.Insert(doc);
        }

        public void UpdateCertificate(X509CertificateRow row)
        {
            // accountId is not updated, so a certificate stays with the account, or the root slot,
            // it was created for.
            var result = Certificates.Update(Query.EQ("certificateId", row.Id),
                                 Update.Set("thumbprint", row.X509Thumbprint)
                                       .Set("certificate", row.X509Certificate), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public void DeleteCertificate(Guid id)
        {
            var result = Certificates.Remove(Query.EQ("certificateId", id), SafeMode.True);
            if (result.DocumentsAffected < 1) throw new ItemNotFoundException();
        }

        public X509CertificateRow GetCertificate(Guid id)
        {
            return getX509CertificateRow(Certificates.FindOne(Query.EQ("certificateId", id)));
        }

        public X509CertificateRow GetCertificateByAccount(Guid accountId)
        {
            return getX509CertificateRow(Certificates.FindOne(Query.EQ("accountId", accountId)));
        }

        public object GetAccountByX509Thumbprint(string x509Thumbprint)
        {
            // The thumbprint is compared as an exact string.
            var row = this.getX509CertificateRow(Certificates.FindOne(Query.EQ("thumbprint", x509Thumbprint)));

            // Returns null when no certificate has this thumbprint, or when the match is the root
            // certificate, which has no account.
            if ((row != null) && (row.AccountId != null))
                return this.GetAccount((Guid)(row.AccountId), null);

            return null;
        }

        #endregion
    }
}
