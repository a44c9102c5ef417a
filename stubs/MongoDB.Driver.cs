// In-process stand-in for the legacy MongoDB driver and server: no MongoDB server can be had here,
// so databases, collections and GridFS files live in this process's memory until it ends.
// Only the members this project calls are present; documents are MongoDB.Bson BsonDocuments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver.GridFS;

namespace MongoDB.Driver
{
	public interface IMongoQuery { BsonDocument Document { get; } }
	public interface IMongoUpdate { BsonDocument Document { get; } }
	public interface IMongoSortBy { BsonDocument Document { get; } }
	public interface IMongoFields { BsonDocument Document { get; } }
	public interface IMongoIndexKeys { BsonDocument Document { get; } }
	public interface IMongoIndexOptions { BsonDocument Document { get; } }

	public enum UpdateFlags { None = 0, Upsert = 1, Multi = 2 }

	public class SafeMode
	{
		public static SafeMode True { get; } = new SafeMode();
	}

	public class SafeModeResult
	{
		public long DocumentsAffected { get; set; }
		public BsonDocument Response { get; set; }
	}

	public class FindAndModifyResult
	{
		public BsonDocument ModifiedDocument { get; set; }
		public bool Ok { get; set; }
	}

	public class MongoException : Exception
	{
		public MongoException(string message) : base(message) { }
	}

	public class MongoSafeModeException : MongoException
	{
		public MongoSafeModeException(string message, SafeModeResult commandResult) : base(message) { CommandResult = commandResult; }
		public SafeModeResult CommandResult { get; set; }
	}

	public class MongoServer
	{
		private static readonly Dictionary<string, MongoServer> servers = new Dictionary<string, MongoServer>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, MongoDatabase> databases = new Dictionary<string, MongoDatabase>();

		public static MongoServer Create(string connectionString)
		{
			var match = Regex.Match(connectionString ?? "", @"^mongodb://([^/]*)");
			if (!match.Success) throw new MongoException("Invalid connection string: " + connectionString);
			lock (servers)
			{
				MongoServer server;
				if (!servers.TryGetValue(match.Groups[1].Value, out server))
					servers[match.Groups[1].Value] = server = new MongoServer();
				return server;
			}
		}

		/// <summary>
		/// Does nothing, so no connection error can arise here, unlike the driver, whose Connect
		/// throws when no server answers.
		/// </summary>
		public void Connect() { }

		public MongoDatabase GetDatabase(string databaseName)
		{
			lock (databases)
			{
				MongoDatabase db;
				if (!databases.TryGetValue(databaseName, out db))
					databases[databaseName] = db = new MongoDatabase();
				return db;
			}
		}

		/// <summary>A database exists once something has been written to it.</summary>
		public IEnumerable<string> GetDatabaseNames()
		{
			lock (databases) return databases.Where(d => d.Value.HasData).Select(d => d.Key).ToList();
		}

		public bool DatabaseExists(string databaseName) { return GetDatabaseNames().Contains(databaseName); }

		public void DropDatabase(string databaseName)
		{
			lock (databases) databases.Remove(databaseName);
		}
	}

	public class MongoDatabase
	{
		private readonly Dictionary<string, object> collections = new Dictionary<string, object>();
		private MongoGridFS gridFS;

		internal bool HasData
		{
			get { lock (collections) return collections.Values.Cast<IStoredCollection>().Any(c => c.Store.Count > 0) || (gridFS != null && gridFS.HasFiles); }
		}

		public MongoCollection<BsonDocument> GetCollection(string collectionName) { return GetCollection<BsonDocument>(collectionName); }

		public MongoCollection<TDefaultDocument> GetCollection<TDefaultDocument>(string collectionName)
		{
			lock (collections)
			{
				object existing;
				if (collections.TryGetValue(collectionName, out existing))
				{
					var typed = existing as MongoCollection<TDefaultDocument>;
					return typed ?? new MongoCollection<TDefaultDocument>(((IStoredCollection)existing).Store);
				}
				var collection = new MongoCollection<TDefaultDocument>(new DocumentStore());
				collections[collectionName] = collection;
				return collection;
			}
		}

