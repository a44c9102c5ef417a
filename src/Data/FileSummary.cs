/*
 * Describes a file by its metadata and a long FileSize. Unlike FileRow, it holds no byte payload
 * and no Deleted flag.
 */
using System;

namespace Pulse.Data
{
	public class FileSummary
	{
		public Guid Id { get; set; }
		public string FileName { get; set; }
		public long FileSize { get; set; }
		public Guid CreatedBy { get; set; }
		public string ContentType { get; set; }
		public DateTime PostedUtc { get; set; }
		public string Url { get; set; }

		public FileSummary(Guid id, string fileName, string contentType, Guid createdBy, DateTime postedUtc, long fileSize, string url)
		{
			this.Id = id;
			this.FileName = fileName;
			this.FileSize = fileSize;
			this.ContentType = contentType;
			this.CreatedBy = createdBy;
			this.PostedUtc = postedUtc;
			this.Url = url;
		}
		/// <summary>
		/// The constructor does not set this, so it stays null until a caller assigns the creator's
		/// account object.
		/// </summary>
		public object CreatedByAccount { get; set; } // used when returning to the user with other row objects
	}
}
