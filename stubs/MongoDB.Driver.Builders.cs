// In-process stand-in for the legacy MongoDB driver's builders: queries, updates, sort orders,
// fields and indexes are built as the BSON documents that the in-memory server of
// MongoDB.Driver.cs evaluates. Only the members this project calls are present.
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.Driver.Builders
{
	public class QueryComplete : IMongoQuery
	{
		internal QueryComplete(BsonDocument document) { Document = document; }
		public BsonDocument Document { get; private set; }
		public override string ToString() { return Document.ToString(); }
	}

	public static class Query
	{
		private static QueryComplete op(string name, string op, BsonValue value) { return new QueryComplete(new BsonDocument(name, new BsonDocument(op, value ?? BsonNull.Value))); }

		public static QueryComplete Null { get { return null; } }
		public static QueryComplete EQ(string name, BsonValue value) { return new QueryComplete(new BsonDocument(name, value ?? BsonNull.Value)); }
		public static QueryComplete NE(string name, BsonValue value) { return op(name, "$ne", value); }
		public static QueryComplete GT(string name, BsonValue value) { return op(name, "$gt", value); }
		public static QueryComplete GTE(string name, BsonValue value) { return op(name, "$gte", value); }
		public static QueryComplete LT(string name, BsonValue value) { return op(name, "$lt", value); }
		public static QueryComplete LTE(string name, BsonValue value) { return op(name, "$lte", value); }
		public static QueryComplete In(string name, BsonArray values) { return op(name, "$in", values); }
		public static QueryComplete In(string name, IEnumerable<BsonValue> values) { return op(name, "$in", new BsonArray(values)); }
		public static QueryComplete In(string name, params BsonValue[] values) { return op(name, "$in", new BsonArray(values)); }
		public static QueryComplete NotIn(string name, BsonArray values) { return op(name, "$nin", values); }
		public static QueryComplete NotIn(string name, params BsonValue[] values) { return op(name, "$nin", new BsonArray(values)); }
		public static QueryComplete All(string name, BsonArray values) { return op(name, "$all", values); }
		public static QueryComplete All(string name, params BsonValue[] values) { return op(name, "$all", new BsonArray(values)); }
		public static QueryComplete Exists(string name, bool exists) { return op(name, "$exists", exists); }
		public static QueryComplete ElemMatch(string name, IMongoQuery query) { return op(name, "$elemMatch", query == null ? new BsonDocument() : query.Document); }
		public static QueryComplete Matches(string name, BsonRegularExpression regex) { return new QueryComplete(new BsonDocument(name, regex)); }
		public static QueryComplete Size(string name, int size) { return op(name, "$size", size); }

		public static QueryComplete And(params IMongoQuery[] queries)
		{
			if (queries.Length == 0) throw new System.ArgumentOutOfRangeException("queries", "And needs at least one query.");
			// Always nests the queries under $and, whereas the legacy driver merges conditions on
			// different fields into one query document; QueryEngine.Matches treats both forms
			// alike, but Document and ToString show a different shape.
			return new QueryComplete(new BsonDocument("$and", new BsonArray(queries.Where(q => q != null).Select(q => q.Document))));
		}

		public static QueryComplete Or(params IMongoQuery[] queries)
		{
			return new QueryComplete(new BsonDocument("$or", new BsonArray(queries.Where(q => q != null).Select(q => q.Document))));
		}
	}

	public class UpdateBuilder : IMongoUpdate
	{
		public UpdateBuilder() { Document = new BsonDocument(); }
		public BsonDocument Document { get; private set; }

		internal UpdateBuilder Add(string op, string name, BsonValue value)
		{
			if (value == null) throw new System.ArgumentNullException("value", "A null value must be passed as BsonNull.Value.");
			if (!Document.Contains(op)) Document[op] = new BsonDocument();
			Document[op].AsBsonDocument[name] = value;
			return this;
		}

		public UpdateBuilder Set(string name, BsonValue value) { return Add("$set", name, value); }
		public UpdateBuilder Inc(string name, long value) { return Add("$inc", name, value); }
		public UpdateBuilder Inc(string name, int value) { return Add("$inc", name, value); }
		public UpdateBuilder Unset(string name) { return Add("$unset", name, 1); }
		public UpdateBuilder Push(string name, BsonValue value) { return Add("$push", name, value); }
		public UpdateBuilder Pull(string name, BsonValue value) { return Add("$pull", name, value); }
		public UpdateBuilder Pull(string name, IMongoQuery query) { return Add("$pull", name, query.Document); }
		public UpdateBuilder AddToSet(string name, BsonValue value) { return Add("$addToSet", name, value); }
	}

	public static class Update
	{
		private class Replacement : IMongoUpdate { public BsonDocument Document { get; set; } }

		public static UpdateBuilder Set(string name, BsonValue value) { return new UpdateBuilder().Set(name, value); }
		public static UpdateBuilder Inc(string name, long value) { return new UpdateBuilder().Inc(name, value); }
		public static UpdateBuilder Inc(string name, int value) { return new UpdateBuilder().Inc(name, value); }
		public static UpdateBuilder Unset(string name) { return new UpdateBuilder().Unset(name); }
		public static UpdateBuilder Push(string name, BsonValue value) { return new UpdateBuilder().Push(name, value); }
		public static UpdateBuilder Pull(string name, BsonValue value) { return new UpdateBuilder().Pull(name, value); }
		public static UpdateBuilder Pull(string name, IMongoQuery query) { return new UpdateBuilder().Pull(name, query); }
		public static UpdateBuilder AddToSet(string name, BsonValue value) { return new UpdateBuilder().AddToSet(name, value); }
		public static IMongoUpdate Replace(BsonDocument document) { return new Replacement { Document = document }; }
	}

	public class SortByBuilder : IMongoSortBy
	{
		internal SortByBuilder(BsonDocument document) { Document = document; }
		public BsonDocument Document { get; private set; }
	}

	public static class SortBy
	{
		public static SortByBuilder Ascending(params string[] keys) { return new SortByBuilder(new BsonDocument(keys.Select(k => new BsonElement(k, 1)))); }
		public static SortByBuilder Descending(params string[] keys) { return new SortByBuilder(new BsonDocument(keys.Select(k => new BsonElement(k, -1)))); }
	}

	public class FieldsBuilder : IMongoFields
	{
		internal FieldsBuilder(BsonDocument document) { Document = document; }
		public BsonDocument Document { get; private set; }
	}

	public static class Fields
	{
		public static FieldsBuilder Include(params string[] names) { return new FieldsBuilder(new BsonDocument(names.Select(n => new BsonElement(n, 1)))); }
	}

	public class IndexKeysBuilder : IMongoIndexKeys
	{
		internal IndexKeysBuilder(BsonDocument document) { Document = document; }
		public BsonDocument Document { get; private set; }
	}

	public static class IndexKeys
	{
		public static IndexKeysBuilder Ascending(params string[] names) { return new IndexKeysBuilder(new BsonDocument(names.Select(n => new BsonElement(n, 1)))); }
	}

	public class IndexOptionsBuilder : IMongoIndexOptions
	{
		internal IndexOptionsBuilder(BsonDocument document) { Document = document; }
		public BsonDocument Document { get; private set; }
	}

	public static class IndexOptions
	{
		public static IndexOptionsBuilder SetUnique(bool value) { return new IndexOptionsBuilder(new BsonDocument("unique", value)); }
	}
}
