/*
 * Describes a stored video either by its inline bytes or by a CDN id and content key, along with
 * its creator, content type, file type and optional thumbnail image id.
 */
using System;

namespace Pulse.Data
{
    public class VideoRow
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public Guid CreatedBy { get; set; }

        public object CreatedByAccount { get; set; }

        public DateTime PostedUtc { get; set; }
        public long? ContentLength { get; set; }
        public byte[] Data { get; set; }
        public bool Deleted { get; set; }

        public Guid? CdnId { get; set; }
        public string CdnContentKey { get; set; }

        public Guid? ThumbImageId { get; set; }
        public string FileType { get; set; }

        /// <summary>
        /// Builds a CDN-held row with no data or length; PostedUtc stays DateTime.MinValue and
        /// Deleted stays false.
        /// </summary>
        public VideoRow(Guid id, string fileName, string contentType, Guid createdBy, Guid? cdnId, string cdnContentKey)
        {
            this.Id = id;
            this.FileName = fileName;
            this.ContentType = contentType;
            this.CreatedBy = createdBy;
            this.CdnId = cdnId;
            this.CdnContentKey = cdnContentKey;
        }

        /// <summary>
        /// Builds a row around inline bytes; a null contentLength leaves ContentLength null, which
        /// is the same result as assigning it directly.
        /// </summary>
        public VideoRow(Guid id, string fileName, string contentType, long? contentLength, Guid createdBy, string fileType, byte[] data)
        {
            this.Id = id;
            this.FileType = fileType;
            this.FileName = fileName;
            this.ContentType = contentType;
            this.CreatedBy = createdBy;
            this.Data = data;
            if (contentLength.HasValue)
                this.ContentLength = contentLength.Value;
        }

        /// <summary>
        /// Chains to the inline-bytes constructor first, then sets the posting time, deleted flag,
        /// CDN reference and thumbnail, so a row built here can carry both data and a CDN key.
        /// </summary>
        public VideoRow(Guid id, string fileName, string contentType, long? contentLength, Guid createdBy, DateTime postedUtc, string fileType, byte[] data, Guid? cdnId, string cdnContentKey, bool deleted, Guid? thumbImageId)
            : this(id, fileName, contentType, contentLength, createdBy, fileType, data)
        {
            this.PostedUtc = postedUtc;   
            this.Deleted = deleted;
            this.CdnId = cdnId;
            this.CdnContentKey = cdnContentKey;
            this.ThumbImageId = thumbImageId;
            
        }
    }
}
