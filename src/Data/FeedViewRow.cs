/*
 * Holds a saved feed view for an account, with its type stored as a raw integer.
 */
using System;

namespace Pulse.Data
{
	public class FeedViewRow
	{
		public FeedViewRow(Guid id, string name, Guid accountId, int type)
		{
			Id = id;
			Name = name;
			AccountId = accountId;
			Type = type;
		}

		public Guid Id { get; set; }
		public string Name { get; set; }
		public Guid AccountId { get; set; }
		public int Type { get; set; }
	}
}
