/*
 * Represents a group principal whose id and system flag are fixed once constructed, and maps a
 * data-layer GroupRow into one through CreateFrom.
 */
using System;
using Pulse.Data;

namespace Pulse {
	public class Group : IPulsePrincipal {
		public Guid Id { get; private set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool SystemGroup { get; private set; }
		public bool CanViewPublicContent { get; set; }

		/// <summary>
		/// A null row yields null rather than throwing, so callers can pass a lookup result
		/// straight through.
		/// </summary>
		internal static Group CreateFrom(GroupRow groupRow) {
			if (groupRow == null) {
				return null;
			}

			return new Group(groupRow.Id, groupRow.Name, groupRow.Description, groupRow.IsSystem,
			                 groupRow.CanViewPublicContent);
		}

		public Group() {
		}

		public Group(Guid id, string name, string description, bool systemGroup, bool canViewPublicContent) {
			Id = id;
			Name = name;
			Description = description;
			SystemGroup = systemGroup;
			CanViewPublicContent = canViewPublicContent;
		}
	}
}
