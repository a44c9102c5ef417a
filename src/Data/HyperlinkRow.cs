/*
 * Holds a stored hyperlink's title, description, target URL and creation time.
 */
using System;

namespace Pulse.Data
{
	public class HyperlinkRow
	{
		public Guid Id { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string LinkUrl { get; set; }
		public DateTime CreatedUtc { get; set; }

		public HyperlinkRow(Guid id, string title, string description, string linkUrl, DateTime createdUtc) : this(id, title, description, linkUrl)
		{
			this.CreatedUtc = createdUtc;
		}

		/// <summary>
		/// CreatedUtc stays DateTime.MinValue here; the five-argument constructor chains to this
		/// one and then sets it.
		/// </summary>
		public HyperlinkRow(Guid id, string title, string description, string linkUrl)
		{
			Id = id;
			Title = title;
			Description = description;
			LinkUrl = linkUrl;
		}
	}
}
