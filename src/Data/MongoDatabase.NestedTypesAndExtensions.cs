/*
 * Holds the seed data and small helpers that the MongoDatabase partial class draws on: fixed lists
 * of groups, badges, authentication providers, feeds, systems, scheduled tasks, clients, settings
 * and sequence counters, plus a default report date range. The lists are static readonly, so they
 * are built once when the type is first initialized and shared by every instance; editing a list
 * or one of its rows changes it for all. ActivityLocation joins a base path and a tail into dotted
 * field paths for queries and updates. The extension classes convert Guid and ObjectId sequences
 * to BsonArray, guard BsonDocument reads against missing or null fields, and tally per-id counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace Pulse.Data
{
    public partial class MongoDatabase : IDatabase
    {
        /// <summary>
        /// Names under which the three sequence counters are stored; defaultCounters below seeds
        /// one document for each name.
        /// </summary>
        private static class CounterNames
        {
            public static readonly string DirectMessage = "directMessageSequence";
            public static readonly string Activity = "activitySequence";
            public static readonly string Notification = "notificationSequence";
        }
        /// <summary>
        /// Pairs a base path for queries with one for updates, kept separately so the two may
        /// differ, and records an optional activity type; the base paths are fixed at construction.
        /// </summary>
        private class ActivityLocation
        {
            private string _queryBase { get; set; }
            private string _updateBase { get; set; }
            public ActivityTypes? Type { get; set; }

            /// <summary>
            /// Prefixes the tail with the query base and a dot, e.g. base "comments" and tail
            /// "text" give "comments.text"; a null or empty base returns the tail unchanged, so a
            /// top-level location needs no special case.
            /// </summary>
            public string Query(string queryTail)
            {
                if (string.IsNullOrEmpty(_queryBase))
                    return queryTail;
                return string.Format("{0}.{1}", _queryBase, queryTail);
            }

            /// <summary>
            /// Same joining rule as Query but with the update base, so a location can read from one
            /// path and write to another.
            /// </summary>
            public string Update(string updateTail)
            {
                if (string.IsNullOrEmpty(_updateBase))
                    return updateTail;
                return string.Format("{0}.{1}", _updateBase, updateTail);
            }

            public ActivityLocation(string queryBase, string updateBase, ActivityTypes? type)
            {
                _queryBase = queryBase;
                _updateBase = updateBase;
                Type = type;
            }
        }
        /// <summary>
        /// Built-in groups flagged as system, keyed by the fixed ids in DatabaseConstants.GroupIds.
        /// </summary>
        private static readonly List<GroupRow> defaultGroups = new List<GroupRow>()
        {
            new GroupRow(DatabaseConstants.GroupIds.AllUsers, "All Users", "Any person with access to Pulse", isSystem: true),
            new GroupRow(DatabaseConstants.GroupIds.Administrators, "Administrators", "Administrators of Pulse", isSystem: true),
            new GroupRow(DatabaseConstants.GroupIds.Customers, "Customers", "Customers", isSystem: true),
            new GroupRow(DatabaseConstants.GroupIds.Employees, "Employees", "Employees", isSystem: true)
        };
        /// <summary>
        /// The badges that AccountStore awards; their shown names come from the string resources.
        /// </summary>
        private static readonly List<BadgeRow> defaultBadges = new List<BadgeRow>()
        {
            new BadgeRow(Pulse.Badges.FirstFollowCount, "First Follow", "Followed someone for the first time"),
            new BadgeRow(Pulse.Badges.PostCount, "Prolific", "Posted 100 times"),
            new BadgeRow(Pulse.Badges.FollowsCount, "Networker", "Follows 100 people"),
            new BadgeRow(Pulse.Badges.FollowedCount, "Popular", "Followed by 100 people"),
            new BadgeRow(Pulse.Badges.LikedCount, "Well Liked", "Posts liked 100 times"),
            new BadgeRow(Pulse.Badges.CommentedCount, "Conversation Starter", "Posts commented on 100 times"),
            new BadgeRow(Pulse.Badges.VotedCount, "Trusted Voice", "Answers voted for 100 times")
        };
        /// <summary>
        /// The single built-in provider, whose description is held as a JSON string with a $type
        /// entry naming its description class.
        /// </summary>
        private static readonly List<AuthenticationProviderRow> defaultAuthProviders = new List<AuthenticationProviderRow>()
        {
            new AuthenticationProviderRow(DatabaseConstants.AuthenticationProviders.Builtin, "{'$type':'Pulse.BuiltinAuthenticationProviderDescription, Pulse','prefix':'','name':'Pulse Account','SupportsAccountSync':true}")
        };
        /// <summary>
        /// Seed feeds, both with Guid.Empty as their third argument; the second uses the same Guid
        /// as the worker row in defaultSystems.
        /// </summary>
        private static readonly List<FeedRow> defaultFeeds = new List<FeedRow>()
        {
            new FeedRow(DatabaseConstants.FeedIds.Searches, "Searches", Guid.Empty, DatabaseConstants.EntityTypes.Search),
            new FeedRow(new Guid("{3D0F6E2B-9A47-4C1E-B8D5-6F2A0C9E4B71}"), "Pulse Worker", Guid.Empty, DatabaseConstants.EntityTypes.System)
        };
        /// <summary>
        /// The worker's own account, which acts for scheduled tasks such as video transcoding.
        /// </summary>
        private static readonly List<SystemRow> defaultSystems = new List<SystemRow>()
        {
            new SystemRow(new Guid("{3D0F6E2B-9A47-4C1E-B8D5-6F2A0C9E4B71}"), DatabaseConstants.SystemIds.PulseWorker, DatabaseConstants.AccountIds.PulseWorker, "Pulse Worker", "Runs the scheduled tasks", DateTime.UtcNow, false)
        };
        /// <summary>
        /// One task for delivering pending activities whose TimeSpan argument is 10000 ms, that is
        /// 10 seconds; both DateTime.UtcNow values are taken once, when the type is initialized,
        /// not when the task is stored.
        /// </summary>
        private static readonly List<Nordetra.Scheduling.Data.Task> defaultScheduledTasks = new List<Nordetra.Scheduling.Data.Task>()
        {
            new Nordetra.Scheduling.Data.Task(DatabaseConstants.SystemScheduledTaskIds.DeliverPendingActivities, true, "Deliver Pending Activities", 11, DateTime.UtcNow, DateTime.UtcNow, TimeSpan.FromMilliseconds(10000), true, new Dictionary<string, Guid>())
        };
        /// <summary>
        /// Registered client applications, each with its own id, a second Guid string and a URL.
        /// </summary>
        private static readonly List<ClientRow> defaultClients = new List<ClientRow>()
        {
            new ClientRow(new Guid("{64C590C0-0D1A-41C2-8F56-44F83BBB7AAF}"), "Pulse Android Client", "{2AD95EEC-8AF6-4BAF-835F-DBDC6E626EB7}", "http://www.vendor.example/pulse/clients/android"),
            new ClientRow(new Guid("{D8B6ECEC-AEC9-49D9-9025-4B6658EEAB86}"), "Pulse Blackberry Client", "{725B1FD5-4543-4296-83FD-C0237A22817A}", "http://www.vendor.example/pulse/clients/blackberry"),
            new ClientRow(new Guid("{DA889A9F-368A-46B9-A097-E4693228D742}"), "Pulse iPhone Client", "{9C27FCAC-75BB-4690-9016-417ADBCFEFE9}", "http://www.vendor.example/pulse/clients/iphone"),
            new ClientRow(new Guid("{F04A19B9-7415-4A6E-A30D-229024192279}"), "Pulse Windows Mobile Client", "{D6B55573-76D3-4BCF-BAFA-7E1B4E34E902}", "http://www.vendor.example/pulse/clients/iphone"),
            new ClientRow(new Guid("{30E6DFA1-B5A3-4B2D-818A-22DA79898B3B}"), "Pulse SharePoint Client", "{07D2F1AC-50C5-4505-9E18-8B570DB216A3}", "http://www.vendor.example/pulse/clients/sharepoint"),
            new ClientRow(new Guid("{BD593163-5111-435B-BC06-5C48C67EEA7B}"), "Pulse Crm Client", "{1A8A41E2-9B39-4FF8-AA8B-A730926008E6}", "http://www.vendor.example/pulse/clients/crm"),
            new ClientRow(new Guid("{A69EB6CA-8253-4E2C-977A-28021E4F29B3}"), "Pulse Video Transcoder", "{A69EB6CA-8253-4E2C-977A-28021E4F29B3}", "http://www.vendor.example/pulse/clients/videotranscoder")
        };
        /// <summary>
        /// Every value is stored as a string, so the numbers and booleans here are text; rows built
        /// with only an id take whatever default SettingRow's constructor supplies, while
        /// WordFilter is set explicitly to the empty string.
        /// </summary>
        private static readonly List<SettingRow> defaultSettings = new List<SettingRow>()
        {
            new SettingRow(SettingId.ScheduledTaskRunCleanupFrequency, "86400000"),
            new SettingRow(SettingId.ScheduledTaskRunMaxAge, "7"),
            new SettingRow(SettingId.AuthenticationProviders),
            new SettingRow(SettingId.DomainSecurityProviders),
            new SettingRow(SettingId.SiteUrl, "http://localhost"),
            new SettingRow(SettingId.EnableClientAccess, "true"),
            new SettingRow(SettingId.SmtpHost),
            new SettingRow(SettingId.SmtpPort, "25"),
            new SettingRow(SettingId.SmtpEnableSsl, "false"),
            new SettingRow(SettingId.SmtpUsername),
            new SettingRow(SettingId.SmtpPassword),
            new SettingRow(SettingId.NotificationEmailConfig),
            new SettingRow(SettingId.IncomingMailType, "1"),
            new SettingRow(SettingId.IncomingMailHost),
            new SettingRow(SettingId.IncomingMailUsername),
            new SettingRow(SettingId.IncomingMailPassword),
            new SettingRow(SettingId.IncomingMailTaskFrequency, "0"),
            new SettingRow(SettingId.Pop3EnableSsl, "false"),
            new SettingRow(SettingId.EwsDomain),
            new SettingRow(SettingId.MessageArchiveTaskFrequency, "0"),
            new SettingRow(SettingId.MessageArchiveTaskMaxAge, "15552000"),
            new SettingRow(SettingId.SerialNumber),
            new SettingRow(SettingId.ActivationCode),
            new SettingRow(SettingId.PulseDatabaseVersion, "1.5.0.0"),
            new SettingRow(SettingId.ForceSsl, "false"),
            new SettingRow(SettingId.WindowsAutoLoginIPRanges),
            new SettingRow(SettingId.UserProfileUrl),
            new SettingRow(SettingId.HostSiteUrl),
            new SettingRow(SettingId.SsoUrl),
            new SettingRow(SettingId.AuthenticationKey),
            new SettingRow(SettingId.AuthenticationPrivateKey),
            new SettingRow(SettingId.WordFilter, ""),
            new SettingRow(SettingId.LyncApplicationName),
            new SettingRow(SettingId.SmtpUseCloudSettings, "false"),
            new SettingRow(SettingId.EnableVideoEncoding, "false"),
            new SettingRow(SettingId.EncodingOptions),
            new SettingRow(SettingId.TranscodingEngine, "Default"),
            new SettingRow(SettingId.EnableGpuEncoding, "false"),
            new SettingRow(SettingId.DefaultLaungage),
            new SettingRow(SettingId.SupportedLanguages),
            new SettingRow(SettingId.LogRetentionDays, "30")
        };
        /// <summary>
        /// One document per counter, with a name from CounterNames and a start value of 1; the 1L
        /// literal makes the stored value a 64-bit integer rather than a 32-bit one.
        /// </summary>
        private static readonly List<BsonDocument> defaultCounters = new List<BsonDocument>()
        {
            new BsonDocument
            {
                { "name", CounterNames.DirectMessage },
                { "value", 1L }
            },
            new BsonDocument
            {
                { "name", CounterNames.Activity },
                { "value", 1L }
            },
            new BsonDocument
            {
                { "name", CounterNames.Notification },
                { "value", 1L }
            }
        };
        /// <summary>
        /// Bounds of the default report range; both have DateTimeKind.Unspecified, unlike the
        /// UtcNow values above.
        /// </summary>
        private static readonly DateTime defaultReportStart = new DateTime(2010, 1, 1);
        private static readonly DateTime defaultReportEnd = new DateTime(2100, 12, 31);

        private enum PreviousRecentDirection
        {
            Previous,
            Recent
        }

        private enum QuestionQuery
        {
            None,
            Unanswered,
            Uncategorized,
            ByAccount,
            Followed
        }
    }

    internal static class BsonDocumentExtensions
    {
        /// <summary>
        /// True only when the field exists and is not BSON null; testing Contains first means the
        /// indexer is never reached for an absent name, so a missing field returns false instead of
        /// throwing.
        /// </summary>
        public static bool ContainsNotNull(this BsonDocument document, string name)
        {
            return document.Contains(name) && (!document[name].IsBsonNull);
        }
    }
    internal static class IEnumerableExtensions
    {
        /// <summary>
        /// Copies the Guids into a new BsonArray in enumeration order; an empty sequence gives an
        /// empty array.
        /// </summary>
        public static BsonArray ToBsonArray(this IEnumerable<Guid> guids)
        {
            BsonArray o = new BsonArray();
            foreach (Guid guid in guids)
                o.Add(guid);

            return o;
        }
        /// <summary>
        /// ObjectId counterpart of the Guid overload, with the same order and empty-input
        /// behaviour.
        /// </summary>
        public static BsonArray ToBsonArray(this IEnumerable<ObjectId> objIds)
        {
            BsonArray o = new BsonArray();
            foreach (ObjectId objId in objIds)
                o.Add(objId);

            return o;
        }
        /// <summary>
        /// Returns the largest selected value, or defaultValue when the source is empty, where Max
        /// alone would throw InvalidOperationException; e.g. values {3, 7} give 7, and no items
        /// with defaultValue 0 give 0. Count runs before Max, so a lazy source is enumerated twice.
        /// </summary>
        public static int MaxOrDefault<TSource>(this IEnumerable<TSource> source, Func<TSource, int> selector, int defaultValue)
        {
            int count = source.Count();
            if (count > 0)
                return source.Max(selector);
            return defaultValue;
        }
    }
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Tallies occurrences: an id seen for the first time is stored as 1 and each later call
        /// adds one, so three calls for the same id leave 3.
        /// </summary>
        public static void Increment(this Dictionary<Guid, int> dict, Guid id)
        {
            if (!dict.ContainsKey(id))
                dict[id] = 1;
            else
                dict[id] = dict[id]+1;
        }
    }
}