		public MongoGridFS GridFS
		{
			get { lock (collections) return gridFS ?? (gridFS = new MongoGridFS(GetCollection("fs.files"))); }
		}

		/// <summary>Everything runs in this process: there is no connection to pin.</summary>
		public IDisposable RequestStart() { return new Request(); }

		private class Request : IDisposable { public void Dispose() { } }
	}

	internal interface IStoredCollection { DocumentStore Store { get; } }

	/// <summary>The documents of one collection and its unique indexes.</summary>
	internal class DocumentStore
	{
		public readonly List<BsonDocument> Documents = new List<BsonDocument>();
		public readonly List<string[]> UniqueKeys = new List<string[]>();
		public int Count { get { lock (this) return Documents.Count; } }

		public void CheckUnique(BsonDocument candidate, BsonDocument self)
		{
			foreach (var keys in UniqueKeys)
			{
				var value = new BsonArray(keys.Select(k => QueryEngine.GetFirst(candidate, k) ?? BsonNull.Value));
				foreach (var doc in Documents)
				{
					if (ReferenceEquals(doc, self)) continue;
					var other = new BsonArray(keys.Select(k => QueryEngine.GetFirst(doc, k) ?? BsonNull.Value));
					if (QueryEngine.AreEqual(value, other))
						throw new MongoSafeModeException("E11000 duplicate key error index: " + string.Join(",", keys),
							new SafeModeResult { Response = new BsonDocument { { "ok", 0 }, { "code", 11000 }, { "err", "E11000 duplicate key" } } });
				}
			}
		}
	}

	public class MongoCollection<TDefault> : IStoredCollection
	{
		private readonly DocumentStore store;
		DocumentStore IStoredCollection.Store { get { return store; } }

		internal MongoCollection(DocumentStore store) { this.store = store; }

		internal static TDefault FromDocument(BsonDocument doc)
		{
			if (doc == null) return default(TDefault);
			if (typeof(TDefault) == typeof(BsonDocument)) return (TDefault)(object)doc;
			return BsonSerializer.Deserialize<TDefault>(doc);
		}

		private static BsonDocument ToDocument(TDefault document)
		{
			return document as BsonDocument ?? document.ToBsonDocument();
		}

		private List<BsonDocument> matching(IMongoQuery query, bool first = false)
		{
			var result = new List<BsonDocument>();
			foreach (var doc in store.Documents)
				if (QueryEngine.Matches(doc, query)) { result.Add(doc); if (first) break; }
			return result;
		}

		public int Count() { return store.Count; }
		public int Count(IMongoQuery query) { lock (store) return matching(query).Count; }

		public MongoCursor<TDefault> Find(IMongoQuery query)
		{
			return new MongoCursor<TDefault>(() => { lock (store) return matching(query).Select(d => d.DeepClone().AsBsonDocument).ToList(); }, FromDocument);
		}

		public MongoCursor<TDefault> FindAll() { return Find(null); }
		public TDefault FindOne(IMongoQuery query) { return Find(query).SetLimit(1).FirstOrDefault(); }

		public FindAndModifyResult FindAndModify(IMongoQuery query, IMongoSortBy sortBy, IMongoUpdate update, bool returnNew) { return FindAndModify(query, sortBy, update, returnNew, false); }

		public FindAndModifyResult FindAndModify(IMongoQuery query, IMongoSortBy sortBy, IMongoUpdate update, bool returnNew, bool upsert)
		{
			lock (store)
			{
				var found = QueryEngine.Sort(matching(query), sortBy).FirstOrDefault();
				if (found == null)
				{
					if (!upsert) return new FindAndModifyResult { Ok = true };
					var created = QueryEngine.Upsert(store, query, update);
					return new FindAndModifyResult { Ok = true, ModifiedDocument = returnNew ? created.DeepClone().AsBsonDocument : null };
				}
				var before = found.DeepClone().AsBsonDocument;
				QueryEngine.Apply(store, found, query, update);
				return new FindAndModifyResult { Ok = true, ModifiedDocument = (returnNew ? found : before).DeepClone().AsBsonDocument };
			}
		}

		public SafeModeResult Insert(TDefault document) { return Insert(document, SafeMode.True); }

