using System;
using System.Collections.Generic;
using System.IO;
using Pulse.Data;
using System.Linq;
using System.Web;

namespace Pulse
{
    /// <summary>
    /// Represents a file version
    /// </summary>
    public class FileVersion
    {
        private byte[] _data;

        /// <summary>
        /// A null data array gives Length 0, and WriteData then throws.
        /// </summary>
        public FileVersion(Guid id, string fileName, string contentType, DateTime createdUtc, byte[] data, Account createdBy, int version)
        {
            Id = id;
            FileName = fileName;
            ContentType = contentType;
            CreatedUtc = createdUtc;
            _data = data;
            Length = (data == null) ? 0 : data.Length;
            CreatedBy = createdBy;
            Version = version;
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
        /// Length of the data blob if we have it
        /// </summary>
        public long Length { get; private set; }

        /// <summary>
        /// Write the data to a stream
        /// </summary>
        /// <param name="stream">The stream to write the data to</param>
        public void WriteData(Stream stream)
        {
            // Throws when the version was built without its bytes. Writing nothing silently would
            // look like an empty file.
            if (_data == null)
                throw new InvalidOperationException();
            stream.Write(_data, 0, _data.Length);
        }

        /// <summary>
        /// File version creator
        /// </summary>
        public Account CreatedBy { get; private set; }

        /// <summary>
        /// The file version number
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Every version row is mapped with its Data, so versions built here can be streamed
        /// whenever that column was filled.
        /// </summary>
        internal static FileVersion CreateFrom(FileVersionRow row)
        {
            return new FileVersion(
                row.Id,
                row.FileName,
                row.ContentType,
                row.PostedUtc,
                row.Data,
                Account.CreateFrom(row.CreatedByAccount),
                row.Version
            );

        }
    }

    /// <summary>
    /// Provides methods for storing and fetching files.
    /// </summary>
    public class FileStore
    {
        private IDatabase _database;

        public FileStore(IDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Stores a data file
        /// </summary>
        /// <param name="file">The file to store</param>
        public void Create(DataFile file)
        {
            // Length seeds the buffer capacity through an int cast; a length above int.MaxValue
            // would not fit. A file fetched without its data has Length 0 and WriteData throws, so
            // only files holding their bytes can be stored.
            using (var ms = new MemoryStream((int)file.Length))
            {
                file.WriteData(ms);
                // A null Url is what later makes File.CreateFrom rebuild this row as a DataFile.
                _database.CreateFile(new FileRow(file.Id, file.FileName, file.ContentType, file.CreatedBy.Id, ms.ToArray(),null));
            }
        }

        public void Create(LinkedFile file)
        {
            // Both null and empty are rejected. A stored null Url would be read back as a DataFile
            // with no data.
            if (string.IsNullOrEmpty(file.Url))
                throw new ValidationPulseException("Url cannot be empty");
            // Data is null and Url is set, so the row reads back as a LinkedFile.
            _database.CreateFile(new FileRow(file.Id, file.FileName, file.ContentType, file.CreatedBy.Id, null, file.Url));
        }

        /// <summary>
        /// Returns one FileVersion per row in the order the database gives; no sorting is done
        /// here.
        /// </summary>
        public List<FileVersion> ListFileVersions(Guid fileId)
        {
            var versions = _database.ListFileVersions(fileId);
            return (from row in versions
                    select FileVersion.CreateFrom(row)).ToList();
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="file">The file</param>
        public void Delete(File file)
        {
            _database.DeleteFile(file.Id);
        }

        /// <summary>
        /// Gets the file
        /// </summary>
        /// <param name="id">The file id</param>
        /// <param name="includeData">True to include the binary data in the output</param>
        /// <returns>Returns the file</returns>
        public File Get(Guid id, bool includeData)
        {
            // Without data the summary row is used, which yields a DataFile that cannot be
            // written. Pass true before calling WriteData.
            if (includeData)
                return File.CreateFrom(_database.GetFile(id));
            else
                return File.CreateFrom(_database.GetFileSummary(id));
        }
    }
}
