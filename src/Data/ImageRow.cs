/*
 * Holds one stored image record: its raw bytes in Data, the file name and content type, the
 * creator, the posting time, and the avatar and deleted flags. Three constructors fill
 * progressively more of these fields.
 */
using System;

namespace Pulse.Data
{
    public class ImageRow
    {
        public Guid Id { get; set; }
        public bool IsAvatar { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public Guid CreatedBy { get; set; }
        /// <summary>
        /// No constructor sets CreatedByAccount, so it stays null until assigned separately.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public System.DateTime PostedUtc { get; set; }
        public byte[] Data { get; set; }
        public bool Deleted { get; set; }

        /// <summary>
        /// Leaves IsAvatar and Deleted false and PostedUtc at DateTime's default value.
        /// </summary>
        public ImageRow(Guid id, string fileName, string contentType, Guid createdBy, byte[] data)
        {
            Id = id;
            FileName = fileName;
            ContentType = contentType;
            CreatedBy = createdBy;
            this.Data = data;
        }

        public ImageRow(Guid id, string fileName, string contentType,
            Guid createdBy, byte[] data, bool isAvatar)
        {
            Id = id;
            FileName = fileName;
            ContentType = contentType;
            CreatedBy = createdBy;
            this.Data = data;
            this.IsAvatar = isAvatar;
        }

        /// <summary>
        /// Chains to the five-argument constructor for the shared fields, then sets the timestamp
        /// and both flags.
        /// </summary>
        public ImageRow(Guid id, string fileName, string contentType,
            Guid createdBy, System.DateTime postedUtc, byte[] data, bool isAvatar, bool deleted)
                : this(id, fileName, contentType, createdBy, data)
        {
            this.PostedUtc = postedUtc;
            this.Deleted = deleted;
            this.IsAvatar = isAvatar;
        }
    }
}
