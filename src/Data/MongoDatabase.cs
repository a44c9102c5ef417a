using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Nordetra.Data;
using Nordetra.Scheduling.Data;
using System.Text.RegularExpressions;

namespace Pulse.Data
{
	/// <summary>
	/// Represents a MongoDB implementation of the IDatabase interface
	/// </summary>
	public partial class MongoDatabase : IDatabase
	{
		private MongoServer _server = null;
		private MongoDB.Driver.MongoDatabase _database = null;
		/// <summary>
		/// Built from the same connection string as the main database; CreateDatabase writes the
		/// default scheduled tasks through it.
		/// </summary>
		private ISchedulingDatabase _schedulingDatabase;

		/// <summary>
		/// Get the value of a counter and increment it
		/// </summary>
		/// <param name="counterName">Name of counter</param>
		/// <returns>Value of the current counter</returns>
		private long counter(string counterName)
		{
			// The final true returns the document after the increment, so a stored value of 5
			// becomes 6 and 6 is returned; no new counter document is inserted, so the name must
			// already exist, as the counters seeded by CreateDatabase do.
			FindAndModifyResult result = Counters.FindAndModify(Query.EQ("name", counterName), SortBy.Ascending("name"), Update.Inc("value", 1L), true);
			// A failed command is reported as ItemNotFoundException.
			if (!result.Ok) throw new ItemNotFoundException();
			return result.ModifiedDocument["value"].AsInt64;
		}

		/// <summary>
		/// Create a Pulse database from a connection string.
		/// </summary>
		/// <param name="connectionString">Database connection string.</param>
		public static void CreateDatabase(string connectionString)
		{
			MongoServer server = MongoServer.Create(connectionString);
			server.Connect();
			string name = GetDatabase(connectionString);
			// Refuses to seed over an existing database, so a second call with the same connection
			// string throws instead of adding duplicate defaults.
			if (server.DatabaseExists(name))
				throw new DatabaseException(string.Format("Database '{0}' already exists.", name));


			// Seeding goes through a full instance, so defaults are written by the same create
			// paths as normal data, except counters, which are inserted raw.
			MongoDatabase db = new MongoDatabase(connectionString);
			foreach (GroupRow r in defaultGroups) db.CreateGroup(r);
			foreach (SettingRow r in defaultSettings) db.CreateSetting(r);
			foreach (BadgeRow r in defaultBadges) db.CreateBadge(r);
			foreach (AuthenticationProviderRow r in defaultAuthProviders) db.CreateAuthenticationProvider(r.Id, r.Settings);
			foreach (FeedRow r in defaultFeeds) db.CreateFeed(r);
			foreach (SystemRow r in defaultSystems) db.CreateSystem(r);
			foreach (Nordetra.Scheduling.Data.Task t in defaultScheduledTasks) db._schedulingDatabase.CreateScheduledTask(t);
			db.Counters.InsertBatch(defaultCounters);
			foreach (ClientRow r in defaultClients) db.CreateClient(r);

			// The index is built after seeding, so default groups are inserted before uniqueness
			// is enforced; later inserts of a duplicate group name are rejected by MongoDB.
			MongoDB.Driver.MongoDatabase database = server.GetDatabase(name);
			{ 
				MongoCollection<BsonDocument> collection = database.GetCollection("groups");
				collection.CreateIndex(IndexKeys.Ascending("name"), IndexOptions.SetUnique(true));
			}

		}

		/// <summary>
		/// Determines whether a specified database exists.
		/// </summary>
		/// <param name="connectionString">Connection string of database.</param>
		/// <returns>True if database exists, false otherwise.</returns>
		public static bool Exists(string connectionString)
		{
			// Only MongoException, including a failed connect, is turned into false; any other
			// exception reaches the caller.
			try
			{
				MongoServer server = MongoServer.Create(connectionString);
				server.Connect();
				return server.GetDatabaseNames().Contains(GetDatabase(connectionString));
			}
			catch (MongoException)
			{
				return false;
			}

		}

		/// <summary>
		/// Delete an existing Pulse database.
		/// </summary>
		/// <param name="connectionString">Database connection string.</param>
		public static void DeleteDatabase(string connectionString)
		{
			MongoServer server = MongoServer.Create(connectionString);
			server.Connect();
			// Drops the whole database named in the connection string, not only the collections
			// this class uses.
			server.DropDatabase(GetDatabase(connectionString));
		}