		public SafeModeResult Insert(TDefault document, SafeMode safeMode)
		{
			var doc = ToDocument(document);
			if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
			lock (store)
			{
				if (store.Documents.Any(d => QueryEngine.AreEqual(d["_id"], doc["_id"])))
					throw new MongoSafeModeException("E11000 duplicate key error index: _id",
						new SafeModeResult { Response = new BsonDocument { { "ok", 0 }, { "code", 11000 } } });
				var stored = doc.DeepClone().AsBsonDocument;
				store.CheckUnique(stored, null);
				store.Documents.Add(stored);
			}
			return new SafeModeResult { DocumentsAffected = 0, Response = new BsonDocument("ok", 1) };
		}

		public IEnumerable<SafeModeResult> InsertBatch(IEnumerable<TDefault> documents) { return InsertBatch(documents, SafeMode.True); }
		public IEnumerable<SafeModeResult> InsertBatch(IEnumerable<TDefault> documents, SafeMode safeMode) { return documents.Select(d => Insert(d, safeMode)).ToList(); }

		public SafeModeResult Remove(IMongoQuery query) { return Remove(query, SafeMode.True); }

		public SafeModeResult Remove(IMongoQuery query, SafeMode safeMode)
		{
			lock (store)
			{
				var removed = store.Documents.RemoveAll(d => QueryEngine.Matches(d, query));
				return new SafeModeResult { DocumentsAffected = removed, Response = new BsonDocument { { "ok", 1 }, { "n", removed } } };
			}
		}

		public SafeModeResult Update(IMongoQuery query, IMongoUpdate update) { return Update(query, update, UpdateFlags.None, SafeMode.True); }
		public SafeModeResult Update(IMongoQuery query, IMongoUpdate update, SafeMode safeMode) { return Update(query, update, UpdateFlags.None, safeMode); }
		public SafeModeResult Update(IMongoQuery query, IMongoUpdate update, UpdateFlags flags) { return Update(query, update, flags, SafeMode.True); }

		public SafeModeResult Update(IMongoQuery query, IMongoUpdate update, UpdateFlags flags, SafeMode safeMode)
		{
			lock (store)
			{
				var targets = matching(query, (flags & UpdateFlags.Multi) == 0);
				foreach (var doc in targets) QueryEngine.Apply(store, doc, query, update);
				long affected = targets.Count;
				if (affected == 0 && (flags & UpdateFlags.Upsert) != 0) { QueryEngine.Upsert(store, query, update); affected = 1; }
				return new SafeModeResult { DocumentsAffected = affected, Response = new BsonDocument { { "ok", 1 }, { "n", affected } } };
			}
		}

		public void CreateIndex(IMongoIndexKeys keys, IMongoIndexOptions options)
		{
			// Only unique indexes are recorded, and only as a check on later writes: documents
			// already stored are not compared, whereas the server refuses to build a unique index
			// over existing duplicate values.
			var unique = options != null && options.Document.Contains("unique") && options.Document["unique"].ToBoolean();
			if (!unique) return;
			var names = keys.Document.Names.ToArray();
			lock (store)
				if (!store.UniqueKeys.Any(k => k.SequenceEqual(names))) store.UniqueKeys.Add(names);
		}
	}

	public class MongoCursor<TDocument> : IEnumerable<TDocument>
	{
		private readonly Func<List<BsonDocument>> source;
		private readonly Func<BsonDocument, TDocument> map;
		private IMongoSortBy sortBy;
		private IMongoFields fields;

		internal MongoCursor(Func<List<BsonDocument>> source, Func<BsonDocument, TDocument> map) { this.source = source; this.map = map; }

		public int Skip { get; set; }
		public int Limit { get; set; }

		public MongoCursor<TDocument> SetSortOrder(IMongoSortBy sortBy) { this.sortBy = sortBy; return this; }
		public MongoCursor<TDocument> SetLimit(int limit) { Limit = limit; return this; }
		public MongoCursor<TDocument> SetSkip(int skip) { Skip = skip; return this; }
		public MongoCursor<TDocument> SetFields(IMongoFields fields) { this.fields = fields; return this; }

		/// <summary>Counts every match, ignoring skip and limit, as the server does.</summary>
		public int Count() { return source().Count; }

