// Stand-in for the Windows account providers of Nordetra.Identity.Synchronization: neither the
// local Windows accounts nor an Active Directory domain can be had here. Each is a directory of
// users, groups, managers and photos held in memory, which the caller fills: the machine's through
// LocalWindowsAccountProvider.Machine, a domain's through DomainWindowsAccountProvider.Domain(name).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Nordetra.Identity.Synchronization
{
	/// <summary>
	/// Users, groups with their members, managers and photos, filled by the caller.
	/// </summary>
	public class AccountDirectory
	{
		internal readonly List<UserInfo> users = new List<UserInfo>();
		internal readonly List<GroupInfo> groups = new List<GroupInfo>();
		internal readonly Dictionary<string, List<string>> members = new Dictionary<string, List<string>>();
		internal readonly Dictionary<string, string> managers = new Dictionary<string, string>();
		internal readonly Dictionary<string, byte[]> photos = new Dictionary<string, byte[]>();

		public UserInfo AddUser(UserInfo user, byte[] photo = null, string managerId = null)
		{
			users.RemoveAll(u => u.Id == user.Id);
			users.Add(user);
			if (photo != null) photos[user.Id] = photo;
			if (managerId != null) managers[user.Id] = managerId;
			return user;
		}

		public void RemoveUser(string id) { users.RemoveAll(u => u.Id == id); }

		public GroupInfo AddGroup(GroupInfo group, params string[] memberIds)
		{
			groups.RemoveAll(g => g.Id == group.Id);
			groups.Add(group);
			members[group.Id] = memberIds.ToList();
			return group;
		}

		public void Clear() { users.Clear(); groups.Clear(); members.Clear(); managers.Clear(); photos.Clear(); }
	}

	/// <summary>
	/// Answers the provider calls from a directory; the users it hands on name it as their source.
	/// </summary>
	public abstract class DirectoryAccountProvider : ISyncAccountProvider, IPhotoProvider
	{
		private readonly AccountDirectory directory;

		protected DirectoryAccountProvider(Guid id, AccountDirectory directory) { Id = id; this.directory = directory; }

		public Guid Id { get; set; }
		public string Name { get; set; }
		public Collection<GroupInfo> EmployeeGroups { get; } = new Collection<GroupInfo>();
		public Collection<GroupInfo> CustomerGroups { get; } = new Collection<GroupInfo>();
		public Collection<GroupInfo> AdministratorGroups { get; } = new Collection<GroupInfo>();

		private UserInfo own(UserInfo user)
		{
			if (user != null) user.Source = this;
			return user;
		}

		public UserInfo GetUserById(string id) { return own(directory.users.FirstOrDefault(u => u.Id == id)); }
		public UserInfo GetUserByName(string name) { return own(directory.users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase))); }
		public GroupInfo GetGroupById(string id) { return directory.groups.FirstOrDefault(g => g.Id == id); }
		public GroupInfo GetGroupByName(string name) { return directory.groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)); }
		public IEnumerable<UserInfo> GetAllUsers() { return directory.users.Select(own).ToList(); }
		public IEnumerable<GroupInfo> GetAllGroups() { return directory.groups.ToList(); }
		public IEnumerable<GroupInfo> GetGroups(UserInfo user) { return directory.groups.Where(g => directory.members[g.Id].Contains(user.Id)).ToList(); }

		public IEnumerable<UserInfo> GetMembers(GroupInfo group)
		{
			List<string> ids;
			return directory.members.TryGetValue(group.Id, out ids) ? directory.users.Where(u => ids.Contains(u.Id)).Select(own).ToList() : new List<UserInfo>();
		}

		public IEnumerable<RelationshipInfo> GetRelationships(UserInfo user)
		{
			string manager;
			return directory.managers.TryGetValue(user.Id, out manager) ? new[] { new RelationshipInfo("manager", new[] { manager }) } : new RelationshipInfo[0];
		}

		public Stream GetPhoto(UserInfo user)
		{
			byte[] photo;
			return directory.photos.TryGetValue(user.Id, out photo) ? new MemoryStream(photo, false) : null;
		}
	}

	/// <summary>The local Windows accounts of this machine.</summary>
	public class LocalWindowsAccountProvider : DirectoryAccountProvider
	{
		public static readonly AccountDirectory Machine = new AccountDirectory();

		public LocalWindowsAccountProvider(Guid id) : base(id, Machine) { }
	}

	/// <summary>An Active Directory domain, found by its name.</summary>
	public class DomainWindowsAccountProvider : DirectoryAccountProvider
	{
		private static readonly Dictionary<string, AccountDirectory> domains = new Dictionary<string, AccountDirectory>(StringComparer.OrdinalIgnoreCase);

		public static AccountDirectory Domain(string name)
		{
			lock (domains)
			{
				AccountDirectory directory;
				if (!domains.TryGetValue(name ?? "", out directory)) domains[name ?? ""] = directory = new AccountDirectory();
				return directory;
			}
		}

		public DomainWindowsAccountProvider(Guid id, DomainOptions options) : base(id, Domain(options == null ? null : options.Domain)) { Options = options; }

		public DomainOptions Options { get; private set; }
	}
}
