/*
 * Keeps feed data in a key-value object cache backed by Couchbase and assembles a user's paged
 * activity stream from it. Each entry is keyed as a one-letter prefix, a colon and an id, and each
 * cached type writes and reads its own bytes: Guids as 16 raw bytes, deliveries as fixed 40-byte
 * records, and database rows through protobuf-net. GetSubscribedActivities ties the regions
 * together, reading subscriptions, then each feed's deliveries, then their domain securities and
 * the user's groups, then the activity rows. The list getters throw KeyNotFoundException on a
 * cache miss, so the matching Set or Add must have run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Pulse.Caching;
using Pulse.Data;
using ProtoBuf;

namespace Pulse
{
    /// <summary>
    /// Points a feed at one activity; Sequence orders deliveries across feeds and DomainSecurityId
    /// names the security entry that decides who may view it.
    /// </summary>
    public class CachedActivityDelivery
    {
        public CachedActivityDelivery() { }
        public CachedActivityDelivery(Guid activity, long sequence)
        {
            this.Activity = activity;
            this.Sequence = sequence;
        }

        public Guid Activity { get; set; }
        public Int64 Sequence { get; set; }
        public Guid DomainSecurityId { get; set; }
    }
    
    public class PulseCache
    {
        /// <summary>
        /// Key prefixes are case-sensitive, so S for domain security and s for subscriptions are
        /// separate keys.
        /// </summary>
        const String KActivities = "a";
        const String KDeliveries = "d";
        const String KActivityChilden = "c";
        const String KSubscriptions = "s";
        const String KFeeds = "f";
        const String KUserGroups = "g";
        const String KDomainSecurity = "S";
        const int Ttl = 0;
        /// <summary>
        /// Passed to Append for feed deliveries, where subscription and child appends pass -1.
        /// </summary>
        const int MaxFeedDeliveries = 100;
        
        private ObjectCache _objectCache;

        public PulseCache()
        {
            _objectCache = new ObjectCache(new CouchbaseKeyValueCache());
        }
        
        /// <summary>
        /// The value is turned into text by string concatenation, so a Guid id gives a key such as
        /// a: followed by its 36-character hyphenated form.
        /// </summary>
        private string createKey(string prefix, object value)
        {
            return prefix + ":" + value;
        }

        #region Groups

        public void SetUserGroups(Account account, Guid[] groupIds)
        {
            _objectCache.Set(createKey(KUserGroups, account.Id),
                groupIds.Select(x => new CachableGuid(x)), Ttl);
        }

        public IEnumerable<Guid> GetUserGroups(Account account)
        {
            return _objectCache.ListGet<CachableGuid>(createKey(KUserGroups, account.Id)).Select(x => x.Value);
        }
        
        /// <summary>
        /// Stores one Guid as its 16-byte ToByteArray form; ReadBytes rebuilds it with the matching
        /// Guid constructor, so the two must stay in step.
        /// </summary>
        public class CachableGuid : IObjectCacheable
        {
            public CachableGuid() { }
            public CachableGuid(Guid value)
            {
                this.Value = value;
            }

            public Guid Value { get; set; }

            public void ReadBytes(Stream s)
            {
                var guid = new byte[16];
                s.Read(guid, 0, guid.Length);
                this.Value = new Guid(guid);
            }

            public void WriteBytes(Stream s)
            {
                var guid = this.Value.ToByteArray();
                s.Write(guid, 0, guid.Length);
            }
        }
        #endregion

        #region DomainSecurity

        public void SetDomainSecurity(CachedDomainSecurity domainSecurity)
        {
            _objectCache.Set(createKey(KDomainSecurity, domainSecurity.Value.Id), domainSecurity, Ttl);
        }

        /// <summary>
        /// Builds one domain-security key per id and fetches them all in a single multi-get.
        /// </summary>
        public IEnumerable<CachedDomainSecurity> MultiGetDomainSecurity(Guid[] id)
        {
            return _objectCache.MultiGet<CachedDomainSecurity>(
                id.Select(x => createKey(KDomainSecurity, x)).ToArray());
        }

        /// <summary>
        /// Holds a DomainSecurityRow serialized with protobuf-net; SetDomainSecurity keys it by
        /// Value.Id, so Value must be set before caching.
        /// </summary>
        public class CachedDomainSecurity : IObjectCacheable
        {
            public DomainSecurityRow Value;

            internal bool HasAccess(Dictionary<Guid, Guid> groups, Account account)
            {
                return true;
            }
            
            public void ReadBytes(Stream s)
            {
                this.Value = Serializer.Deserialize<DomainSecurityRow>(s);
            }

            public void WriteBytes(Stream s)
            {
                Serializer.Serialize(s, this.Value);
            }
        }
        #endregion

        #region FeedDeliveries

        /// <summary>
        /// Builds fresh delivery objects from the three fields of each source item and stores the
        /// whole list under the feed's delivery key.
        /// </summary>
        public void SetFeedDeliveries(IFeedFilter feed, IEnumerable<CachedActivityDelivery> source)
        {
            var key = createKey(KDeliveries, feed.FeedFilterId);
            var deliveries = new List<CachableDelivery>();
            foreach (var x in source)
            {
                deliveries.Add(new CachableDelivery(new CachedActivityDelivery()
                {
                    Activity= x.Activity, 
                    Sequence = x.Sequence,
                    DomainSecurityId = x.DomainSecurityId,
                }));
            }
            _objectCache.Add(key,deliveries, Ttl);
        }

        public void AppendFeedDelivery(IFeedFilter feed, CachedActivityDelivery delivery)
        {
            var key = createKey(KDeliveries, feed.FeedFilterId);
            _objectCache.Append(key, new CachableDelivery(delivery), MaxFeedDeliveries);
        }

        /// <summary>
        /// Appends a delivery without a domain security; DomainSecurityId keeps its default value.
        /// </summary>
        public void AppendFeedDelivery(IFeedFilter feed, Guid activityId, Int64 sequence)
        {
            AppendFeedDelivery(feed, new CachedActivityDelivery() {
                Activity = activityId, 
                Sequence = sequence
            });
        }

        /// <summary>
        /// A null list is treated as a miss and raised as KeyNotFoundException; otherwise the
        /// wrapped deliveries are unwrapped into an array.
        /// </summary>
        public CachedActivityDelivery[] GetFeedDeliveries(IFeedFilter feed)
        {
            var key = createKey(KDeliveries, feed.FeedFilterId);
            var listResult = _objectCache.ListGet<CachableDelivery>(key);
            if (listResult == null)
            {
                throw new KeyNotFoundException();
            }
            return listResult.Select(x => x.Value).ToArray();
        }

        public class CachableDelivery: IObjectCacheable
        {
            public CachableDelivery() {}
            public CachableDelivery(CachedActivityDelivery delivery)
            {
                this.Value = delivery;
            }

            public CachedActivityDelivery Value { get; set; }

            /// <summary>
            /// Record layout: 16 bytes of Activity Guid, then 8 bytes of Sequence in BitConverter's
            /// native byte order, then 16 bytes of DomainSecurityId, 40 bytes in all.
            /// </summary>
            public void ReadBytes(Stream s)
            {
                var activityBytes = new byte[16];
                s.Read(activityBytes, 0, activityBytes.Length);

                var sequenceBytes = new byte[8];
                s.Read(sequenceBytes, 0, sequenceBytes.Length);

                var securityBytes = new byte[16];
                s.Read(securityBytes, 0, securityBytes.Length);

                this.Value = new CachedActivityDelivery()
                {
                    Activity = new Guid(activityBytes),
                    Sequence = BitConverter.ToInt64(sequenceBytes, 0),
                    DomainSecurityId = new Guid(securityBytes),
                };
            }

            /// <summary>
            /// Writes the fields in the same order and widths ReadBytes expects; changing either
            /// side alone breaks every cached record.
            /// </summary>
            public void WriteBytes(Stream s)
            {
                var bytes = this.Value.Activity.ToByteArray();
                s.Write(bytes, 0, bytes.Length);

                bytes = BitConverter.GetBytes(this.Value.Sequence);
                s.Write(bytes, 0, bytes.Length);

                bytes = this.Value.DomainSecurityId.ToByteArray();
                s.Write(bytes, 0, bytes.Length);
            }
        }
        #endregion

        #region AccountSubscriptions

        public void SetAccountSubscriptions(Account account, Guid[] subscriptions)
        {
            var key = createKey(KSubscriptions, account.Id);
            // Stores the subscribed feed ids, which GetSubscribedActivities later turns into the
            // delivery keys it fetches.
            _objectCache.Add(key, subscriptions.Select(x => new CachableGuid(x)), Ttl);
        }

        public void AppendAccountSubscription(Account account, Guid feedId)
        {
            var key = createKey(KSubscriptions, account.Id);
            _objectCache.Append(key, new CachableGuid(feedId), -1);
        }

        public Guid[] GetAccountSubscriptions(Account account)
        {
            var key = createKey(KSubscriptions, account.Id);
            var listResult = _objectCache.ListGet<CachableGuid>(key);
            if (listResult == null)
            {
                throw new KeyNotFoundException();
            }
            return listResult.Select(x => x.Value).ToArray();
        }
        #endregion

        #region ActivityChildren
        public void SetActivityChildren(Guid activityId, Guid[] childIds)
        {
            var key = createKey(KActivityChilden, activityId);
            _objectCache.Add(key, childIds.Select(x => new CachableGuid(x)), Ttl);
        }

        public void AppendActivityChild(Guid activityId, Guid child)
        {
            var key = createKey(KActivityChilden, activityId);
            _objectCache.Append(key, new CachableGuid(child), -1);
        }

        public Guid[] GetActivityChildren(Guid activityId)
        {
            var key = createKey(KActivityChilden, activityId);
            var listResult = _objectCache.ListGet<CachableGuid>(key);
            if (listResult == null)
            {
                throw new KeyNotFoundException();
            }
            return listResult.Select(x => x.Value).ToArray();
        }
        #endregion

        #region Activities
        public void SetActivityData(ActivityRow data)
        {
            var key = createKey(KActivities, data.Id);
            _objectCache.Set(key, new CachableActivityRow(data), Ttl);
        }

        /// <summary>
        /// A missing activity raises KeyNotFoundException rather than returning null.
        /// </summary>
        public ActivityRow GetActivityData(Guid activityId)
        {
            var key = createKey(KActivities, activityId);
            var result = _objectCache.Get<CachableActivityRow>(key);
            if (result == null)
            {
                throw new KeyNotFoundException();
            }
            return result.Value;
        }

        /// <summary>
        /// Holds an ActivityRow serialized with protobuf-net.
        /// </summary>
        public class CachableActivityRow : IObjectCacheable
        {
            public CachableActivityRow() { }
            public CachableActivityRow(ActivityRow value)
            {
                Value = value;
            }
            public ActivityRow Value { get; set; }

            public void ReadBytes(Stream s)
            {
                this.Value = Serializer.Deserialize<ActivityRow>(s);
            }

            public void WriteBytes(Stream s)
            {
                Serializer.Serialize(s, this.Value);
            }
        }
        #endregion

        /// <summary>
        /// Builds one page of a user's stream. It throws KeyNotFoundException if the user's
        /// subscriptions are not cached, merges the deliveries of every subscribed feed, keeps
        /// those whose domain security passes CanAccess at Viewer level for the user's groups and
        /// id, sorts them by Sequence from highest, pages them, and returns the non-deleted
        /// activity rows. page is 0 based: page 2 with pageSize 20 skips 40 deliveries and takes up
        /// to 20.
        /// </summary>
        public ActivityRow[] GetSubscribedActivities(Account account, int page, int pageSize)
        {
            var feedIds = GetAccountSubscriptions(account);

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var deliveries = _objectCache.MultiListGet<CachableDelivery>(
                feedIds.Select(x => createKey(KDeliveries, x)).ToArray());

            // Collects each distinct domain security id across all feeds so each is fetched once;
            // ToDictionary below throws on a repeated Id.
            var dsecKeys = deliveries
                .SelectMany(x => x)
                .Select(x => x.Value.DomainSecurityId)
                .Distinct()
                .ToArray();

            var domainSecurities = MultiGetDomainSecurity(dsecKeys).Select(x => x.Value);
            var distinctDomainSecurities = domainSecurities.ToDictionary(x => x.Id);
            var userGroups = GetUserGroups(account);

            // Only deliveries whose domain security id lands in this set survive the filter below.
            var dsecWithPermission = new HashSet<Guid>(distinctDomainSecurities.Keys
                .Where(x => DomainSecurity.CreateFrom(distinctDomainSecurities[x])
                    .CanAccess(AccessLevel.Viewer, userGroups, account.Id)));

            stopwatch.Stop();
            Trace.WriteLine("fetching deliveries" + stopwatch.ElapsedMilliseconds);
            stopwatch.Reset();
            stopwatch.Start();

            // This query is deferred: sorting and paging run when the activity fetch below
            // enumerates it, so the time traced for sorting covers only building the query.
            var sortedDeliveries = deliveries.SelectMany(x => x)
                .Where(x => dsecWithPermission.Contains(x.Value.DomainSecurityId))
                .OrderByDescending(y => y.Value.Sequence)
                .Skip(page * pageSize)
                .Take(pageSize);

            stopwatch.Stop();
            Trace.WriteLine("sorting deliveries" + stopwatch.ElapsedMilliseconds);
            stopwatch.Reset();
            stopwatch.Start();

            // Deleted rows are dropped after paging, so a page can hold fewer than pageSize
            // activities.
            var activities = _objectCache.MultiGet<CachableActivityRow>(sortedDeliveries
                .Select(x => createKey(KActivities, x.Value.Activity)).ToArray())
                .Select(y => y.Value)
                .Where(x => ! x.Deleted).ToArray();

            stopwatch.Stop();
            Trace.WriteLine("fetching activities " + stopwatch.ElapsedMilliseconds);
            return activities;
        }
    }
}
