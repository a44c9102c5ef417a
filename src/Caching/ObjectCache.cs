using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pulse.Caching
{
    /// <summary>
    /// An object that writes itself to and reads itself from the bytes kept in the cache.
    /// </summary>
    public interface IObjectCacheable
    {
        void ReadBytes(Stream s);
        void WriteBytes(Stream s);
    }

    /// <summary>
    /// Keeps objects and lists of objects in a key-value cache. A list is stored as its items one
    /// after another, each behind its length, so that an item can be appended without reading
    /// the list.
    /// </summary>
    public class ObjectCache
    {
        private readonly CouchbaseKeyValueCache _cache;

        public ObjectCache(CouchbaseKeyValueCache cache)
        {
            _cache = cache;
        }

        private static byte[] toBytes(IObjectCacheable item)
        {
            using (var stream = new MemoryStream())
            {
                item.WriteBytes(stream);
                return stream.ToArray();
            }
        }

        private static byte[] listItem(IObjectCacheable item)
        {
            var bytes = toBytes(item);
            return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
        }

        private static byte[] toBytes(object value)
        {
            var item = value as IObjectCacheable;
            if (item != null) return toBytes(item);
            return ((IEnumerable<IObjectCacheable>)value).SelectMany(listItem).ToArray();
        }

        private static T fromBytes<T>(byte[] bytes, int offset, int count) where T : IObjectCacheable
        {
            var item = Activator.CreateInstance<T>();
            using (var stream = new MemoryStream(bytes, offset, count, false))
                item.ReadBytes(stream);
            return item;
        }

        private static List<T> listFromBytes<T>(byte[] bytes) where T : IObjectCacheable
        {
            var result = new List<T>();
            for (int offset = 0; offset < bytes.Length; )
            {
                int length = BitConverter.ToInt32(bytes, offset);
                result.Add(fromBytes<T>(bytes, offset + 4, length));
                offset += 4 + length;
            }
            return result;
        }

        /// <summary>Stores an item, or a list of items, whether or not the key is there.</summary>
        public void Set(string key, object value, int ttl)
        {
            _cache.Set(key, toBytes(value), ttl);
        }

        /// <summary>Stores an item, or a list of items, only where the key isn't there yet.</summary>
        public void Add(string key, object value, int ttl)
        {
            _cache.Add(key, toBytes(value), ttl);
        }

        /// <summary>
        /// Appends an item to a stored list; a list that isn't stored stays so. Past a positive
        /// <paramref name="maxLength"/> the oldest items are dropped.
        /// </summary>
        public void Append(string key, IObjectCacheable value, int maxLength)
        {
            if (!_cache.Append(key, listItem(value)) || maxLength <= 0) return;
            var bytes = _cache.Get(key);
            var items = listFromBytes<RawItem>(bytes);
            if (items.Count > maxLength)
                _cache.Set(key, items.Skip(items.Count - maxLength).SelectMany(listItem).ToArray(), 0);
        }

        /// <summary>The stored item, or null.</summary>
        public T Get<T>(string key) where T : IObjectCacheable
        {
            var bytes = _cache.Get(key);
            return bytes == null ? default(T) : fromBytes<T>(bytes, 0, bytes.Length);
        }

        /// <summary>The stored list, or null.</summary>
        public IEnumerable<T> ListGet<T>(string key) where T : IObjectCacheable
        {
            var bytes = _cache.Get(key);
            return bytes == null ? null : listFromBytes<T>(bytes);
        }

        /// <summary>The items stored under the keys; keys that hold nothing are left out.</summary>
        public IEnumerable<T> MultiGet<T>(string[] keys) where T : IObjectCacheable
        {
            return _cache.MultiGet(keys).Where(x => x != null).Select(x => fromBytes<T>(x, 0, x.Length)).ToList();
        }

        /// <summary>The lists stored under the keys; keys that hold nothing give an empty list.</summary>
        public IEnumerable<IEnumerable<T>> MultiListGet<T>(string[] keys) where T : IObjectCacheable
        {
            return _cache.MultiGet(keys).Select(x => x == null ? new List<T>() : listFromBytes<T>(x)).ToList();
        }

        private class RawItem : IObjectCacheable
        {
            private byte[] _bytes;

            public void ReadBytes(Stream s)
            {
                var copy = new MemoryStream();
                s.CopyTo(copy);
                _bytes = copy.ToArray();
            }

            public void WriteBytes(Stream s)
            {
                s.Write(_bytes, 0, _bytes.Length);
            }
        }
    }
}
