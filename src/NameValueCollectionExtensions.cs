/*
 * Converts a NameValueCollection to a JSON object string and loads such a string back into a
 * collection.
 */
using System.Collections.Specialized;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pulse {
	public static class NameValueCollectionExtensions {
		public static string ToJson(this NameValueCollection collection) {
			var jObject = new JObject();

			foreach (var key in collection) {
				// The indexer joins several values under one key with commas, so each key becomes
				// one JSON string.
				jObject.Add(key.ToString(), collection[key.ToString()]);
			}

			return jObject.ToString();
		}

		public static void LoadJson(this NameValueCollection collection, string value) {
			var jObject = JObject.Parse(value);

			foreach (var p in jObject.Properties()) {
				collection.Add(p.Name, (string)p.Value);
			}
		}
	}
}
