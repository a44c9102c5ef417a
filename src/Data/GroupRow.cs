/*
 * Holds a group's name and description, plus flags for system groups and for access to public
 * content.
 */
using System;

namespace Pulse.Data
{
	public class GroupRow
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsSystem { get; set; }
		public bool CanViewPublicContent { get; set; }

		/// <summary>
		/// This form leaves IsSystem false; only the five-argument constructor sets it.
		/// </summary>
		public GroupRow(Guid id, string name, string description, bool canViewPublicContent = false)
		{
			this.Id = id;
			this.Name = name;
			this.Description = description;
			this.CanViewPublicContent = canViewPublicContent;
		}

		/// <summary>
		/// This chains to the four-argument form, so canViewPublicContent still defaults to false
		/// when omitted.
		/// </summary>
		public GroupRow(Guid id, string name, string description, bool isSystem, bool canViewPublicContent = false) : this(id, name, description, canViewPublicContent)
		{
			this.IsSystem = isSystem;
		}
	}
}
