/*
 * Ties a thumbnail image to a hyperlink. It points at the stored file by FileId and keeps the URL
 * the image came from along with its width and height.
 */
using System;

namespace Pulse.Data
{
	public class HyperlinkThumbnailRow
	{
		public Guid Id { get; set; }
		public Guid HyperlinkId { get; set; }
		public Guid FileId { get; set; }
		public string SourceUrl { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }

		public HyperlinkThumbnailRow(Guid id, Guid hyperlinkId, Guid fileId, string sourceUrl, int width, int height)
		{
			this.Id = id;
			this.HyperlinkId = hyperlinkId;
			this.FileId = fileId;
			this.SourceUrl = sourceUrl;
			this.Width = width;
			this.Height = height;
		}
	}
}
