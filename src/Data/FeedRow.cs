/*
 * Holds a feed's identity, name, security domain and entity type, with an optional parent feed,
 * URL and external key.
 */
using System;

namespace Pulse.Data
{
	public class FeedRow
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public Guid DomainSecurityId { get; set; }
		public Guid? ParentFeedId { get; set; }
		public Guid EntityTypeId { get; set; }
		public string Url { get; set; }
		public string ExternalKey { get; set; }

		/// <summary>
		/// The last three parameters default to null, so a top-level feed needs only four
		/// arguments. ParentFeedId then stays null, not Guid.Empty.
		/// </summary>
		public FeedRow(Guid id, string name, Guid domainSecurityId, Guid entityTypeId, Guid? parentFeedId = null, string url = null, string externalKey = null)
		{
			this.Id = id;
			this.Name = name;
			this.Url = url;
			this.ExternalKey = externalKey;
			this.DomainSecurityId = domainSecurityId;
			this.EntityTypeId = entityTypeId;
			this.ParentFeedId = parentFeedId;
		}
	}
}
