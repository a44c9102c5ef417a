/*
 * Carries the same descriptive fields as an image record but replaces the raw bytes with a
 * FileSize count, so images can be listed without holding file contents.
 */
using System;

namespace Pulse.Data
{
    /// <summary>
    /// Represents summary information about an image file.
    /// </summary>
    public class ImageSummary
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public Guid CreatedBy { get; set; }
        public string ContentType { get; set; }
        public DateTime PostedUtc { get; set; }
        public bool IsAvatar { get; set; }

        /// <summary>
        /// Argument order differs from property order: fileSize follows postedUtc, so positional
        /// callers must match this parameter list.
        /// </summary>
        public ImageSummary(Guid id, string fileName, string contentType,
            Guid createdBy, DateTime postedUtc, long fileSize, bool isAvatar)
        {
            this.Id = id;
            this.FileName = fileName;
            this.FileSize = fileSize;
            this.ContentType = contentType;
            this.CreatedBy = createdBy;
            this.PostedUtc = postedUtc;
            this.IsAvatar = isAvatar;
        }
    }
}
