/*
 * Links one account to one group through a membership row that has its own Id.
 */
using System;

namespace Pulse.Data
{
	public class GroupMemberRow
	{
		public Guid Id { get; set; }
		public Guid GroupId { get; set; }
		public Guid AccountId { get; set; }

		public GroupMemberRow(Guid id, Guid groupId, Guid accountId)
		{
			this.Id = id;
			this.GroupId = groupId;
			this.AccountId = accountId;
		}
	}
}
