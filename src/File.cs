using System;
using System.IO;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Represents a generic file
    /// </summary>
    public class File
    {
        /// <summary>
        /// Stores the shared metadata only; which subclass is built decides whether the content is
        /// inline bytes or a URL.
        /// </summary>
        public File(Guid id, string fileName, string contentType, DateTime createdUtc, Account createdBy)
        {
            Id = id;
            FileName = fileName;
            ContentType = contentType;
            CreatedUtc = createdUtc;
            CreatedBy = createdBy;
        }

        /// <summary>
        /// File Id
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// File name
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Content type
        /// </summary>
        public string ContentType { get; private set; }

        /// <summary>
        /// CReated date time
        /// </summary>
        public DateTime CreatedUtc { get; private set; }

        /// <summary>
        /// File creator
        /// </summary>
        public Account CreatedBy { get; private set; }

        /// <summary>
        /// A null Url marks a file whose bytes live in the database, so the row's Data goes to a
        /// DataFile. A non-null Url, even an empty one, gives a LinkedFile.
        /// </summary>
        internal static File CreateFrom(FileRow row)
        {
            if (row.Url == null)
                return new DataFile(row.Id, row.FileName, row.ContentType, row.PostedUtc, Account.CreateFrom(row.CreatedByAccount), row.Data);
            else
                return new LinkedFile(row.Id, row.FileName, row.ContentType, row.PostedUtc, Account.CreateFrom(row.CreatedByAccount), row.Url);
        }

        /// <summary>
        /// The summary row carries no bytes, so a DataFile built here has null data. Its Length
        /// stays 0 and WriteData throws.
        /// </summary>
        internal static File CreateFrom(FileSummary row)
        {
            if (row.Url == null)
                return new DataFile(row.Id, row.FileName, row.ContentType, row.PostedUtc, Account.CreateFrom(row.CreatedByAccount), null);
            else
                return new LinkedFile(row.Id, row.FileName, row.ContentType, row.PostedUtc, Account.CreateFrom(row.CreatedByAccount), row.Url);
        }
    }

    /// <summary>
    /// Represents a file which has binary data and is stored in the database
    /// </summary>
    public class DataFile : File
    {
        private byte[] _data;

        /// <summary>
        /// Data may be null when the file was loaded without its content. In that case Length keeps
        /// its default of 0 rather than the real size.
        /// </summary>
        public DataFile(Guid id, string fileName, string contentType, DateTime createdUtc, Account createdBy, byte[] data) :
            base(id, fileName, contentType, createdUtc, createdBy)
        {
            _data = data;
            // Length is only set from real data, so 0 cannot tell an empty file apart from one
            // loaded without bytes.
            if (data != null)
                Length = data.Length;
        }

        /// <summary>
        /// Length of the data blob if we have it
        /// </summary>
        public long Length { get; private set; }

        /// <summary>
        /// Write the data to a stream
        /// </summary>
        /// <param name="stream">The stream to write the data to</param>
        public void WriteData(Stream stream)
        {
            // Without loaded bytes there is nothing to write, so a file fetched through a summary
            // row cannot be streamed.
            if (_data == null)
                throw new InvalidOperationException();
            stream.Write(_data, 0, _data.Length);
        }
    }

    /// <summary>
    /// Represents a file which simply refers to a URL
    /// </summary>
    public class LinkedFile : File
    {
        public LinkedFile(Guid id, string fileName, string contentType, DateTime createdUtc, Account createdBy, string url) :
            base(id, fileName, contentType, createdUtc, createdBy)
        {
            Url = url;
        }

        /// <summary>
        /// The URL
        /// </summary>
        public string Url { get; set; }
    }
}
