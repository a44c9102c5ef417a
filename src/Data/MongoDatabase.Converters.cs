/*
 * Part of the MongoDB-backed IDatabase implementation, holding the helpers the rest of the class
 * builds on. It hands out collection handles by name, turns stored BsonDocuments into row objects,
 * searches activity documents for nested children, reads file bytes out of GridFS, and builds
 * case-insensitive regex queries. Callers fetch documents through the accessors and pass them to
 * the get*Row converters, which mostly return null for a null document. Required fields are read
 * directly with no presence check, while optional ones are guarded with ContainsNotNull and given
 * a default. A few converters also load accounts through GetAccount or read GridFS, so they reach
 * back into the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Nordetra.Data;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Driver.GridFS;
using System.IO;
using Nordetra.Diagnostics;

namespace Pulse.Data
{
	public partial class MongoDatabase : IDatabase
	{
		#region Accessors

		/// <summary>
		/// Each accessor asks _database for its collection by name on every read instead of caching
		/// a handle; the string is the stored collection name, so changing it points the code at a
		/// different collection.
		/// </summary>
		private MongoCollection<BsonDocument> Accounts {
			get {
				return _database.GetCollection("accounts");
			}
		}
		private MongoCollection<BsonDocument> Groups {
			get {
				return _database.GetCollection("groups");
			}
		}
		private MongoCollection<BsonDocument> Settings {
			get {
				return _database.GetCollection("settings");
			}
		}
		private MongoCollection<BsonDocument> Activities {
			get {
				return _database.GetCollection("activities");
			}
		}
		private MongoCollection<BsonDocument> ActivityDeliveries {
			get {
				return _database.GetCollection("activityDeliveries");
			}
		}
		private MongoCollection<BsonDocument> Feeds {
			get {
				return _database.GetCollection("feeds");
			}
		}
		private MongoCollection<BsonDocument> AuthenticationProviders {
			get {
				return _database.GetCollection("authenticationProviders");
			}
		}
		private MongoCollection<BsonDocument> DomainSecurityProviders {
			get {
				return _database.GetCollection("domainSecurityProviders");
			}
		}
		private MongoCollection<BsonDocument> Logins {
			get {
				return _database.GetCollection("logins");
			}
		}
		private MongoCollection<BsonDocument> Pages {
			get {
				return _database.GetCollection("pages");
			}
		}
		private MongoCollection<BsonDocument> Hyperlinks {
			get {
				return _database.GetCollection("hyperlinks");
			}
		}
		/// <summary>
		/// The stored collection name is the singular "client", unlike the plural property name, so
		/// queries through Clients read and write that collection.
		/// </summary>
		private MongoCollection<BsonDocument> Clients {
			get {
				return _database.GetCollection("client");
			}
		}
		private MongoCollection<BsonDocument> Badges {
			get {
				return _database.GetCollection("badges");
			}
		}
		private MongoCollection<BsonDocument> Files {
			get {
				return _database.GetCollection("files");
			}
		}
		private MongoCollection<BsonDocument> Images {
			get {
				return _database.GetCollection("images");
			}
		}
		/// <summary>
		/// File bytes live in GridFS, and file documents point at them through their "gridFSId"
		/// field, which the file converters below look up here.
		/// </summary>
		private MongoGridFS GridFS {
			get {
				return _database.GridFS;
			}
		}
		private MongoCollection<BsonDocument> Lists {
			get {
				return _database.GetCollection("lists");
			}
		}
		private MongoCollection<BsonDocument> Tasks {
			get {
				return _database.GetCollection("tasks");
			}
		}
		private MongoCollection<BsonDocument> DomainSecurity {
			get {
				return _database.GetCollection("domainSecurity");
			}
		}
		private MongoCollection<BsonDocument> AuthorizationTokens {
			get {
				return _database.GetCollection("authorizationTokens");
			}
		}
		private MongoCollection<BsonDocument> Notifications {
			get {
				return _database.GetCollection("notifications");
			}
		}
		private MongoCollection<BsonDocument> Views {
			get {
				return _database.GetCollection("views");
			}
		}
		private MongoCollection<BsonDocument> Invites {
			get {
				return _database.GetCollection("invites");
			}
		}
		private MongoCollection<BsonDocument> MailMessages {
			get {
				return _database.GetCollection("mailMessages");
			}
		}
		private MongoCollection<BsonDocument> Cdns {
			get {
				return _database.GetCollection("cdns");
			}
		}
		private MongoCollection<BsonDocument> Conversations {
			get {
				return _database.GetCollection("conversations");
			}
		}
		private MongoCollection<BsonDocument> Counters {
			get {
				return _database.GetCollection("counters");
			}
		}
		private MongoCollection<BsonDocument> ActivityInvites {
			get {
				return _database.GetCollection("activityInvites");
			}
		}
		private MongoCollection<BsonDocument> PageInvites {
			get {
				return _database.GetCollection("pageInvites");
			}
		}
		private MongoCollection<BsonDocument> FeedViews {
			get {
				return _database.GetCollection("feedViews");
			}
		}
		private MongoCollection<BsonDocument> AccountAffinityCache {
			get {
				return _database.GetCollection("accountAffinityCache");
			}
		}
		private MongoCollection<BsonDocument> SuggestedFeedDeliveries {
			get {
				return _database.GetCollection("suggestedFeedDeliveries");
			}
		}
		private MongoCollection<BsonDocument> OnlineAccounts {
			get {
				return _database.GetCollection("onlineAccounts");
			}
		}
		/// <summary>
		/// The property name differs from the stored collection name, "listInvites"; code elsewhere
		/// reaches that collection only through this accessor.
		/// </summary>
		private MongoCollection<BsonDocument> ListInvitations {
			get {
				return _database.GetCollection("listInvites");
			}
		}
		private MongoCollection<BsonDocument> AccountInvites {
			get {
				return _database.GetCollection("accountInvites");
			}
		}
		private MongoCollection<BsonDocument> Certificates {
			get {
				return _database.GetCollection("certificates");
			}
		}
		private MongoCollection<BsonDocument> EntityTypes {
			get {
				return _database.GetCollection("entityTypes");
			}
		}
		private MongoCollection<BsonDocument> Logs {
			get {
				return _database.GetCollection("logs");
			}
		}

		#endregion

	#region Private Utility Methods

		#region BSON to Row Converters

		#region Subscriptions

		/// <summary>
		/// The activity id comes from the caller because subscription documents are stored under
		/// their activity; only the subscription id and account id are read from the document.
		/// </summary>
		private ActivitySubscriptionRow getActivitySubscriptionRow(Guid activityId, BsonDocument document)
		{
			if (document == null)
				return null;
			return new ActivitySubscriptionRow(document["id"].AsGuid, activityId, document["accountId"].AsGuid);
		}

		#endregion
		#region Search

		/// <summary>
		/// The search filter id and phrase come from the nested "search" document while the feed
		/// filter id comes from the outer one; there is no null check, so a null document or a
		/// missing "search" field fails here.
		/// </summary>
		private SearchFeedFilterRow getSearchFeedFilterRow(BsonDocument feedFilterDoc)
		{
			// narrow the scope to the filter's actual search info
			BsonDocument doc = (BsonDocument)feedFilterDoc["search"];

			return new SearchFeedFilterRow(doc["searchFeedFilterId"].AsGuid, feedFilterDoc["feedFilterId"].AsGuid, doc["phrase"].AsString);
		}

		#endregion
		#region Accounts

		/// <summary>
		/// Always returns a list, empty when the document is null or has no "accountLinks"; each
		/// array element is cast to BsonDocument and converted with the same account id.
		/// </summary>
		private List<AccountLinkRow> getAccountLinkRows(Guid accountId, BsonDocument document)
		{
			List<AccountLinkRow> accountLinks = new List<AccountLinkRow>();

			if (document != null)
			{
				if (document.Contains("accountLinks"))
				{
					foreach (BsonValue linkValue in document["accountLinks"].AsBsonArray)
					{
						accountLinks.Add(getAccountLinkRow(accountId, (BsonDocument)linkValue));
					}
				}
			}

			return accountLinks;
		}

		#endregion
		#region Activities

		/// <summary>
		/// These array helpers return an empty sequence when the field is missing or null, so
		/// callers can enumerate without checks; OfType drops any element that is not a document,
		/// and the result is evaluated lazily over the live array.
		/// </summary>
		private IEnumerable<BsonDocument> getComments(BsonDocument parent)
		{
			// UX bugfix: sometimes doc is found and comments array does not exist
			if (parent.ContainsNotNull("comments"))
				return parent["comments"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		private IEnumerable<BsonDocument> getLikes(BsonDocument parent)
		{
			// UX bugfix: sometimes doc was found and likes array does not exist
			if (parent.ContainsNotNull("likes"))
				return parent["likes"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		/// <summary>
		/// The likes that stand: withdrawn likes keep their element with deleted set.
		/// </summary>
		private IEnumerable<BsonDocument> getStandingLikes(BsonDocument parent)
		{
			// Every like must carry a "deleted" field. Example: likes
			// [{deleted:false},{deleted:true}] yield just the first.
			return getLikes(parent).Where(x => !x["deleted"].AsBoolean);
		}

		private IEnumerable<BsonDocument> getAnswers(BsonDocument questionDoc)
		{
			// UX bugfix: sometimes doc was found and answers array does not exist
			if (questionDoc.ContainsNotNull("answers"))
				return questionDoc["answers"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		private IEnumerable<BsonDocument> getVotes(BsonDocument answerDoc)
		{
			// sometimes doc was found and votes array does not exist
			if (answerDoc.ContainsNotNull("votes"))
				return answerDoc["votes"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		private IEnumerable<BsonDocument> getHistory(BsonDocument parent)
		{
			// sometimes doc was found and history array does not exist
			if (parent.ContainsNotNull("history"))
				return parent["history"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		/// <summary>
		/// Searches a parent activity document and its children for activityId, in this order: the
		/// parent itself, its comments, likes, history, then each answer along with that answer's
		/// comments and likes. parentId is set to the activity id of the document that holds the
		/// match, so it is null for a top-level hit, the parent's id for its direct children, and
		/// the answer's id for children of an answer. Each SingleOrDefault throws if two children
		/// of one array share the id. The search goes no deeper than children of answers.
		/// </summary>
		private BsonDocument findChildActivityDoc(Guid activityId, BsonDocument parent, out Guid? parentId)
		{
			BsonDocument childDoc = null;
			parentId = null;

			// A match on the parent itself returns with parentId still null, which tells callers
			// the activity is top-level.
			if (parent["activityId"] == activityId)
				return parent;

			// check comments
			childDoc = getComments(parent)
				.SingleOrDefault(x => x["activityId"] == activityId);
			if (childDoc != null)
			{
				parentId = parent["activityId"].AsGuid;
				return childDoc;
			}

			// check likes
			childDoc = getLikes(parent)
				.SingleOrDefault(x => x["activityId"] == activityId);
			if (childDoc != null)
			{
				parentId = parent["activityId"].AsGuid;
				return childDoc;
			}
			
			// check history
			childDoc = getHistory(parent)
				.SingleOrDefault(x => x["activityId"] == activityId);
			if (childDoc != null)
			{
				parentId = parent["activityId"].AsGuid;
				return childDoc;
			}
			
			// check answers
			IEnumerable<BsonDocument> answerDocs = getAnswers(parent);
			// Answers are walked in order, and each one is checked along with its own comments and
			// likes before the next answer, so the first answer holding a match wins.
			foreach (BsonDocument answerDoc in answerDocs)
			{
				if (answerDoc["activityId"] == activityId)
				{
					parentId = parent["activityId"].AsGuid;
					return answerDoc;
				}

				// also check comments in answer
				childDoc = getComments(answerDoc)
					.SingleOrDefault(x => x["activityId"] == activityId);
				if (childDoc != null)
				{
					parentId = answerDoc["activityId"].AsGuid;
					return childDoc;
				}

				// also check likes in answer
				childDoc = getLikes(answerDoc)
					.SingleOrDefault(x => x["activityId"] == activityId);
				if (childDoc != null)
				{
					parentId = answerDoc["activityId"].AsGuid;
					return childDoc;
				}
			}

			return null;
		}

		#endregion
		#region Invitations

		/// <summary>
		/// Requires every field except "acceptedUtc"; the UserId comes from the "accountId" field.
		/// Each conversion makes two GetAccount calls, one for the invited user and one for the
		/// creator, so converting a list of invites costs two account lookups per invite.
		/// </summary>
		private InviteRow getInviteRow(BsonDocument document)
		{
			if (document == null)
				return null;

			Guid id = document["inviteId"].AsGuid;
			string emailAddress = document["emailAddress"].AsString;
			DateTime created = document["createdUtc"].AsDateTime;
			// A missing or null "acceptedUtc" gives null rather than an exception.
			DateTime? accepted = (!document.ContainsNotNull("acceptedUtc") ? (DateTime?)null : document["acceptedUtc"].AsNullableDateTime);
			bool isAccepted = document["accepted"].AsBoolean;
			Guid createdBy = document["createdBy"].AsGuid;
			Guid userId = document["accountId"].AsGuid;
			string key = document["key"].AsString;

			InviteRow inviteRow =  new InviteRow(id, emailAddress, created, accepted, isAccepted, createdBy, userId, key);
			inviteRow.User = GetAccount(inviteRow.UserId);
			inviteRow.CreatedBy = GetAccount(inviteRow.CreatedByAccountId);

			return inviteRow;
		}
		#endregion
		#region MailMessage

		/// <summary>
		/// Every field is required and read as stored, with no defaults; "isBodyHtml" must be a
		/// BSON boolean and the rest strings.
		/// </summary>
		private MailMessageRow getMailMessageRow(BsonDocument document)
		{
			if (document == null)
				return null;

			Guid mailMessageId = document["mailMessageId"].AsGuid;
			Boolean isBodyHtml = document["isBodyHtml"].AsBoolean;
			string fromAddress = document["fromAddress"].AsString;
			string fromDisplay = document["fromDisplay"].AsString;
			string toAddress = document["toAddress"].AsString;
			string toDisplay = document["toDisplay"].AsString;
			string extraHeaders = document["extraHeaders"].AsString;
			string subject = document["subject"].AsString;
			string body = document["body"].AsString;

			MailMessageRow mailMessage = new MailMessageRow(mailMessageId, isBodyHtml, fromAddress, fromDisplay, toAddress, toDisplay, extraHeaders, subject, body);

			return mailMessage;
		}

		#endregion
		#region Lists

		/// <summary>
		/// The list id is passed in because member documents are stored inside their list and do
		/// not carry it.
		/// </summary>
		private ListActivityMemberRow getListActivityMemberRow(BsonDocument doc, Guid listId)
		{
			if (doc == null)
				return null;

			Guid activityMemberId = doc["activityMemberId"].AsGuid;
			Guid activityId = doc["activityId"].AsGuid;
			return new ListActivityMemberRow(activityMemberId, listId, activityId);
		}

		#endregion
		#region Cdns

		/// <summary>
		/// All eight fields are required; a document missing any of them, or holding the wrong BSON
		/// type, fails the conversion.
		/// </summary>
		private CdnRow getCdnRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			Guid cdnId = doc["cdnId"].AsGuid;
			string name = doc["name"].AsString;
			string config = doc["config"].AsString;
			Guid createdBy = doc["createdBy"].AsGuid;
			DateTime postedUtc = doc["postedUtc"].AsDateTime;
			bool disabled = doc["disabled"].AsBoolean;
			bool forVideo = doc["forVideo"].AsBoolean;
			bool forDocument = doc["forDocument"].AsBoolean;

			CdnRow cdn = new CdnRow(cdnId, name, config, createdBy, postedUtc,
					disabled, forVideo, forDocument);

			return cdn;
		}

		#endregion
		#region Conversations
		/// <summary>
		/// Builds the summary of a conversation as seen by currentAccountId. Message count and
		/// last-message preview are set only when "directMessages" holds at least one message.
		/// Members are loaded through GetAccount, one lookup per member. ReadMessages is set only
		/// when the current account is among the members, and it stays 0 for a conversation with no
		/// messages because directMessageDocs starts as an empty list.
		/// </summary>
		private ConversationRow getConversationRow(Guid currentAccountId, BsonDocument doc)
		{
			if (doc == null)
				return null;

			IEnumerable<BsonDocument> directMessageDocs = new List<BsonDocument>();
			ConversationRow conversation = new ConversationRow()
			{
				Id = doc["conversationId"].AsGuid
			};

			// Fill out Last* fields.
			if(doc.ContainsNotNull("directMessages") && doc["directMessages"].AsBsonArray.Count > 0)
			{
				// We order it descending becuase we want the most recent.  Sequence is ascending as time passes.
				directMessageDocs = doc["directMessages"].AsBsonArray.OfType<BsonDocument>().OrderByDescending(x => x["sequence"].AsInt64);
				
				// Take the first because it has the highest sequence.
				BsonDocument lastMessage = directMessageDocs.First();

				// How many messages do I have in this conversation.
				conversation.TotalMessages = directMessageDocs.Count();

				// Populate the preview fields.
				conversation.LastMessageText = lastMessage["text"].AsString;
				// Example: messages with sequences 1, 2 and 3 sort as 3, 2, 1, so the preview uses
				// sequence 3 and TotalMessages is 3.
				conversation.LastMessagePostedUtc = lastMessage["postedUtc"].AsDateTime;
			}

			// Members is reset to an empty list before filling, so a conversation with no
			// "members" field still returns a non-null list.
			conversation.Members = new List<object>();
			// Members
			// Populate the conversation.Members field.
			if (doc.ContainsNotNull("members"))
			{
				// Non-document elements in "members" are skipped by OfType.
				foreach(BsonDocument memberDoc in doc["members"].AsBsonArray.OfType<BsonDocument>())
				{
					// A message counts as read when it was sent by the current account or its
					// sequence is at most that member's lastReadSequence. Example:
					// lastReadSequence 2 with messages 1 and 2 from others and 3 from the current
					// account gives ReadMessages 3.
					Guid id = memberDoc["accountId"].AsGuid;

					// For each member doc, grab the person they identify and add them to conversation.Members.
					conversation.Members.Add(GetAccount(id));

					// If the id is the current account.
					if(id == currentAccountId)
					{
						// I need to know what message sequence they last read.  ALL messages have a lower sequence than that are considered "read".
						// All messages from ME are considered read to me.

						conversation.ReadMessages = directMessageDocs
							.Count(x => x["from"].AsGuid == currentAccountId ||
										x["sequence"].AsInt64 <= memberDoc["lastReadSequence"].AsInt64);
					}
				}
			}

			return conversation;
		}
		#endregion
		#region Feeds

		/// <summary>
		/// The view type is stored as a BSON Int32 and passed through as a number.
		/// </summary>
		private FeedViewRow getFeedViewRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			return new FeedViewRow(doc["feedViewId"].AsGuid, doc["name"].AsString,
				doc["accountId"].AsGuid, doc["type"].AsInt32);
		}

		/// <summary>
		/// A member points at either a feed or a feed filter; "feedViewFeedId" is preferred when
		/// both are present, and a document with neither throws DatabaseException. "feedFilterId"
		/// and "feedId" are optional and become null when missing or null.
		/// </summary>
		private FeedViewMemberRow getFeedViewMemberRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			// figure out id type: either feedId or feedFilterId
			Guid id;
			if (doc.ContainsNotNull("feedViewFeedId"))
				id = doc["feedViewFeedId"].AsGuid;
			else if (doc.ContainsNotNull("feedViewFeedFilterId"))
				id = doc["feedViewFeedFilterId"].AsGuid;
			else
				throw new DatabaseException("FeedViewMember does not contain a recognized id.");

			return new FeedViewMemberRow(id,
				doc.ContainsNotNull("feedFilterId") ? doc["feedFilterId"].AsNullableGuid : null,
				doc.ContainsNotNull("feedId") ? doc["feedId"].AsNullableGuid : null,
				doc["feedViewId"].AsGuid);
		}

		#endregion
		#region Videos

		/// <summary>
		/// The length is taken from resultData, so the caller must pass the bytes. "cdnId" and
		/// "thumbnailImageId" may hold BSON null but must be present, while "cdnContentKey" may be
		/// missing.
		/// </summary>
		private VideoRow getVideoRow(BsonDocument doc, byte[] resultData)
		{
			return new VideoRow(doc["fileId"].AsGuid, doc["filename"].AsString,
				doc["contentType"].AsString, resultData.LongLength, doc["createdBy"].AsGuid,
				doc["postedUtc"].AsDateTime, doc["fileType"].AsString, resultData,
				doc["cdnId"].AsNullableGuid, doc.ContainsNotNull("cdnContentKey")? doc["cdnContentKey"].AsString : null, doc["deleted"].AsBoolean,
				doc["thumbnailImageId"].AsNullableGuid);
		}

		#endregion
		#region Invitations

		/// <summary>
		/// Every field except "acceptedUtc" is required; a missing or null acceptance time becomes
		/// null.
		/// </summary>
		private PageInviteRow getPageInviteRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			Guid id = doc["pageInviteId"].AsGuid;
			Guid accountId = doc["accountId"].AsGuid;
			Guid pageId = doc["pageId"].AsGuid;
			Guid createdByAccountId = doc["createdByAccountId"].AsGuid;
			DateTime createdUtc = doc["createdUtc"].AsDateTime;
			bool accepted = doc["accepted"].AsBoolean;
			DateTime? acceptedUtc = (!doc.ContainsNotNull("acceptedUtc") ? (DateTime?)null : doc["acceptedUtc"].AsNullableDateTime);

			return new PageInviteRow(id, accountId, pageId, createdByAccountId, createdUtc, accepted, acceptedUtc);
		}

		#endregion
		#region Hyperlinks

		/// <summary>
		/// "forced" defaults to false when it is missing or null; the suggested feed's id is read
		/// from "feedViewId".
		/// </summary>
		private SuggestedFeedRow getSuggestedFeedRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			return new SuggestedFeedRow(doc["feedViewId"].AsGuid, doc["name"].AsString,
				doc["groupId"].AsGuid, doc.ContainsNotNull("forced") ? doc["forced"].AsBoolean : false);
		}

		#endregion
		#region DomainSecurity

		/// <summary>
		/// Both subscription helpers return an empty sequence for a null account document or a
		/// missing or null array, so callers can enumerate without checks.
		/// </summary>
		private IEnumerable<BsonDocument> getAccountListSubscriptions(BsonDocument accountDoc)
		{
			if (accountDoc != null && accountDoc.ContainsNotNull("listSubscriptions"))
				return accountDoc["listSubscriptions"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		private IEnumerable<BsonDocument> getAccountSubscriptions(BsonDocument accountDoc)
		{
			if (accountDoc != null && accountDoc.ContainsNotNull("subscriptions"))
				return accountDoc["subscriptions"].AsBsonArray.OfType<BsonDocument>();

			return new List<BsonDocument>();
		}

		#endregion
		#region ActivityDeliveries

		/// <summary>
		/// The constructor takes the destination feed id first, ahead of the delivery id, unlike
		/// the order the fields are read in.
		/// </summary>
		private ActivityDeliveryRow getActivityDeliveryRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			Guid activityDeliveryId = doc["activityDeliveryId"].AsGuid;
			Guid activityId = doc["activityId"].AsGuid;
			Guid feedFilterId = doc["feedFilterId"].AsGuid;
			string feedFilterName = doc["feedFilterName"].AsString;
			Guid destinationFeedId = doc["destinationFeedId"].AsGuid;

			return new ActivityDeliveryRow(destinationFeedId, activityDeliveryId, activityId, feedFilterId, feedFilterName);
		}

		#endregion
		#region Certificates

		/// <summary>
		/// The certificate is read as raw BSON binary; "accountId" is optional and becomes null
		/// when missing or null.
		/// </summary>
		private X509CertificateRow getX509CertificateRow(BsonDocument doc)
		{
			if (doc == null)
				return null;

			Guid certificateId = doc["certificateId"].AsGuid;
			string thumbprint = doc["thumbprint"].AsString;
			byte[] certificate = doc["certificate"].AsByteArray;
			Guid? accountId = (!doc.ContainsNotNull("accountId") ? (Guid?)null : doc["accountId"].AsNullableGuid);

			return new X509CertificateRow(certificateId, thumbprint, certificate, accountId);
		}

		#endregion
		#region Files

		/// <summary>
		/// Fills a FileVersionRow with only the file id and its CDN location; both CDN fields are
		/// optional and become null when absent.
		/// </summary>
		private FileVersionRow getFileVersionCdnInfoRow(BsonDocument doc)
		{
			if(doc == null)
				return null;

			Guid fileId = doc["fileId"].AsGuid;
			Guid?cdnId = doc.ContainsNotNull("cdnId") ? doc["cdnId"].AsNullableGuid : null;
			string cdnContentKey = doc.ContainsNotNull("cdnContentKey") ? doc["cdnContentKey"].AsString : null;

			return new FileVersionRow(fileId, cdnId, cdnContentKey);
		}

		/// <summary>
		/// Content type and length come from the document while the bytes come from the caller;
		/// "dataLength" must be stored as Int64.
		/// </summary>
		private FileVersionRow getFileVersionPartRow(BsonDocument doc, byte[] data)
		{
			if(doc == null)
				return null;

			string contentType = doc["contentType"].AsString;
			long dataLength = doc["dataLength"].AsInt64;

			return new FileVersionRow(contentType, dataLength, data);
		}

		/// <summary>
		/// The buffer is sized to the length GridFS records for the file and filled with one Read
		/// call; the using block disposes the stream.
		/// </summary>
		private byte[] getData(MongoGridFSFileInfo info)
		{
			byte[] data = new byte[info.Length];

			using (MongoGridFSStream stream = new MongoGridFSStream(info, FileMode.Open, FileAccess.Read))
			{
				stream.Read(data, 0, (int)info.Length);
			}

			return data;
		}

		/// <summary>
		/// Returns null when the document is null or its GridFS entry cannot be found. With
		/// withData false the bytes stay null, but Length is still set from the GridFS info. The
		/// row is keyed by "fileDataId", and "createdBy" and "postedUtc" each fill two constructor
		/// slots.
		/// </summary>
		private FileVersionRow getFileVersionRow(BsonDocument fileDoc, bool withData)
		{
			if (fileDoc == null)
				return null;

			// get the file data
			MongoGridFSFileInfo dataInfo = GridFS.FindOneById(fileDoc["gridFSId"]);
			if (dataInfo == null)
				return null;

			byte[] fileData = null;
			if (withData)
			{
				fileData = getData(dataInfo);
			}
			
			Guid fileId = fileDoc["fileId"].AsGuid;
			// A missing or null "processingStatus" becomes 0 cast to FileProcessingStatusType.
			FileProcessingStatusType processingStatus = (FileProcessingStatusType)(fileDoc.ContainsNotNull("processingStatus") ? fileDoc["processingStatus"].AsInt32 : 0);
			string processingStatusText = fileDoc.ContainsNotNull("processingStatusText") ? fileDoc["processingStatusText"].AsString : null;
			string contentType = fileDoc["contentType"].AsString;
			Guid createdBy = fileDoc["createdBy"].AsGuid;
			Guid postedBy = fileDoc["createdBy"].AsGuid;
			DateTime postedUtc = fileDoc["postedUtc"].AsDateTime;
			string fileName = fileDoc["filename"].AsString;
			
			bool deleted = fileDoc["deleted"].AsBoolean;
			int version = fileDoc["version"].AsInt32;

			// make the file row
			return new FileVersionRow(fileDoc["fileDataId"].AsGuid, fileName, processingStatus, processingStatusText, contentType, createdBy, postedUtc, fileData, deleted, version, postedBy, postedUtc) { Length = dataInfo.Length };
		}

		/// <summary>
		/// Unlike getFileVersionRow, this always loads the full file bytes, and returns null if the
		/// GridFS entry is missing.
		/// </summary>
		private FileRow getFileRow(BsonDocument fileDoc)
		{
			if (fileDoc == null)
				return null;

			// get the file data
			MongoGridFSFileInfo dataInfo = GridFS.FindOneById(fileDoc["gridFSId"]);
			if (dataInfo == null)
				return null;

			byte[] fileData = getData(dataInfo);

			Guid fileId = fileDoc["fileId"].AsGuid;
			string filename = fileDoc["filename"].AsString;
			string contentType = fileDoc["contentType"].AsString;
			Guid postedBy = fileDoc["createdBy"].AsGuid;
			DateTime postedUtc = fileDoc["postedUtc"].AsDateTime;
			string url = optionalString(fileDoc, "url");
			bool deleted = fileDoc["deleted"].AsBoolean;

			// make the file row
			return new FileRow(fileId, filename, contentType, postedBy, postedUtc, fileData, url, deleted);
		}

		/// <summary>
		/// Example: with non-deleted versions 1, 2 and 3 the descending sort picks version 3; if
		/// only version 3 is marked deleted, version 2 is summarised instead.
		/// </summary>
		private FileSummary getFileSummary(Guid fileId)
		{
			// Deleted files are excluded here, so a deleted file gives null just like a missing
			// one. The newest version is the one summed up.
			BsonDocument fileDoc = Files.Find(Query.And(
				Query.EQ("deleted", false),
				Query.EQ("fileId", fileId))).SetSortOrder(SortBy.Descending("version")).FirstOrDefault();

			return getFileSummary(fileDoc);
		}


		/// <summary>
		/// The size comes from the GridFS entry rather than the document, and no bytes are read, so
		/// a summary is cheaper than a FileRow. It returns null when the GridFS entry is missing.
		/// </summary>
		private FileSummary getFileSummary(BsonDocument fileDoc)
		{
			if (fileDoc == null)
				return null;

			// get the file data
			MongoGridFSFileInfo dataInfo = GridFS.FindOneById(fileDoc["gridFSId"]);
			if (dataInfo == null)
				return null;

			Guid fileId = fileDoc["fileId"].AsGuid;
			string filename = fileDoc["filename"].AsString;
			string contentType = fileDoc["contentType"].AsString;
			Guid postedBy = fileDoc["createdBy"].AsGuid;
			DateTime postedUtc = fileDoc["postedUtc"].AsDateTime;
			long fileSize = dataInfo.Length;
			string url = optionalString(fileDoc, "url");
			
			// make the file row
			return new FileSummary(fileId, filename, contentType, postedBy, postedUtc, fileSize, url);
		}

		#endregion

		#endregion

		#region Query Helpers

		/// <summary>
		/// Builds a case-insensitive prefix match, not an equality test: Regex.Escape makes the
		/// phrase literal. Example: "a.b" becomes "^a\.b" and matches "A.B-c" but not "aXb".
		/// </summary>
		private QueryComplete getCaseInsensitiveQuery(string fieldName, string phrase)
		{
			string pattern = string.Format("^{0}", Regex.Escape(phrase));
			return Query.Matches(fieldName, new BsonRegularExpression(pattern, "i"));
		}

		/// <summary>
		/// The trailing ".*" does not change which values match, so this gives the same results as
		/// getCaseInsensitiveQuery.
		/// </summary>
		private QueryComplete getStartsWithQuery(string fieldName, string phrase)
		{
			string pattern = string.Format("^{0}.*", Regex.Escape(phrase));
			return Query.Matches(fieldName, new BsonRegularExpression(pattern, "i"));
		}

		/// <summary>
		/// Matches an account when its first name, last name or email address starts with the
		/// escaped phrase, case-insensitively. Example: "jo" matches a first name "John" or a last
		/// name "Jones".
		/// </summary>
		private QueryComplete getFindUserQuery(string phrase)
		{
			BsonRegularExpression regex = new BsonRegularExpression(string.Format("^{0}.*", Regex.Escape(phrase)), "i");
			return Query.Or(
					Query.Matches("firstName", regex),
					Query.Matches("lastName", regex),
					Query.Matches("emailAddress", regex));
		}

		#endregion

	#endregion
	}
}
