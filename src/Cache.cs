/*
 * In-memory map from keys to values in which reads that find a missing, invalidated or expired
 * entry throw KeyNotFoundException and count a miss. Every operation on the entries holds a lock
 * on the dictionary. The mode decides two things: when a read treats an entry as expired, and
 * which entries Set evicts once the count reaches MaxSize (fewest hits, earliest sliding deadline
 * or earliest absolute deadline). Remove only flags an entry invalid; the entry stays in the
 * dictionary until it is evicted or overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Pulse;

namespace Pulse
{
    /// <summary>
    /// A cache with different modes and speeds.
    /// </summary>
    /// <typeparam name="K">Represents the type of the keys to store in the cache.</typeparam>
    /// <typeparam name="V">Represents the type of the values to store in the cache.</typeparam>
    public class Cache<K,V>
    {
        /// <summary>
        /// Per-key record. LastAccessed moves on each successful read, while Added and
        /// TimeTillExpiration are fixed at creation; together they give the sliding and absolute
        /// deadlines.
        /// </summary>
        class CacheEntry
        {
            V _value;
            volatile bool _invalid;

            public CacheEntry(V value, DateTime lastAccessed, TimeSpan timeTillExpiration)
            {
                Value = value;
                LastAccessed = lastAccessed;
                TimeTillExpiration = timeTillExpiration;

                Added = DateTime.UtcNow;
            }

            public V Value 
            { 
                get { return _value; } 
                set { _value = value; } 
            }

            public DateTime LastAccessed { get; set; }
            public TimeSpan TimeTillExpiration { get; private set; }
            public DateTime Added { get; private set; }
            /// <summary>
            /// A public field rather than a property, so Interlocked.Increment can take it by ref.
            /// </summary>
            public long Hits;

            public bool Invalid 
            {
                get { return _invalid; }
                set { _invalid = value; }
            }
        }
        
        CacheMode _mode;
        long _hits;
        long _misses;

        IDictionary<K,CacheEntry> _entries = new Dictionary<K,CacheEntry>();

        /// <summary>
        /// Capacity used when a constructor is not given maxSize.
        /// </summary>
        int _maxSize = 10000;

        public Cache() { }

        public Cache(CacheMode mode, int maxSize)
        {
            _mode = mode;
            _maxSize = maxSize;
        }

        public Cache(CacheMode mode)
        {
            _mode = mode;
        }

        public Cache(int maxSize)
        {
            _maxSize = maxSize;
        }

        public int MaxSize
        {
            get { return _maxSize; }
        }

        public int Size
        {
            get { return _entries.Count; }
        }

        public CacheMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        /// <summary>
        /// Eviction runs before the write, even when the key already exists. It removes max(1,
        /// MaxSize / 10) entries: 1000 for the default 10000, and 1 for a MaxSize of 5. Updating an
        /// existing key replaces the value and clears Invalid but keeps its LastAccessed, Added,
        /// hit count and original lifetime, so a new timeTillExpiration applies only to a new key.
        /// </summary>
        public void Set(K key, V value, TimeSpan timeTillExpiration)
        {
            lock (_entries)
            {
                // Purge entries if the cache is full
                if (_entries.Count >= MaxSize)
                {
                    switch (_mode)
                    {
                        case CacheMode.Lru:
                            // Removing inside this loop is allowed because OrderBy buffers every
                            // entry before yielding the first one. Lru mode drops the entries
                            // with the fewest hits first.
                            foreach (var item in _entries
                                .OrderBy(x => x.Value.Hits)
                                .Take(Math.Max(1, MaxSize / 10)))
                            {
                                _entries.Remove(item.Key);
                            }
                            break;

                        // Evicts first the entries whose LastAccessed plus lifetime is earliest,
                        // meaning those nearest to, or already past, sliding expiry.
                        case CacheMode.SlidingTime:
                            foreach (var item in _entries
                                .OrderBy(x => x.Value.LastAccessed + x.Value.TimeTillExpiration)
                                .Take(Math.Max(1, MaxSize / 10)))
                            {
                                _entries.Remove(item.Key);
                            }
                            break;

                        // Evicts by earliest Added plus lifetime, which is the order in which
                        // entries expire in absolute mode.
                        case CacheMode.AbsoluteTime:
                            foreach (var item in _entries
                                .OrderBy(x => x.Value.Added + x.Value.TimeTillExpiration)
                                .Take(Math.Max(1, MaxSize / 10)))
                            {
                                _entries.Remove(item.Key);
                            }
                            break;
                    }
                }

                try
                {
                    var entry = _entries[key];
                    entry.Value = value;
                    entry.Invalid = false;
                }
                catch (KeyNotFoundException)
                {
                    _entries[key] = new CacheEntry(value, DateTime.UtcNow, timeTillExpiration);
                }
            }
        }

        /// <summary>
        /// Marks the entry invalid instead of deleting it, so Size still counts it and a later Set
        /// revives it in place. An unknown key is ignored.
        /// </summary>
        public void Remove(K key)
        {
            lock (_entries)
            {
                try
                {
                    _entries[key].Invalid = true;
                }
                catch (KeyNotFoundException)
                {
                    // Do nothing
                }
            }
        }

        /// <summary>
        /// Lru mode never expires entries by time. Sliding mode measures the lifetime from the last
        /// successful read, and absolute mode measures it from creation.
        /// </summary>
        bool IsExpired(CacheEntry entry)
        {
            if (_mode == CacheMode.SlidingTime)
                return DateTime.UtcNow > entry.LastAccessed + entry.TimeTillExpiration;
            else if (_mode == CacheMode.AbsoluteTime)
                return DateTime.UtcNow > entry.Added + entry.TimeTillExpiration;
            else
                return false;
        }

        public long Hits
        {
            get { return _hits; }
        }

        public long Misses
        {
            get { return _misses; }
        }

        /// <summary>
        /// There are three miss cases: an absent key, an invalidated entry (left in place) and an
        /// expired entry (removed here). A hit refreshes LastAccessed, which pushes back the
        /// sliding deadline, and raises both the entry's and the cache's hit counts.
        /// </summary>
        public V this[K key]
        {
            get
            {
                lock (_entries)
                {
                    if (!_entries.ContainsKey(key))
                    {
                        Interlocked.Increment(ref _misses);
                        throw new KeyNotFoundException();
                    }

                    var entry = _entries[key];
                    if (entry.Invalid)
                    {
                        Interlocked.Increment(ref _misses);
                        throw new KeyNotFoundException();
                    }

                    if (IsExpired(entry))
                    {
                        _entries.Remove(key);
                        Interlocked.Increment(ref _misses);
                        throw new KeyNotFoundException();
                    }
                    else
                    {
                        entry.LastAccessed = DateTime.UtcNow;
                        Interlocked.Increment(ref entry.Hits);
                        Interlocked.Increment(ref _hits);
                        return entry.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Drops every entry but leaves the Hits and Misses totals unchanged.
        /// </summary>
        public void Clear()
        {
            lock (_entries)
            {
                _entries.Clear();
            }
        }
    }
}
