// In-process stand-in for the legacy MongoDB driver's GridFS: file contents are kept in this
// process's memory beside their "fs.files" documents. Only the members this project calls are present.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.Driver.GridFS
{
	public class MongoGridFS
	{
		private readonly MongoCollection<BsonDocument> files;
		internal readonly Dictionary<BsonValue, MemoryStream> Contents = new Dictionary<BsonValue, MemoryStream>();

		internal MongoGridFS(MongoCollection<BsonDocument> files) { this.files = files; }

		internal bool HasFiles { get { lock (Contents) return Contents.Count > 0; } }

		public MongoGridFSFileInfo Upload(Stream stream, string remoteFileName)
		{
			var id = ObjectId.GenerateNewId();
			var data = new MemoryStream();
			stream.CopyTo(data);
			lock (Contents) Contents[id] = data;
			// This stub keeps the bytes in this process's memory rather than in fs.chunks, and the
			// files document gets no chunkSize or md5, which the legacy GridFS upload writes.
			files.Insert(new BsonDocument { { "_id", id }, { "filename", remoteFileName ?? "" }, { "length", data.Length }, { "uploadDate", DateTime.UtcNow } });
			return new MongoGridFSFileInfo(this, id, remoteFileName);
		}

		internal void UpdateLength(BsonValue id, long length)
		{
			files.Update(Builders.Query.EQ("_id", id), Builders.Update.Set("length", length));
		}

		public MongoGridFSFileInfo FindOneById(BsonValue id)
		{
			var doc = files.FindOne(Builders.Query.EQ("_id", id));
			return doc == null ? null : new MongoGridFSFileInfo(this, doc["_id"], doc["filename"].AsString);
		}

		public MongoCursor<MongoGridFSFileInfo> Find(IMongoQuery query)
		{
			return new MongoCursor<MongoGridFSFileInfo>(() => files.Find(query).ToList(), doc => new MongoGridFSFileInfo(this, doc["_id"], doc["filename"].AsString));
		}

		public void Delete(IMongoQuery query)
		{
			foreach (var doc in files.Find(query).ToList())
				lock (Contents) Contents.Remove(doc["_id"]);
			files.Remove(query);
		}
	}

	public class MongoGridFSFileInfo
	{
		internal readonly MongoGridFS GridFS;

		internal MongoGridFSFileInfo(MongoGridFS gridFS, BsonValue id, string name) { GridFS = gridFS; Id = id; Name = name; }

		public BsonValue Id { get; private set; }
		public string Name { get; private set; }

		internal MemoryStream Data
		{
			get { lock (GridFS.Contents) { MemoryStream data; return GridFS.Contents.TryGetValue(Id, out data) ? data : null; } }
		}

		/// <summary>
		/// This stub reads the in-memory bytes, so the value changes as soon as a stream writes;
		/// the legacy FileInfo takes its length from the fs.files document.
		/// </summary>
		public long Length { get { var data = Data; return data == null ? 0 : data.Length; } }

		public MongoGridFSStream OpenWrite() { return new MongoGridFSStream(this, FileMode.OpenOrCreate, FileAccess.Write); }
	}

	public class MongoGridFSStream : Stream
	{
		private readonly MongoGridFSFileInfo fileInfo;
		private readonly MemoryStream data;
		private readonly FileAccess access;

		public MongoGridFSStream(MongoGridFSFileInfo fileInfo, FileMode mode, FileAccess access)
		{
			this.fileInfo = fileInfo;
			this.access = access;
			data = fileInfo.Data;
			if (data == null)
			{
				if (mode == FileMode.Open) throw new FileNotFoundException("GridFS file not found", fileInfo.Name);
				data = new MemoryStream();
				lock (fileInfo.GridFS.Contents) fileInfo.GridFS.Contents[fileInfo.Id] = data;
			}
			if (mode == FileMode.Create || mode == FileMode.Truncate) data.SetLength(0);
		}

		public override bool CanRead { get { return (access & FileAccess.Read) != 0; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return (access & FileAccess.Write) != 0; } }
		public override long Length { get { return data.Length; } }
		public override long Position { get; set; }

		public override void Flush() { fileInfo.GridFS.UpdateLength(fileInfo.Id, data.Length); }

		public override int Read(byte[] b, int o, int c)
		{
			if (!CanRead) throw new NotSupportedException("Stream not opened for reading");
			lock (data)
			{
				data.Position = Math.Min(Position, data.Length);
				int read = data.Read(b, o, c);
				Position += read;
				return read;
			}
		}

		public override long Seek(long o, SeekOrigin s)
		{
			Position = s == SeekOrigin.Begin ? o : s == SeekOrigin.Current ? Position + o : data.Length + o;
			return Position;
		}

		public override void SetLength(long value) { lock (data) data.SetLength(value); }

		public override void Write(byte[] b, int o, int c)
		{
			if (!CanWrite) throw new NotSupportedException("Stream not opened for writing");
			lock (data)
			{
				data.Position = Position;
				data.Write(b, o, c);
				Position += c;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && CanWrite) Flush();
			base.Dispose(disposing);
		}
	}
}