		public IEnumerator<TDocument> GetEnumerator()
		{
			IEnumerable<BsonDocument> docs = QueryEngine.Sort(source(), sortBy).Skip(Skip);
			// A negative limit is ignored here and every match is returned, whereas the server
			// returns at most as many documents as its absolute value.
			if (Limit > 0) docs = docs.Take(Limit);
			if (fields != null) docs = docs.Select(d => QueryEngine.Project(d, fields.Document));
			return docs.Select(map).ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>Evaluates query, update, sort and field documents against stored documents, as the server does.</summary>
	internal static class QueryEngine
	{
		private struct Candidate
		{
			public BsonValue Value;
			public int[] Indexes;   // array positions passed on the way, for the positional "$"
			public bool Expanded;   // an element of an array reached at the end of the path
		}

		public static bool AreEqual(BsonValue a, BsonValue b)
		{
			if (a == null || b == null) return a == b;
			if (a.IsNumeric && b.IsNumeric) return a.ToDouble() == b.ToDouble();
			return a.Equals(b);
		}

		private static int Compare(BsonValue a, BsonValue b)
		{
			if (a.IsNumeric && b.IsNumeric) return a.ToDouble().CompareTo(b.ToDouble());
			return a.CompareTo(b);
		}

		private static bool Comparable(BsonValue a, BsonValue b)
		{
			return (a.IsNumeric && b.IsNumeric) || a.BsonType == b.BsonType;
		}

		private static void resolve(BsonValue current, string[] parts, int i, int[] indexes, List<Candidate> result)
		{
			if (i == parts.Length)
			{
				result.Add(new Candidate { Value = current, Indexes = indexes });
				var array = current as BsonArray;
				if (array != null)
					for (int j = 0; j < array.Count; j++)
						result.Add(new Candidate { Value = array[j], Indexes = indexes.Concat(new[] { j }).ToArray(), Expanded = true });
				return;
			}
			var doc = current as BsonDocument;
			if (doc != null)
			{
				BsonValue value;
				if (doc.TryGetValue(parts[i], out value)) resolve(value, parts, i + 1, indexes, result);
				return;
			}
			var arr = current as BsonArray;
			if (arr == null) return;
			int n;
			if (int.TryParse(parts[i], out n) && n >= 0 && n < arr.Count) resolve(arr[n], parts, i + 1, indexes, result);
			for (int j = 0; j < arr.Count; j++)
				if (arr[j] is BsonDocument) resolve(arr[j], parts, i, indexes.Concat(new[] { j }).ToArray(), result);
		}

		private static List<Candidate> candidates(BsonDocument doc, string path)
		{
			var result = new List<Candidate>();
			resolve(doc, path.Split('.'), 0, new int[0], result);
			return result;
		}

		public static BsonValue GetFirst(BsonDocument doc, string path)
		{
			var found = candidates(doc, path);
			return found.Count == 0 ? null : found[0].Value;
		}

		public static bool Matches(BsonDocument doc, IMongoQuery query)
		{
			int[] positions;
			return query == null || Matches(doc, query.Document, out positions);
		}

		public static bool Matches(BsonDocument doc, BsonDocument query, out int[] positions)
		{
			positions = null;
			foreach (var element in query)
			{
				int[] found = null;
				bool ok;
				switch (element.Name)
				{
					case "$and":
						ok = element.Value.AsBsonArray.All(q =>
						{
							int[] p;
							var m = Matches(doc, q.AsBsonDocument, out p);
							if (found == null || found.Length == 0) found = p;
							return m;
						});
						break;
					case "$or":
						ok = element.Value.AsBsonArray.Any(q => Matches(doc, q.AsBsonDocument, out found));
						break;
					default:
						ok = matchField(candidates(doc, element.Name), element.Value, out found);
						break;
				}
				if (!ok) { positions = null; return false; }
				if (positions == null || positions.Length == 0) positions = found;
			}
			return true;
		}

		private static bool isOperatorDocument(BsonValue condition)
		{
			var doc = condition as BsonDocument;
			if (doc == null || doc.ElementCount == 0) return false;
			var name = doc.GetElement(0).Name;
			return name.StartsWith("$") && name != "$and" && name != "$or";
		}

		private static bool matchField(List<Candidate> found, BsonValue condition, out int[] positions)
		{
			positions = null;
			if (!isOperatorDocument(condition)) return matchOperator(found, "$eq", condition, out positions);
			foreach (var op in condition.AsBsonDocument)
			{
				int[] p;
				if (!matchOperator(found, op.Name, op.Value, out p)) { positions = null; return false; }
				if (positions == null) positions = p;
			}
			return true;
		}

		private static bool any(List<Candidate> found, Func<Candidate, bool> test, out int[] positions)
		{
			foreach (var c in found)
				if (test(c)) { positions = c.Indexes; return true; }
			positions = null;
			return false;
		}

		private static bool equalsOrMatches(BsonValue value, BsonValue expected)
		{
			if (expected.IsBsonRegularExpression && expected.AsBsonRegularExpression.Options.Any(c => "imxs".IndexOf(c) < 0))
				throw new MongoException("Invalid flag in regex options: " + expected.AsBsonRegularExpression.Options);
			if (expected.IsBsonRegularExpression && value.IsString)
				return expected.AsBsonRegularExpression.ToRegex().IsMatch(value.AsString);
			return AreEqual(value, expected);
		}

		private static bool matchOperator(List<Candidate> found, string op, BsonValue arg, out int[] positions)
		{
			int[] ignored;
			switch (op)
			{
				case "$eq":
					if (arg.IsBsonNull && found.All(c => c.Value.IsBsonNull)) { positions = null; return true; }
					return any(found, c => equalsOrMatches(c.Value, arg), out positions);
				case "$ne":
					positions = null;
					return !matchOperator(found, "$eq", arg, out ignored);
				case "$gt": return any(found, c => Comparable(c.Value, arg) && Compare(c.Value, arg) > 0, out positions);
				case "$gte": return any(found, c => Comparable(c.Value, arg) && Compare(c.Value, arg) >= 0, out positions);
				case "$lt": return any(found, c => Comparable(c.Value, arg) && Compare(c.Value, arg) < 0, out positions);
				case "$lte": return any(found, c => Comparable(c.Value, arg) && Compare(c.Value, arg) <= 0, out positions);
				case "$in":
					if (arg.AsBsonArray.Any(v => v.IsBsonNull) && found.Count == 0) { positions = null; return true; }
					return any(found, c => arg.AsBsonArray.Any(v => equalsOrMatches(c.Value, v)), out positions);
				case "$nin":
					positions = null;
					return !matchOperator(found, "$in", arg, out ignored);
				case "$all":
					positions = null;
					return arg.AsBsonArray.All(v => matchOperator(found, "$eq", v, out ignored));
				case "$exists":
					positions = null;
					return (found.Count > 0) == arg.ToBoolean();
				case "$size":
					return any(found, c => !c.Expanded && c.Value.IsBsonArray && c.Value.AsBsonArray.Count == arg.ToInt32(), out positions);
				case "$elemMatch":
					foreach (var c in found)
					{
						if (c.Expanded || !c.Value.IsBsonArray) continue;
						var array = c.Value.AsBsonArray;
						for (int j = 0; j < array.Count; j++)
						{
							bool ok;
							if (isOperatorDocument(arg))
								ok = matchField(new List<Candidate> { new Candidate { Value = array[j], Indexes = new int[0] } }, arg, out ignored);
							else
								ok = array[j].IsBsonDocument && Matches(array[j].AsBsonDocument, arg.AsBsonDocument, out ignored);
							if (ok) { positions = c.Indexes.Concat(new[] { j }).ToArray(); return true; }
						}
					}
					positions = null;
					return false;
				default:
					throw new MongoException("Unsupported query operator " + op);
			}
		}

		public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs, IMongoSortBy sortBy)
		{
			if (sortBy == null || sortBy.Document.ElementCount == 0) return docs;
			var list = docs.ToList();
			var keys = sortBy.Document.Elements.ToList();
			Comparison<BsonDocument> compare = (a, b) =>
			{
				foreach (var key in keys)
				{
					var va = GetFirst(a, key.Name) ?? BsonNull.Value;
					var vb = GetFirst(b, key.Name) ?? BsonNull.Value;
					int c = Compare(va, vb) * (key.Value.ToInt32() < 0 ? -1 : 1);
					if (c != 0) return c;
				}
				return 0;
			};
			var order = Enumerable.Range(0, list.Count).ToList();
			order.Sort((x, y) => { int c = compare(list[x], list[y]); return c != 0 ? c : x.CompareTo(y); });
			return order.Select(i => list[i]).ToList();
		}

		public static BsonDocument Project(BsonDocument doc, BsonDocument fields)
		{
			var result = new BsonDocument();
			if (doc.Contains("_id")) result["_id"] = doc["_id"];
			foreach (var field in fields.Names)
			{
				var value = GetFirst(doc, field);
				if (value == null) continue;
				var parts = field.Split('.');
				var target = result;
				for (int i = 0; i < parts.Length - 1; i++)
				{
					if (!target.Contains(parts[i]) || !target[parts[i]].IsBsonDocument) target[parts[i]] = new BsonDocument();
					target = target[parts[i]].AsBsonDocument;
				}
				target[parts[parts.Length - 1]] = value;
			}
			return result;
		}

		/// <summary>Creates the document an upsert inserts: the query's equality fields, then the update.</summary>
		public static BsonDocument Upsert(DocumentStore store, IMongoQuery query, IMongoUpdate update)
		{
			var doc = new BsonDocument();
			if (query != null) addEqualities(doc, query.Document);
			var replacement = update.Document.ElementCount > 0 && !update.Document.GetElement(0).Name.StartsWith("$");
			if (replacement)
			{
				var id = doc.Contains("_id") ? doc["_id"] : null;
				doc = update.Document.DeepClone().AsBsonDocument;
				if (id != null && !doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", id));
			}
			else applyOperators(doc, update.Document, new int[0]);
			if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
			store.CheckUnique(doc, null);
			store.Documents.Add(doc);
			return doc;
		}

		private static void addEqualities(BsonDocument doc, BsonDocument query)
		{
			foreach (var element in query)
			{
				if (element.Name == "$and") { foreach (var q in element.Value.AsBsonArray) addEqualities(doc, q.AsBsonDocument); continue; }
				if (element.Name.StartsWith("$") || isOperatorDocument(element.Value)) continue;
				setPath(doc, element.Name.Split('.'), element.Value.DeepClone());
			}
		}

		public static void Apply(DocumentStore store, BsonDocument doc, IMongoQuery query, IMongoUpdate update)
		{
			int[] positions = null;
			if (query != null) Matches(doc, query.Document, out positions);
			var working = doc.DeepClone().AsBsonDocument;
			var first = update.Document.ElementCount > 0 ? update.Document.GetElement(0).Name : "$set";
			if (!first.StartsWith("$"))
			{
				var id = working["_id"];
				working = update.Document.DeepClone().AsBsonDocument;
				working.Remove("_id");
				working.InsertAt(0, new BsonElement("_id", id));
			}
			else applyOperators(working, update.Document, positions ?? new int[0]);
			// Nothing here stops an update operator from changing _id to another value, whereas
			// the server rejects such an update.
			store.CheckUnique(working, doc);
			doc.Clear();
			doc.AddRange(working);
		}

		private static string[] positional(string path, int[] positions)
		{
			var parts = path.Split('.');
			int next = 0;
			for (int i = 0; i < parts.Length; i++)
				if (parts[i] == "$")
				{
					if (next >= positions.Length) throw new MongoException("The positional operator did not find the match needed from the query: " + path);
					parts[i] = positions[next++].ToString();
				}
			return parts;
		}

		private static BsonValue container(BsonDocument doc, string[] parts, bool create)
		{
			BsonValue current = doc;
			for (int i = 0; i < parts.Length - 1; i++)
			{
				BsonValue next = null;
				if (current.IsBsonDocument)
				{
					if (!current.AsBsonDocument.TryGetValue(parts[i], out next) && create)
						current.AsBsonDocument[parts[i]] = next = new BsonDocument();
				}
				else if (current.IsBsonArray)
				{
					int n = int.Parse(parts[i]);
					var array = current.AsBsonArray;
					if (n < array.Count) next = array[n];
					else if (create) { while (array.Count < n) array.Add(BsonNull.Value); array.Add(next = new BsonDocument()); }
				}
				if (next == null) return null;
				current = next;
			}
			return current;
		}

		private static BsonValue getPath(BsonDocument doc, string[] parts)
		{
			var parent = container(doc, parts, false);
			if (parent == null) return null;
			var last = parts[parts.Length - 1];
			if (parent.IsBsonDocument) { BsonValue v; return parent.AsBsonDocument.TryGetValue(last, out v) ? v : null; }
			if (parent.IsBsonArray) { int n = int.Parse(last); return n < parent.AsBsonArray.Count ? parent.AsBsonArray[n] : null; }
			return null;
		}

		private static void setPath(BsonDocument doc, string[] parts, BsonValue value)
		{
			var parent = container(doc, parts, true);
			var last = parts[parts.Length - 1];
			if (parent.IsBsonDocument) parent.AsBsonDocument[last] = value;
			else if (parent.IsBsonArray)
			{
				int n = int.Parse(last);
				var array = parent.AsBsonArray;
				while (array.Count <= n) array.Add(BsonNull.Value);
				array[n] = value;
			}
			else throw new MongoException("Cannot set a field inside a " + parent.BsonType);
		}

		private static BsonArray arrayAt(BsonDocument doc, string[] parts)
		{
			var existing = getPath(doc, parts);
			if (existing != null && !existing.IsBsonNull)
			{
				if (!existing.IsBsonArray) throw new MongoException("Cannot apply an array update to a non-array field " + string.Join(".", parts));
				return existing.AsBsonArray;
			}
			var array = new BsonArray();
			setPath(doc, parts, array);
			return array;
		}

		private static bool pullMatches(BsonValue element, BsonValue condition)
		{
			int[] ignored;
			if (isOperatorDocument(condition))
				return matchField(new List<Candidate> { new Candidate { Value = element, Indexes = new int[0] } }, condition, out ignored);
			if (condition.IsBsonDocument && element.IsBsonDocument)
				return Matches(element.AsBsonDocument, condition.AsBsonDocument, out ignored);
			return AreEqual(element, condition);
		}

		private static void applyOperators(BsonDocument doc, BsonDocument update, int[] positions)
		{
			foreach (var op in update)
				foreach (var field in op.Value.AsBsonDocument)
				{
					var parts = positional(field.Name, positions);
					var value = field.Value.DeepClone();
					switch (op.Name)
					{
						case "$set": setPath(doc, parts, value); break;
						case "$unset":
							{
								var parent = container(doc, parts, false);
								if (parent != null && parent.IsBsonDocument) parent.AsBsonDocument.Remove(parts[parts.Length - 1]);
								else if (parent != null && parent.IsBsonArray) { int n = int.Parse(parts[parts.Length - 1]); if (n < parent.AsBsonArray.Count) parent.AsBsonArray[n] = BsonNull.Value; }
								break;
							}
						case "$inc":
							{
								var current = getPath(doc, parts);
								BsonValue sum;
								if (current == null || current.IsBsonNull) sum = value;
								else if (current.IsDouble || value.IsDouble) sum = current.ToDouble() + value.ToDouble();
								else
								{
									long total = current.ToInt64() + value.ToInt64();
									sum = current.IsInt32 && value.IsInt32 && total >= int.MinValue && total <= int.MaxValue ? (BsonValue)(int)total : total;
								}
								setPath(doc, parts, sum);
								break;
							}
						case "$push": arrayAt(doc, parts).Add(value); break;
						case "$addToSet":
							{
								var array = arrayAt(doc, parts);
								var items = value.IsBsonDocument && value.AsBsonDocument.Contains("$each") ? value["$each"].AsBsonArray.ToList() : new List<BsonValue> { value };
								foreach (var item in items) if (!array.Any(e => AreEqual(e, item))) array.Add(item);
								break;
							}
						case "$pull":
							{
								var existing = getPath(doc, parts);
								if (existing == null || !existing.IsBsonArray) break;
								var array = existing.AsBsonArray;
								int[] ignored;
								var remove = array.Where(e => pullMatches(e, value)).ToList();
								foreach (var e in remove) array.Remove(e);
								break;
							}
						default:
							throw new MongoException("Unsupported update operator " + op.Name);
					}
				}
		}
	}
}
