/*
 * Holds a feed suggested to a group, with a flag marking it as forced.
 */
using System;

namespace Pulse.Data
{
	public class SuggestedFeedRow
	{
		public SuggestedFeedRow(Guid id, string name, Guid groupId, bool forced)
		{
			Id = id;
			Name = name;
			GroupId = groupId;
			Forced = forced;
		}

		public Guid Id { get; set; }
		public string Name { get; set; }
		public Guid GroupId { get; set; }
		public bool Forced { get; set; }
	}
}
