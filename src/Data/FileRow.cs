/*
 * Holds a stored file with its raw bytes, URL and metadata. The eight-argument constructor runs
 * the six-argument one first and then sets PostedUtc and Deleted. Rows built with the short form
 * therefore keep DateTime.MinValue and false.
 */
using System;

namespace Pulse.Data
{
	public class FileRow
	{
		public Guid Id { get; set; }
		public string FileName { get; set; }
		public string ContentType { get; set; }
		public Guid CreatedBy { get; set; }
		public object CreatedByAccount { get; set; } // used when returning to the user with other row objects
		public DateTime PostedUtc { get; set; }
		/// <summary>
		/// This holds the whole file content, whereas FileSummary carries only a size.
		/// </summary>
		public byte[] Data { get; set; }
		public string Url { get; set; }
		public bool Deleted { get; set; }

		
		public FileRow(Guid id, string fileName, string contentType, Guid createdBy, byte[] data, string url)
		{
			this.Id = id;
			this.FileName = fileName;
			this.ContentType = contentType;
			this.CreatedBy = createdBy;
			this.Data = data;
			this.Url = url;
		}

		public FileRow(Guid id, string fileName, string contentType, Guid createdBy, DateTime postedUtc, byte[] data, string url, bool deleted) : this(id, fileName, contentType, createdBy, data, url)
		{
			this.PostedUtc = postedUtc;
			this.Deleted = deleted;
		}
	}
}
