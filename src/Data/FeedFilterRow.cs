/*
 * Holds one filter over a feed: the feed it belongs to, its name and description, a primary flag,
 * a security domain and a numeric feed type.
 */
using System;

namespace Pulse.Data
{
	public class FeedFilterRow
	{
		public Guid Id { get; set; }
		public int FeedType { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public Guid FeedId { get; set; }
		public bool IsPrimary { get; set; }
		public Guid DomainSecurityId { get; set; }

		/// <summary>
		/// feedType defaults to 0, so callers that pass six arguments get type 0.
		/// </summary>
		public FeedFilterRow(Guid id, Guid feedId, string name, string description, bool isPrimary, Guid domainSecurityId, int feedType = 0)
		{
			this.Id = id;
			this.FeedId = feedId;
			this.Name = name;
			this.Description = description;
			this.IsPrimary = isPrimary;
			this.FeedType = feedType;
			this.DomainSecurityId = domainSecurityId;
		}
	}
}