		/// <summary>
		/// Get the database name from a connection string.
		/// </summary>
		/// <param name="connectionString">Connection string from which to get the database name.</param>
		/// <returns>Database name that was parsed from the connection string.</returns>
		public static string GetDatabase(string connectionString)
		{
			Regex regex = new Regex(@"mongodb://([^/]*)/([^\?]*)\??.*");
			Match match = regex.Match(connectionString);
			string db = match.Groups[2].Value;
			return db;
		}

		#region Object Tree Expansion

		/// <summary>
		/// Pairs a dotted path to embedded activities with the same path carrying the $ positional
		/// operator after each array, plus the activity type found there; nested answer comments
		/// and likes need two $ markers. The first entry has empty paths and no type.
		/// </summary>
		private ActivityLocation[] activityLocations = new ActivityLocation[]
		{
			new ActivityLocation("", "", null),
			new ActivityLocation("comments", "comments.$", ActivityTypes.Comment),
			new ActivityLocation("likes", "likes.$", ActivityTypes.Like),
			new ActivityLocation("answers", "answers.$", ActivityTypes.Answer),
			new ActivityLocation("answers.comments", "answers.$.comments.$", ActivityTypes.Comment),
			new ActivityLocation("answers.likes", "answers.$.likes.$", ActivityTypes.Like),
			new ActivityLocation("history", "history.$", ActivityTypes.History),
		};

		#endregion

		//***************************************************************************************************************************
		// Helper Methods
		//***************************************************************************************************************************

		internal MongoDatabase(string connectionString)
		{
			// Connects eagerly, so constructing an instance fails if the server cannot be reached.
			_server = MongoServer.Create(connectionString);
			_server.Connect();
			string database = GetDatabase(connectionString);
			if (database == null) throw new ArgumentException("MongoDb connection string must contain a database");
			_database = _server.GetDatabase(database);
			_schedulingDatabase = SchedulingDatabaseFactory.Create(connectionString);
		}

		/// <summary>
		/// The referenced activity id comes from the caller, while the row's own id is the embedded
		/// document's activityId; missing or null text and sourceId become null.
		/// </summary>
		private MessageQueryActivityCommentRow getMessageQueryActivityCommentRow(Guid referencedActivityId, BsonDocument document)
		{
			Guid destinationFeedFilterId = document["destinationFeedFilterId"].AsGuid;
			BsonDocument feed = getFeedByFeedFilterId(destinationFeedFilterId);
			return new MessageQueryActivityCommentRow(feed["feedId"].AsGuid,
				destinationFeedFilterId,
				feed["name"].AsString,
				document["activityId"].AsGuid,
				referencedActivityId,
				document.ContainsNotNull("text") ? document["text"].AsString : null,
				document["createdBy"].AsGuid,
				document.ContainsNotNull("sourceId") ? document["sourceId"].AsString : null,
				document["postedUtc"].AsDateTime,
				document["sequence"].AsInt64,
				GetAccount(document["createdBy"].AsGuid, null));

		}

		/// <summary>
		/// Same mapping as the comment row, without text.
		/// </summary>
		private MessageQueryActivityLikeRow getMessageQueryActivityLikeRow(Guid referencedActivityId, BsonDocument document)
		{
			Guid destinationFeedFilterId = document["destinationFeedFilterId"].AsGuid;
			BsonDocument feed = getFeedByFeedFilterId(destinationFeedFilterId);
			return new MessageQueryActivityLikeRow(feed["feedId"].AsGuid,
				destinationFeedFilterId,
				feed["name"].AsString,
				document["activityId"].AsGuid,
				referencedActivityId,
				document["createdBy"].AsGuid,
				document.ContainsNotNull("sourceId") ? document["sourceId"].AsString : null,
				document["postedUtc"].AsDateTime,
				document["sequence"].AsInt64,
				GetAccount(document["createdBy"].AsGuid, null));
		}

