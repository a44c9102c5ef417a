// Stand-in for a Couchbase server: no such server can be had here, so this key-value cache keeps
// its values in this process's memory, one store for every client as one server would be.
// Time-to-live values are kept as given; 0 never expires.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Caching
{
	public class CouchbaseKeyValueCache
	{
		private static readonly Dictionary<string, Tuple<byte[], DateTime>> _values = new Dictionary<string, Tuple<byte[], DateTime>>();

		private static DateTime expiry(int ttl) { return ttl > 0 ? DateTime.UtcNow.AddSeconds(ttl) : DateTime.MaxValue; }

		public byte[] Get(string key)
		{
			lock (_values)
			{
				Tuple<byte[], DateTime> value;
				if (!_values.TryGetValue(key, out value)) return null;
				if (value.Item2 > DateTime.UtcNow) return value.Item1;
				_values.Remove(key);
				return null;
			}
		}

		public IEnumerable<byte[]> MultiGet(IEnumerable<string> keys) { return keys.Select(Get).ToList(); }

		public void Set(string key, byte[] value, int ttl)
		{
			lock (_values) _values[key] = Tuple.Create(value, expiry(ttl));
		}

		public bool Add(string key, byte[] value, int ttl)
		{
			lock (_values)
			{
				if (Get(key) != null) return false;
				Set(key, value, ttl);
				return true;
			}
		}

		/// <summary>Appends to a stored value; nothing happens when the key holds nothing.</summary>
		public bool Append(string key, byte[] value)
		{
			lock (_values)
			{
				var current = Get(key);
				if (current == null) return false;
				_values[key] = Tuple.Create(current.Concat(value).ToArray(), _values[key].Item2);
				return true;
			}
		}
	}
}
