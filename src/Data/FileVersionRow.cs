/*
 * Carries a file version's metadata and optionally its bytes, through five constructors that each
 * fill a different subset of properties. Whatever a constructor leaves out keeps its default, such
 * as null for Data and FileName, 0 for Version and Length, and Guid.Empty for Id.
 */
using System;

namespace Pulse.Data
{
    public class FileVersionRow
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public Guid CreatedBy { get; set; }
        public dynamic CreatedByAccount { get; set; }
        public DateTime PostedUtc { get; set; }
        public byte[] Data { get; set; }
        public bool Deleted { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Length is set only by the content-type and bytes constructor, and it is passed
        /// separately, so nothing checks it against Data.Length.
        /// </summary>
        public long Length { get; set; }
        public Guid VersionCreatedByAccountId { get; set; }
        public dynamic VersionCreatedByAccount { get; set; }
        public DateTime VersionCreatedUtc { get; set; }
        public Guid? CdnId { get; set; }
        public string CdnContentKey { get; set; }
        public FileProcessingStatusType FileProcesingStatus { get; set; }
        public string ProcessingStatusText { get; set; }

        public FileVersionRow(Guid id, Guid? cdnId, string cdnContentKey)
        {
            Id = id;
            CdnId = cdnId;
            CdnContentKey = cdnContentKey;
        }

        public FileVersionRow(Guid id, string contentType, string fileName)
        {
            Id = id;
            ContentType = contentType;
            FileName = fileName;
        }

        /// <summary>
        /// Sets no Id, so rows built this way have Guid.Empty as their id.
        /// </summary>
        public FileVersionRow(string contentType, long length, byte[] data)
        {
            ContentType = contentType;
            Length = length;
            Data = data;
        }
        //only to get versioned files
        public FileVersionRow(Guid id, string fileName, string contentType, Guid createdBy, byte[] data, int version, Guid versionCreatedByAccount, DateTime versionCreatedUtc)
        {
            Id = id;
            FileName = fileName;
            ContentType = contentType;
            CreatedBy = createdBy;
            Version = version;
            Data = data;
            VersionCreatedByAccountId = versionCreatedByAccount;
            VersionCreatedUtc = versionCreatedUtc;
        }

        /// <summary>
        /// Chains to the eight-argument constructor for the shared values, then adds PostedUtc,
        /// Deleted and the processing status; CreatedByAccount, VersionCreatedByAccount, Length,
        /// CdnId and CdnContentKey are still left unset.
        /// </summary>
        public FileVersionRow(Guid id, string fileName, FileProcessingStatusType fileProcesingStatus, string processingStatusText, string contentType, Guid createdBy, DateTime postedUtc, byte[] data, bool deleted, int version, Guid versionCreatedByAccount, DateTime versionCreatedUtc)
            : this(id, fileName, contentType, createdBy, data, version, versionCreatedByAccount, versionCreatedUtc)
        {
            PostedUtc = postedUtc;
            Deleted = deleted;
            FileProcesingStatus = fileProcesingStatus;
            ProcessingStatusText = processingStatusText;
        }
    }
}