		/// <summary>
		/// The activity id fills both the id and the referenced id, since a question refers to
		/// itself; counts and the liked and followed flags are computed from its embedded arrays.
		/// </summary>
		private MessageQueryActivityQuestionRow getMessageQueryQuestionRow(BsonDocument document)
		{
			Guid destinationFeedFilterId = document["destinationFeedFilterId"].AsGuid;
			BsonDocument feed = getFeedByFeedFilterId(destinationFeedFilterId);
			return new MessageQueryActivityQuestionRow(feed["feedId"].AsGuid,
				destinationFeedFilterId,
				feed["name"].AsString,
				document["activityId"].AsGuid,
				document["activityId"].AsGuid,
				document["text"].AsString,
				document.ContainsNotNull("html") ? document["html"].AsString : null,
				document["createdBy"].AsGuid,
				document.ContainsNotNull("sourceId") ? document["sourceId"].AsString : null,
				document["postedUtc"].AsDateTime,
				document["sequence"].AsInt64,
				getMessageLikeCount(document),
				getMessageCommentCount(document),
				getMessageAnswerCount(document),
				getLikedByCurrentAccount(document),
				getFollowedByCurrentAccount(document),
				GetAccount(document["createdBy"].AsGuid, null),
				getActivityLists(document["activityId"].AsGuid),
				false);
		}

		/// <summary>
		/// Accepts null and returns null; unlike the question row it reads no sourceId and no
		/// current-account flags, so it does not touch the security context.
		/// </summary>
		private QuestionActivitySummaryRow getQuestionActivitySummaryRow(BsonDocument document)
		{
			if (document == null) return null;
			Guid destinationFeedFilterId = document["destinationFeedFilterId"].AsGuid;
			BsonDocument feed = getFeedByFeedFilterId(destinationFeedFilterId);

			return new QuestionActivitySummaryRow(feed["feedId"].AsGuid,
				destinationFeedFilterId,
				feed["name"].AsString,
				document["activityId"].AsGuid,
				document["activityId"].AsGuid,
				document["text"].AsString,
				document.ContainsNotNull("html") ? document["html"].AsString : null,
				document["createdBy"].AsGuid,
				document["postedUtc"].AsDateTime,
				document["sequence"].AsInt64,
				getMessageLikeCount(document),
				getMessageCommentCount(document),
				getMessageAnswerCount(document),
				GetAccount(document["createdBy"].AsGuid, null),
				getActivityLists(document["activityId"].AsGuid));
		}

		private List<ListRow> getActivityLists(Guid activityId)
		{
			// Matches every list whose activities array holds an element with this id, each mapped
			// through getListRow.
			return Lists.Find(Query.EQ("activities.activityId", activityId)).Select(x => getListRow(x)).ToList();
		}


		private int getMessageLikeCount(BsonDocument document)
		{
			// Only likes with a non-null deleted flag set to false count; for likes
			// [{deleted:false},{deleted:true},{}] the result is 1, because an entry without the
			// flag is skipped.
			if (document.ContainsNotNull("likes")) return document["likes"].AsBsonArray.OfType<BsonDocument>().Count(x => x.ContainsNotNull("deleted") && !x["deleted"].AsBoolean);
			return 0;
		}

		private bool getLikedByCurrentAccount(BsonDocument document)
		{
			// Uses the same live-like filter as the count, and is true when at least one such like
			// was created by the current account.
			if (document.ContainsNotNull("likes")) return document["likes"].AsBsonArray.OfType<BsonDocument>().Count(x => x.ContainsNotNull("deleted") && !x["deleted"].AsBoolean && x.ContainsNotNull("createdBy") && x["createdBy"] == PulseContext.Current.SecurityContext.Account.Id) > 0;
			return false;
		}


		private bool getFollowedByCurrentAccount(BsonDocument document)
		{
			// The subscriptions array holds account ids directly, so membership is a plain value
			// comparison.
			return document.ContainsNotNull("subscriptions") && document["subscriptions"].AsBsonArray.Contains(PulseContext.Current.SecurityContext.Account.Id);
		}

		private int getCurrentAccountVote(BsonDocument answerDoc)
		{
			if (answerDoc.ContainsNotNull("votes"))
			{
				// Takes the first vote by the current account; 0 is returned when there are no
				// votes, no such entry, or the entry lacks a vote value.
				BsonDocument myVote = answerDoc["votes"].AsBsonArray.OfType<BsonDocument>().FirstOrDefault(x => x.ContainsNotNull("createdBy") && x["createdBy"].AsGuid == PulseContext.Current.SecurityContext.Account.Id);
				if (myVote != null && myVote.ContainsNotNull("vote")) return myVote["vote"].AsInt32;
			}
			return 0;
		}
	}
}
