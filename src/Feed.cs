/*
 * Holds a feed's id, name, entity type, URL and external key, and builds one from a data row.
 */
using System;

namespace Pulse
{
	public class Feed : IFeed, IHasFeed
	{
		public Feed(Guid id,
					string name,
					Guid entityTypeId,
					string url,
					string externalKey)
		{
			FeedId = id;
			Name = name;
			EntityTypeId = entityTypeId;
			Url = url;
			ExternalKey = externalKey;
		}

		public Guid FeedId { get; private set; }
		public string Name { get; set; }
		public Guid EntityTypeId { get; set; }
		public string Url { get; set; }
		public string ExternalKey { get; set; }

		/// <summary>
		/// A null row gives null, so callers can pass a lookup result straight in.
		/// </summary>
		public static Feed CreateFrom(Pulse.Data.FeedRow row)
		{
			if (row == null)
			{
				return null;
			}

			return new Feed(row.Id, row.Name, row.EntityTypeId, row.Url, row.ExternalKey);
		}
	}
}
