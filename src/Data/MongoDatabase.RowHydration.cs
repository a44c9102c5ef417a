/*
 * Turns BSON documents read from MongoDB collections into the typed row objects used by the rest
 * of the data layer, with one private method per row type. Most methods return null for a null
 * document. Required fields are read directly through the indexer and an As* conversion, so they
 * must exist with the matching BSON type. Optional fields are tested with ContainsNotNull and fall
 * back to null, zero, false or an empty string. Message and answer rows also tally embedded
 * comments, answers and votes, and pull in feeds, files, accounts and activity lists through other
 * lookups. Image rows first check that the matching GridFS file exists, and can read its bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GridFS;
using System.IO;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        #region row hydration methods

        #region getMessageCommentCount

        /// <summary>
        /// Counts the embedded comments that are not deleted. A comment counts only when it has a
        /// non-null deleted field set to false, so one with no deleted field, a null one, or
        /// deleted true is left out. Array elements that are not documents are skipped by OfType.
        /// For example, three comments with deleted false, false and true give 2.
        /// </summary>
        private int getMessageCommentCount(BsonDocument document)
        {
            // A missing or null comments field is read as no comments, so zero comes back without
            // touching the array.
            if (document.ContainsNotNull("comments"))
            {
                return document["comments"].AsBsonArray
                                    .OfType<BsonDocument>()
                                    .Count(x => x.ContainsNotNull("deleted") && !x["deleted"].AsBoolean);
            }
            else
            {
                return 0;
            }
        }

        #endregion

        #region getMessageAnswerCount

        /// <summary>
        /// Counts answers by the same rule as comments. Only answer documents whose deleted field
        /// is present and false are counted, and non-document elements are skipped.
        /// </summary>
        private int getMessageAnswerCount(BsonDocument document)
        {
            // A missing or null answers field gives zero, so questions with no answers array need
            // no special handling by callers.
            if (document.ContainsNotNull("answers"))
            {
                return document["answers"].AsBsonArray
                                    .OfType<BsonDocument>()
                                    .Count(x => x.ContainsNotNull("deleted") && !x["deleted"].AsBoolean);
            }
            else
            {
                return 0;
            }
        }

        #endregion

        #region getMessageVoteCount

        /// <summary>
        /// Sums the vote values rather than counting votes, which gives a net score. A vote adds
        /// its value only when deleted is present and false and a non-null vote field exists;
        /// otherwise it adds 0. For example, live votes of 1, 1 and -1 plus a deleted vote of 1
        /// give 1 + 1 - 1 = 1. Vote values must be stored as 32-bit integers for AsInt32.
        /// </summary>
        private int getMessageVoteCount(BsonDocument document)
        {
            // With no votes array the score is zero, the same result as an array whose votes are
            // all deleted.
            if (document.ContainsNotNull("votes"))
            {
                return document["votes"].AsBsonArray
                                    .OfType<BsonDocument>()
                                    .Sum(x => x.ContainsNotNull("deleted") && !x["deleted"].AsBoolean && x.ContainsNotNull("vote") ? x["vote"].AsInt32 : 0);
            }
            else
            {
                return 0;
            }
        }

        #endregion

        #region getMessageQueryRow

        /// <summary>
        /// Builds the full message row shown in a feed. It resolves the destination feed through
        /// the destination feed filter id to get the feed id and name, and adds file details when a
        /// file is attached. Counts and the current-account flags come from helper methods, and it
        /// loads the author's account and the activity's lists. The assignment list always starts
        /// empty, and the last argument is always false.
        /// </summary>
        private MessageQueryRow getMessageQueryRow(BsonDocument document)
        {
            // The file summary stays null when there is no fileId, and the file name and content
            // type arguments then become null.
            FileSummary file = null;
            if (document.ContainsNotNull("fileId"))
            {
                file = getFileSummary(document["fileId"].AsGuid);
            }

            // The destination feed filter id is required. The feed document looked up through it
            // supplies feedId and name, which are read directly and so must be present.
            var destinationFeedFilterId = document["destinationFeedFilterId"].AsGuid;
            var feedDoc = getFeedByFeedFilterId(destinationFeedFilterId);

            // Arguments are positional and must follow the constructor's order. Each nullable id
            // falls back to null when its field is missing or null. The hyperlink url, title and
            // description checks are written as a negated Contains or IsBsonNull test, which gives
            // the same result as ContainsNotNull.
            return new MessageQueryRow(
                feedDoc["feedId"].AsGuid,
                destinationFeedFilterId,
                feedDoc["name"].AsString,
                document["activityId"].AsGuid, 
                document.ContainsNotNull("title") ? document["title"].AsString : null, 
                document.ContainsNotNull("text") ? document["text"].AsString : null, 
                document.ContainsNotNull("html") ? document["html"].AsString : null,
                document.ContainsNotNull("hyperlinkThumbnailId") ? document["hyperlinkThumbnailId"].AsNullableGuid : default(Guid?), 
                document.ContainsNotNull("hyperlinkId") ? document["hyperlinkId"].AsNullableGuid : default(Guid?), 
                document.ContainsNotNull("fileId") ? document["fileId"].AsNullableGuid : default(Guid?), 
                document.ContainsNotNull("imageId") ? document["imageId"].AsNullableGuid : default(Guid?), 
                document.ContainsNotNull("videoId") ? document["videoId"].AsNullableGuid : default(Guid?), 
                file != null ? file.FileName : null, 
                file != null ? file.ContentType : null,
                document["createdBy"].AsGuid, 
                document.ContainsNotNull("sourceId") ? document["sourceId"].AsString : null, 
                document["postedUtc"].AsDateTime,
                document["sequence"].AsInt64, 
                getMessageLikeCount(document), 
                getMessageCommentCount(document),
                !document.Contains("hyperlinkUrl") || document["hyperlinkUrl"].IsBsonNull ? null : document["hyperlinkUrl"].AsString, 
                !document.Contains("hyperlinkTitle") || document["hyperlinkTitle"].IsBsonNull ? null : document["hyperlinkTitle"].AsString,
                !document.Contains("hyperlinkDescription") || document["hyperlinkDescription"].IsBsonNull ? null : document["hyperlinkDescription"].AsString,
                getLikedByCurrentAccount(document), 
                getFollowedByCurrentAccount(document), 
                GetAccount(document["createdBy"].AsGuid),
                getActivityLists(document["activityId"].AsGuid), 
                new List<ActivityAssignmentRow>(), 
                false
            );
        }

        #endregion

        #region getMessageQueryActivityAnswerRow

        /// <summary>
        /// Builds the row for one answer to the question questionId, from an embedded answer
        /// document. A null document gives null. The second and third arguments are the fixed
        /// values Guid.Empty and "destination" and are not read from the document. createdBy is
        /// passed twice, once in each of two positions. Unlike the message row, this also carries
        /// the net vote score and the current account's own vote.
        /// </summary>
        private MessageQueryActivityAnswerRow getAnswerRow(Guid questionId, 
                                                           BsonDocument answerDoc)
        {
            if (answerDoc == null)
            {
                return null;
            }

            return new MessageQueryActivityAnswerRow(
                answerDoc["createdBy"].AsGuid, 
                Guid.Empty, 
                "destination",
                answerDoc["activityId"].AsGuid,
                questionId,
                answerDoc.ContainsNotNull("text") ? answerDoc["text"].AsString : null,
                answerDoc.ContainsNotNull("html") ? answerDoc["html"].AsString : null, 
                answerDoc["createdBy"].AsGuid, 
                answerDoc.ContainsNotNull("sourceId") ? answerDoc["sourceId"].AsString : null,
                answerDoc["postedUtc"].AsDateTime,
                answerDoc["sequence"].AsInt64, 
                getMessageLikeCount(answerDoc), 
                getMessageCommentCount(answerDoc), 
                getMessageVoteCount(answerDoc), 
                getLikedByCurrentAccount(answerDoc), 
                getFollowedByCurrentAccount(answerDoc),
                getCurrentAccountVote(answerDoc),
                GetAccount(answerDoc["createdBy"].AsGuid),
                getActivityLists(answerDoc["activityId"].AsGuid)
            );
        }

        #endregion

        #region getFeedRow
        /// <summary>
        /// feedId, name, domainSecurityId and entityTypeId are read directly and must be present.
        /// parentFeedId becomes null when it is missing or null.
        /// </summary>
        private FeedRow getFeedRow(BsonDocument document)
        {
            // There is no null guard here; the parent, url and external key are optional.
            return new FeedRow(document["feedId"].AsGuid,
                            document["name"].AsString,
                            document["domainSecurityId"].AsGuid,
                            document["entityTypeId"].AsGuid,
                            document.ContainsNotNull("parentFeedId") ? document["parentFeedId"].AsGuid : (Guid?)null,
                            optionalString(document, "url"),
                            optionalString(document, "externalKey"));
        }
        #endregion

        #region getPageRow

        /// <summary>
        /// Builds a page row. feedId, pageId, createdUtc, isBrowsable and externalAccessLevel are
        /// required, and externalAccessLevel must be stored as a 32-bit integer. name and
        /// description become null when absent.
        /// </summary>
        private PageRow getPageRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new PageRow(document["feedId"].AsGuid, 
                                document["pageId"].AsGuid, 
                                document.ContainsNotNull("name") ? document["name"].AsString : null, 
                                document.ContainsNotNull("description") ? document["description"].AsString : null, 
                                document["createdUtc"].AsDateTime,
                                document["isBrowsable"].AsBoolean,
                                document["externalAccessLevel"].AsInt32, 
                                optionalString(document, "emailAddress"));
        }

        /// <summary>
        /// Wraps the page row with follower and update counts read from the same document, each
        /// defaulting to 0 when missing or null. The counts are read from the document directly, so
        /// unlike getPageRow this method needs a non-null document.
        /// </summary>
        private PageQueryRow getPageQueryRow(BsonDocument document)
        {
            return new PageQueryRow(
                getPageRow(document),
                document.ContainsNotNull("followers") ? document["followers"].AsInt32 : 0,
                document.ContainsNotNull("updates") ? document["updates"].AsInt32 : 0);
        }

        #endregion

        #region getGroupSettingRow

        /// <summary>
        /// Builds a group setting row with required group setting and group ids. hostSiteUrl
        /// becomes null when it is missing or null.
        /// </summary>
        private GroupSettingRow getGroupSettingRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new GroupSettingRow(document["groupSettingId"].AsGuid,
                                        document["groupId"].AsGuid,
                                        document.ContainsNotNull("hostSiteUrl") ? document["hostSiteUrl"].AsString : null);
        }

        #endregion

        #region getSettingRow

        /// <summary>
        /// Builds a setting row. value may be missing and then reads as null. modifiedUtc and
        /// version are required, and version must be a 32-bit integer.
        /// </summary>
        private SettingRow getSettingRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new SettingRow(document["settingId"].AsGuid,
                                    document.ContainsNotNull("value") ? document["value"].AsString : null,
                                    document["modifiedUtc"].AsDateTime,
                                    document["version"].AsInt32);
        }

        #endregion

        #region getMessageRow

        /// <summary>
        /// Builds a plain message row from the document alone. Unlike getMessageQueryRow, it makes
        /// no feed, file, account or count lookups. Optional text and id fields fall back to null
        /// by the same rules.
        /// </summary>
        private MessageRow getMessageRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new MessageRow(
                document["activityId"].AsGuid,
                document.ContainsNotNull("title") ? document["title"].AsString : null,
                document.ContainsNotNull("text") ? document["text"].AsString : null,
                document.ContainsNotNull("html") ? document["html"].AsString : null,
                document.ContainsNotNull("hyperlinkThumbnailId") ? document["hyperlinkThumbnailId"].AsNullableGuid : default(Guid?),
                document.ContainsNotNull("hyperlinkId") ? document["hyperlinkId"].AsNullableGuid : default(Guid?),
                document.ContainsNotNull("fileId") ? document["fileId"].AsNullableGuid : default(Guid?),
                document.ContainsNotNull("imageId") ? document["imageId"].AsNullableGuid : default(Guid?),
                document.ContainsNotNull("videoId") ? document["videoId"].AsNullableGuid : default(Guid?),
                document["createdBy"].AsGuid,
                document.ContainsNotNull("sourceId") ? document["sourceId"].AsString : null,
                document["postedUtc"].AsDateTime,
                document["sequence"].AsInt64
                );
        }

        #endregion

        #region getFeedFilterRow

        /// <summary>
        /// The feed id comes from the caller because filters sit in the parent feed document's
        /// filters array, as getPrimaryFeedFilter shows. description becomes null when absent.
        /// feedType defaults to 0 when missing or null. name, isPrimary and domainSecurityId are
        /// required.
        /// </summary>
        private FeedFilterRow getFeedFilterRow(BsonDocument document, Guid feedId)
        {
            if (document == null)
            {
                return null;
            }

            return new FeedFilterRow(document["feedFilterId"].AsGuid,
                                    feedId,
                                    document["name"].AsString,
                                    document.ContainsNotNull("description") ? document["description"].AsString : null,
                                    document["isPrimary"].AsBoolean,
                                    document["domainSecurityId"].AsGuid,
                                    document.ContainsNotNull("feedType") ? document["feedType"].AsInt32 : 0
                                );
        }

        #endregion

        #region getAuthenticationProviderRow

        /// <summary>
        /// Both the provider id and the settings string are required, so a provider document
        /// without settings cannot be read here.
        /// </summary>
        private AuthenticationProviderRow getAuthenticationProviderRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new AuthenticationProviderRow(document["authenticationProviderId"].AsGuid,
                                                document["settings"].AsString);
        }

        #endregion

        #region getDomainSecurityProviderRow

        /// <summary>
        /// Same shape as the authentication provider row. The id and the settings string are both
        /// required.
        /// </summary>
        private DomainSecurityProviderRow getDomainSecurityProviderRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new DomainSecurityProviderRow(document["domainSecurityProviderId"].AsGuid,
                                                document["settings"].AsString);
        }

        #endregion

        #region getActivityCommentRow

        /// <summary>
        /// The referenced activity id is supplied by the caller and not read from the comment
        /// document. Only text and sourceId may be absent.
        /// </summary>
        private ActivityCommentRow getActivityCommentRow(BsonDocument document, Guid referencedActivityId)
        {
            if (document == null)
            {
                return null;
            }

            return new ActivityCommentRow(document["activityId"].AsGuid,
                                            referencedActivityId,
                                            document.ContainsNotNull("text") ? document["text"].AsString : null,
                                            document["createdBy"].AsGuid,
                                            document.ContainsNotNull("sourceId") ? document["sourceId"].AsString : null,
                                            document["postedUtc"].AsDateTime);

        }

        #endregion

        #region getGroupRow

        /// <summary>
        /// Builds a group row. name, isSystem and canViewPublicContent are required, and
        /// description becomes null when absent.
        /// </summary>
        private GroupRow getGroupRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new GroupRow(document["groupId"].AsGuid,
                                document["name"].AsString,
                                document.ContainsNotNull("description") ? document["description"].AsString : null,
                                document["isSystem"].AsBoolean,
                                document["canViewPublicContent"].AsBoolean);
        }

        #endregion

        #region getUserRow

        /// <summary>
        /// Builds a user row. The ids and disabled are required, while name, contact, department
        /// and language fields are read through optionalString. createdUtc is read with
        /// ToUniversalTime so the value is a UTC DateTime. allowImpersonation stays null when
        /// absent, which keeps unset apart from false.
        /// </summary>
        private UserRow getUserRow(BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new UserRow(document["feedId"].AsGuid,
                                document["userId"].AsGuid,
                                document["accountId"].AsGuid,
                                optionalString(document, "firstName"),
                                optionalString(document, "lastName"),
                                optionalString(document, "title"),
                                optionalString(document, "phone"),
                                optionalString(document, "cell"),
                                optionalString(document, "location"),
                                optionalString(document, "emailAddress"),
                                optionalString(document, "department"),
                                document["disabled"].AsBoolean,
                                document["createdUtc"].ToUniversalTime(),
                                optionalString(document, "defaultLanguage"),
                                document.ContainsNotNull("allowImpersonation") ? document["allowImpersonation"].AsBoolean : (bool?)null);
        }

        #endregion

        #region getSystemRow

        /// <summary>
        /// Builds a system account row. The seventh argument is always false and is not read from
        /// the document. description is optional, and the ids, name, createdUtc and disabled are
        /// required.
        /// </summary>
        private SystemRow getSystemRow(BsonDocument systemDoc)
        {
            if (systemDoc == null)
            {
                return null;
            }

            return new SystemRow(systemDoc["feedId"].AsGuid,
                                systemDoc["systemId"].AsGuid,
                                systemDoc["accountId"].AsGuid, 
                                systemDoc["name"].AsString,
                                systemDoc.ContainsNotNull("description") ? systemDoc["description"].AsString : null,
                                systemDoc["createdUtc"].AsDateTime,
                                false,
                                systemDoc["disabled"].AsBoolean);
        }

        #endregion

        #region getAccountLinkRow

        /// <summary>
        /// The account id comes from the caller, which holds the parent account. The link id,
        /// external system, external key and authentication provider id must all be present in the
        /// link document.
        /// </summary>
        private AccountLinkRow getAccountLinkRow(Guid accountId, BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new AccountLinkRow(document["id"].AsGuid,
                                        accountId,
                                        document["externalSystem"].AsString,
                                        document["externalSystemKey"].AsString, 
                                        document["authenticationProviderId"].AsGuid);
        }

        #endregion

        #region getGroupLinkRow

        /// <summary>
        /// Mirrors getAccountLinkRow for groups. The group id comes from the caller, and every
        /// field of the link document is required.
        /// </summary>
        private GroupLinkRow getGroupLinkRow(Guid groupId, BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new GroupLinkRow(document["id"].AsGuid,
                                    groupId,
                                    document["externalSystem"].AsString,
                                    document["externalSystemKey"].AsString,
                                    document["authenticationProviderId"].AsGuid);
        }

        #endregion

        #region getGroupMemberRow

        /// <summary>
        /// Builds a membership row. The group id is passed in, and the document supplies only the
        /// member id and the account id.
        /// </summary>
        private GroupMemberRow getGroupMemberRow(BsonDocument document, Guid groupId)
        {
            if (document == null)
            {
                return null;
            }

            return new GroupMemberRow(document["groupMemberId"].AsGuid,
                                    groupId,
                                    document["accountId"].AsGuid);
        }

        #endregion

        #region getAccountMentionRow

        /// <summary>
        /// Builds a mention row. The activity id comes from the caller, and the document supplies
        /// the mention id and the mentioned account id.
        /// </summary>
        private AccountMentionRow getAccountMentionRow(BsonDocument document, Guid activityId)
        {
            if (document == null)
            {
                return null;
            }

            return new AccountMentionRow(
                document["mentionId"].AsGuid,
                document["accountId"].AsGuid,
                activityId);
        }

        #endregion

        #region getHyperlinkRow

        /// <summary>
        /// Builds a hyperlink row. hyperlinkId and linkUrl are required, and title and description
        /// go through optionalString.
        /// </summary>
        private HyperlinkRow getHyperlinkRow(BsonDocument doc)
        {
            if (doc == null)
            {
                return null;
            }

            // A link indexed before its metadata was read has no title or description yet.
            return new HyperlinkRow(doc["hyperlinkId"].AsGuid,
                                    optionalString(doc, "title"),
                                    optionalString(doc, "description"),
                                    doc["linkUrl"].AsString);
        }

        #endregion

        #region getActivityLikeRow

        /// <summary>
        /// Builds a like row. The referenced activity id comes from the caller, and only sourceId
        /// may be absent from the like document.
        /// </summary>
        private ActivityLikeRow getActivityLikeRow(BsonDocument likeDoc, Guid referencedActivityId)
        {
            if (likeDoc == null)
            {
                return null;
            }

            return new ActivityLikeRow(likeDoc["activityId"].AsGuid,
                                        referencedActivityId,
                                        likeDoc["createdBy"].AsGuid,
                                        likeDoc.ContainsNotNull("sourceId") ? likeDoc["sourceId"].AsString : null,
                                        likeDoc["postedUtc"].AsDateTime);
        }


        #endregion

        #region getBadgeRow

        /// <summary>
        /// Builds a badge row. All three fields, including description, are required here.
        /// </summary>
        private BadgeRow getBadgeRow(BsonDocument doc)
        {
            if (doc == null)
            {
                return null;
            }

            return new BadgeRow(doc["badgeId"].AsGuid, doc["name"].AsString, doc["description"].AsString);
        }

        #endregion

        #region getAccountBadgeRow

        /// <summary>
        /// Links a badge to the account id passed in. The document supplies its own id and the
        /// badge id.
        /// </summary>
        private AccountBadgeRow getAccountBadgeRow(BsonDocument badgeDoc, Guid accountId)
        {
            if (badgeDoc == null)
            {
                return null;
            }

            return new AccountBadgeRow(badgeDoc["accountBadgeId"].AsGuid, accountId, badgeDoc["badgeId"].AsGuid);
        }

        #endregion

        #region getImageSummary

        /// <summary>
        /// Combines image metadata from the images document with the stored file length taken from
        /// GridFS. No file bytes are read. The result is null when the document is null or when no
        /// GridFS file matches gridFSId, even if the metadata exists.
        /// </summary>
        private ImageSummary getImageSummary(BsonDocument imageDoc)
        {
            if (imageDoc == null)
            {
                return null;
            }

            // The gridFSId value is passed as the raw BsonValue, so the lookup matches whatever id
            // type was stored.
            var fileInfo = GridFS.FindOneById(imageDoc["gridFSId"]);
            if (fileInfo != null)
            {
                return new ImageSummary(imageDoc["imageId"].AsGuid,
                                        imageDoc["fileName"].AsString,
                                        imageDoc["contentType"].AsString,
                                        imageDoc["createdBy"].AsGuid,
                                        imageDoc["postedUtc"].AsDateTime,
                                        fileInfo.Length,
                                        imageDoc["isAvatar"].AsBoolean);
            }

            return null;
        }

        #endregion

        #region getImageRow

        /// <summary>
        /// Like getImageSummary, but returns the image bytes when includeData is true and also
        /// reads a required deleted flag. It gives null when the document is null or the GridFS
        /// file is missing.
        /// </summary>
        private ImageRow getImageRow(BsonDocument imageDoc, Boolean includeData)
        {
            if (imageDoc == null)
            {
                return null;
            }

            var fileInfo = GridFS.FindOneById(imageDoc["gridFSId"]);
            if (fileInfo != null)
            {
                Byte[] data = null;

                // Without includeData the bytes stay null, so callers that only need metadata
                // avoid opening the GridFS stream.
                if (includeData)
                {
                    // The buffer is sized from the stored file length. That length is cast to int
                    // for the Read count, so the whole file is requested in a single Read call.
                    data = new Byte[fileInfo.Length];
                    using (var stream = new MongoGridFSStream(fileInfo, FileMode.Open, FileAccess.Read))
                    {
                        stream.Read(data, 0, (int) fileInfo.Length);
                    }
                }

                // data is null here unless includeData was set. isAvatar and deleted must both be
                // present as booleans.
                return new ImageRow(imageDoc["imageId"].AsGuid,
                                        imageDoc["fileName"].AsString,
                                        imageDoc["contentType"].AsString,
                                        imageDoc["createdBy"].AsGuid,
                                        imageDoc["postedUtc"].AsDateTime,
                                        data,
                                        imageDoc["isAvatar"].AsBoolean,
                                        imageDoc["deleted"].AsBoolean);
            }

            return null;
        }

        #endregion

        #region getClientRow

        /// <summary>
        /// Builds a client row. clientId, name and clientKey are required.
        /// </summary>
        private ClientRow getClientRow(BsonDocument clientDoc)
        {
            if (clientDoc == null)
            {
                return null;
            }

            // Clients seeded without a url or isApp read as an empty url and not an app.
            return new ClientRow(clientDoc["clientId"].AsGuid,
                                 clientDoc["name"].AsString,
                                 clientDoc["clientKey"].AsString,
                                 clientDoc.ContainsNotNull("url") ? clientDoc["url"].AsString : "",
                                 clientDoc.ContainsNotNull("isApp") && clientDoc["isApp"].AsBoolean);
        }

        #endregion

        #region getPageRelatedActivityRow

        /// <summary>
        /// Builds a page-related activity row. referencedPageId, subType and deleted are required,
        /// and subType must be a 32-bit integer. sourceId becomes null when absent.
        /// </summary>
        private PageRelatedActivityRow getPageRelatedActivityRow(BsonDocument activityDoc)
        {
            if (activityDoc == null)
            {
                return null;
            }

            return new PageRelatedActivityRow(activityDoc["activityId"].AsGuid,
                                                activityDoc["referencedPageId"].AsGuid,
                                                activityDoc["subType"].AsInt32,
                                                activityDoc["createdBy"].AsGuid,
                                                activityDoc.ContainsNotNull("sourceId") ? activityDoc["sourceId"].AsString : null,
                                                activityDoc["postedUtc"].AsDateTime,
                                                activityDoc["deleted"].AsBoolean);
        }

        #endregion

        #region getBadgeRelatedActivityRow

        /// <summary>
        /// Same pattern as the page-related activity row, keyed by referencedBadgeId. It reads no
        /// deleted field.
        /// </summary>
        private BadgeRelatedActivityRow getBadgeRelatedActivityRow(BsonDocument activityDoc)
        {
            if (activityDoc == null)
            {
                return null;
            }

            return new BadgeRelatedActivityRow(activityDoc["activityId"].AsGuid,
                                                activityDoc["referencedBadgeId"].AsGuid,
                                                activityDoc["subType"].AsInt32,
                                                activityDoc["createdBy"].AsGuid,
                                                activityDoc.ContainsNotNull("sourceId") ? activityDoc["sourceId"].AsString : null,
                                                activityDoc["postedUtc"].AsDateTime);
        }

        #endregion

        #region getListRow

        /// <summary>
        /// Builds a list row. feedId, listId and name are required, and description becomes null
        /// when absent.
        /// </summary>
        private ListRow getListRow(BsonDocument listDoc)
        {
            if (listDoc == null)
            {
                return null;
            }

            return new ListRow(listDoc["feedId"].AsGuid,
                                listDoc["listId"].AsGuid,
                                listDoc["name"].AsString,
                                listDoc.ContainsNotNull("description") ? listDoc["description"].AsString : null);
        }

        #endregion

        #region getAccountRow

        /// <summary>
        /// Dispatches on the account's "type" string, which is compared case-sensitively. "system"
        /// gives a SystemRow, and "user" a UserRow. Any other type, or a null document, gives
        /// null. The result is typed as object, so callers must cast it.
        /// </summary>
        private object getAccountRow(BsonDocument accountDoc)
        {
            if (accountDoc == null)
            {
                return null;
            }

            // The type field must be present as a string. Any value other than the two checked
            // falls through to null.
            if (accountDoc["type"].AsString == "system")
            {
                return getSystemRow(accountDoc);
            }
            else if (accountDoc["type"].AsString == "user")
            {
                return getUserRow(accountDoc);
            }

            return null;
        }
        #endregion

        #region getTaskRow

        /// <summary>
        /// Builds a task row. title, text and importance are required. The due date, completion
        /// time and completer become null when missing or null.
        /// </summary>
        private TaskRow getTaskRow(BsonDocument taskDoc)
        {
            if (taskDoc == null)
            {
                return null;
            }

            return new TaskRow(taskDoc["activityId"].AsGuid,
                                taskDoc["title"].AsString,
                                taskDoc["text"].AsString,
                                taskDoc.ContainsNotNull("dueUtc") ? taskDoc["dueUtc"].AsNullableDateTime : default(DateTime?),
                                taskDoc["importance"].AsInt32,
                                taskDoc.ContainsNotNull("completedUtc") ? taskDoc["completedUtc"].AsNullableDateTime : default(DateTime?),
                                taskDoc.ContainsNotNull("completedBy") ? taskDoc["completedBy"].AsNullableGuid : default(Guid?),
                                taskDoc["createdBy"].AsGuid,
                                taskDoc.ContainsNotNull("sourceId") ? taskDoc["sourceId"].AsString : null,
                                taskDoc["postedUtc"].AsDateTime,
                                taskDoc["sequence"].AsInt64);
        }

        #endregion

        #region getDomainSecurityRow
        /// <summary>
        /// Builds a domain security row. The provider id becomes null when it is missing or null.
        /// </summary>
        private DomainSecurityRow getDomainSecurityRow(BsonDocument domainSecurityDoc)
        {
            if (domainSecurityDoc == null)
            {
                return null;
            }

            return new DomainSecurityRow(domainSecurityDoc["domainSecurityId"].AsGuid,
                                        domainSecurityDoc.ContainsNotNull("domainSecurityProviderId") ? domainSecurityDoc["domainSecurityProviderId"].AsNullableGuid : default(Guid?));
        }

        /// <summary>
        /// accessLevel is cast from a 32-bit integer to AccessLevel, and a C# enum cast does not
        /// check that the number names a member. Each row also looks up its account through
        /// GetAccount, which adds one lookup per row.
        /// </summary>
        private DomainSecurityAccountRow getDomainSecurityAccountRow(BsonDocument accountDoc)
        {
            if (accountDoc == null)
            {
                return null;
            }

            return new DomainSecurityAccountRow(accountDoc["domainSecurityAccountId"].AsGuid,
                                                (AccessLevel) accountDoc["accessLevel"].AsInt32,
                                                GetAccount(
                                                    accountDoc["accountId"].AsGuid
                                                ));
        }

        /// <summary>
        /// Builds a group entry of a domain security setting. It casts the access level the same
        /// way and resolves the group through GetGroup, one lookup per row.
        /// </summary>
        private DomainSecurityGroupRow getDomainSecurityGroupRow(BsonDocument groupDoc)
        {
            if (groupDoc == null)
            {
                return null;
            }

            return new DomainSecurityGroupRow(groupDoc["domainSecurityGroupId"].AsGuid,
                                                (AccessLevel)groupDoc["accessLevel"].AsInt32,
                                                GetGroup(groupDoc["groupId"].AsGuid));
        }

        #endregion

        #region getAuthorizationTokenRow

        /// <summary>
        /// Builds an authorization token row. issuedUtc is converted with ToUniversalTime, and
        /// expiration becomes null when it is missing or null. tokenId, accountId, clientId and
        /// token are required.
        /// </summary>
        private AuthorizationTokenRow getAuthorizationTokenRow(BsonDocument tokenDoc)
        {
            if (tokenDoc == null)
            {
                return null;
            }

            return new AuthorizationTokenRow(tokenDoc["tokenId"].AsGuid,
                                            tokenDoc["accountId"].AsGuid,
                                            tokenDoc["clientId"].AsGuid,
                                            tokenDoc["token"].AsString,
                                            tokenDoc["issuedUtc"].ToUniversalTime(),
                                            tokenDoc.ContainsNotNull("expiration") ? tokenDoc["expiration"].ToUniversalTime() : (DateTime?)null);
        }

        #endregion

        #region getActivityHistoryRow

        /// <summary>
        /// There is no null check, so a null document cannot be passed. subType is cast to
        /// NotificationType, and text is required. The referenced account id from the caller may be
        /// null and is passed on as is.
        /// </summary>
        private ActivityHistoryRow getActivityHistoryRow(BsonDocument historyDoc, Guid referencedActivityId, Guid? referencedAccountId)
        {
            return new ActivityHistoryRow(historyDoc["activityId"].AsGuid,
                                            referencedActivityId,
                                            referencedAccountId,
                                            historyDoc["text"].AsString,
                                            (NotificationType) historyDoc["subType"].AsInt32,
                                            historyDoc["createdBy"].AsGuid,
                                            historyDoc.ContainsNotNull("sourceId") ? historyDoc["sourceId"].AsString : null,
                                            historyDoc["postedUtc"].AsDateTime);
        }

        #endregion

        #region getFeedSubscriptionRow

        /// <summary>
        /// Builds a feed subscription row. The account id comes from the caller, and
        /// subscriptionId, feedFilterId and enableNotifications are required.
        /// </summary>
        private FeedSubscriptionRow getFeedSubscriptionRow(BsonDocument subscriptionDoc, Guid accountId)
        {
            if (subscriptionDoc == null)
            {
                return null;
            }

            return new FeedSubscriptionRow(subscriptionDoc["subscriptionId"].AsGuid,
                                            subscriptionDoc["feedFilterId"].AsGuid,
                                            accountId, 
                                            subscriptionDoc["enableNotifications"].AsBoolean);
        }

        #endregion

        #region getFeedFilterSourceRow

        /// <summary>
        /// Builds a feed filter source row. sourceType and configuration are required strings, and
        /// state becomes null when absent.
        /// </summary>
        private FeedFilterSourceRow getFeedFilterSourceRow(BsonDocument feedFilterDoc)
        {
            if (feedFilterDoc == null)
            {
                return null;
            }

            return new FeedFilterSourceRow(feedFilterDoc["feedFilterSourceId"].AsGuid,
                                            feedFilterDoc["feedFilterId"].AsGuid,
                                            feedFilterDoc["sourceType"].AsString,
                                            feedFilterDoc["configuration"].AsString,
                                            feedFilterDoc.ContainsNotNull("state") ? feedFilterDoc["state"].AsString : null);
        }

        #endregion

        #region getListFeedFilterMemberRow
        /// <summary>
        /// There is no null check. The caller supplies the already built feed filter row, and
        /// nothing here checks that it matches the member's feedFilterId.
        /// </summary>
        private ListFeedFilterMemberRow getListFeedFilterMemberRow(BsonDocument memberDoc, Guid listId, FeedFilterRow feedFilterRow)
        {
            return new ListFeedFilterMemberRow(memberDoc["listMemberId"].AsGuid,
                                                listId,
                                                memberDoc["feedFilterId"].AsGuid,
                                                feedFilterRow);
        }

        #endregion

        #region getAccountAvatar

        /// <summary>
        /// Finds the account's avatar. The query matches deleted equal to false, so an account
        /// whose deleted field is missing is not found, and neither is a deleted account.
        /// </summary>
        private ImageRow getAccountAvatar(Guid accountId, Boolean includeData)
        {
            var accountDoc = Accounts.FindOne(
                                    Query.And(
                                        Query.EQ("accountId", accountId),
                                        Query.EQ("deleted", false)
                                    )
                                );

            // A missing account, or an account without a non-null avatarImageId, gives null before
            // any image lookup.
            if (accountDoc == null ||
                accountDoc.ContainsNotNull("avatarImageId") == false)
            {
                return null;
            }

            return getAvatar(accountDoc["avatarImageId"].AsGuid, includeData);
        }

        /// <summary>
        /// Looks up the image only by imageId, with no deleted filter. The result is null if the
        /// image document or its GridFS file is missing, since getImageRow returns null in both
        /// cases.
        /// </summary>
        private ImageRow getAvatar(Guid imageId, Boolean includeData)
        {
            var imageDoc = Images.FindOne(Query.EQ("imageId", imageId));

            return getImageRow(imageDoc, includeData);
        }

        #endregion

        #region getAccountRelatedActivityRow

        /// <summary>
        /// Builds an account-related activity row. referencedFeedFilterId is optional and becomes
        /// null when absent. referencedAccountId, subType and deleted are required.
        /// </summary>
        private AccountRelatedActivityRow getAccountRelatedActivityRow(BsonDocument activityDoc)
        {
            if (activityDoc == null)
            {
                return null;
            }

            return new AccountRelatedActivityRow(
                activityDoc["activityId"].AsGuid,
                activityDoc["referencedAccountId"].AsGuid,
                activityDoc.ContainsNotNull("referencedFeedFilterId") ? activityDoc["referencedFeedFilterId"].AsNullableGuid : default(Guid?),
                activityDoc["subType"].AsInt32,
                activityDoc["createdBy"].AsGuid,
                activityDoc.ContainsNotNull("sourceId") ? activityDoc["sourceId"].AsString : null,
                activityDoc["postedUtc"].AsDateTime,
                activityDoc["deleted"].AsBoolean);
        }

        #endregion

        #region getListRelatedActivityRow
        /// <summary>
        /// Same pattern as the other related-activity rows, keyed by referencedListId. It reads no
        /// deleted field.
        /// </summary>
        private ListRelatedActivityRow getListRelatedActivityRow(BsonDocument activityDoc)
        {
            if (activityDoc == null)
            {
                return null;
            }

            return new ListRelatedActivityRow(
                activityDoc["activityId"].AsGuid,
                activityDoc["referencedListId"].AsGuid,
                activityDoc["subType"].AsInt32,
                activityDoc["createdBy"].AsGuid,
                activityDoc.ContainsNotNull("sourceId") ? activityDoc["sourceId"].AsString : null,
                activityDoc["postedUtc"].AsDateTime);
        }

        #endregion

        #region getPrimaryFeedFilter

        /// <summary>
        /// Builds the primary filter row of a feed, using the feed's own feedId as the filter's
        /// feed id. If no primary filter is found, getFeedFilterRow receives null and so returns
        /// null.
        /// </summary>
        private FeedFilterRow getPrimaryFeedFilter(BsonDocument feedDoc)
        {
            if (feedDoc == null)
            {
                return null;
            }
            return getFeedFilterRow(getPrimaryFeedFilterDoc(feedDoc), feedDoc["feedId"].AsGuid);
        }

        private BsonDocument getPrimaryFeedFilterDoc(BsonDocument feedDoc)
        {
            if (feedDoc == null)
            {
                return null;
            }

            // Non-document elements of filters are skipped by OfType. Each filter that is examined
            // must carry a boolean isPrimary. FirstOrDefault stops at the first filter marked
            // primary, so if several are marked, the earliest in the array wins.
            if (feedDoc.Contains("filters"))
            {
                return feedDoc["filters"].AsBsonArray
                                .OfType<BsonDocument>()
                                .FirstOrDefault(x => x["isPrimary"].AsBoolean);
            }

            return null;
        }
        #endregion

        #region getRelationshipRow

        /// <summary>
        /// Builds a relationship row. The parent account id comes from the caller, and
        /// relationshipId, accountId and the integer type are read from the document.
        /// </summary>
        private RelationshipRow getRelationshipRow(Guid parentAccountId, BsonDocument document)
        {
            if (document == null)
            {
                return null;
            }

            return new RelationshipRow(document["relationshipId"].AsGuid,
                                        parentAccountId,
                                        document["accountId"].AsGuid, 
                                        document["type"].AsInt32);
        }

        #endregion


        #endregion
    }
}
