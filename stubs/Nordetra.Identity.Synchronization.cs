// Stand-in for the outside Nordetra.Identity.Synchronization library: the user, group and
// relationship records that account providers hand to this project, and the provider interfaces.
// The Windows and Active Directory providers are plain stand-ins over a directory held in memory
// that the caller fills, since neither Windows accounts nor a domain can be had here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Nordetra.Identity.Synchronization
{
	public class UserInfo
	{
		public UserInfo(IAccountProvider source, string id, string userName, string emailAddress, string givenName, string surName,
			string title, string location, string phone, string cellPhone, string displayName, string department)
		{
			Source = source; Id = id; UserName = userName; EmailAddress = emailAddress; GivenName = givenName; SurName = surName;
			Title = title; Location = location; Phone = phone; CellPhone = cellPhone; DisplayName = displayName; Department = department;
		}

		public IAccountProvider Source { get; set; }
		public string Id { get; set; }
		public string UserName { get; set; }
		public string QualifiedUserName { get; set; }
		public string EmailAddress { get; set; }
		public string GivenName { get; set; }
		public string SurName { get; set; }
		public string Title { get; set; }
		public string Location { get; set; }
		public string Phone { get; set; }
		public string CellPhone { get; set; }
		public string DisplayName { get; set; }
		public string Department { get; set; }
	}

	public class GroupInfo
	{
		public GroupInfo(string id, string name) { Id = id; Name = name; QualifiedName = name; }

		public string Id { get; set; }
		public string Name { get; set; }
		public string QualifiedName { get; set; }
		public string Description { get; set; }
	}

	/// <summary>A named relationship of a user ("manager", ...) to the ids of other users.</summary>
	public class RelationshipInfo
	{
		public RelationshipInfo(string id, IEnumerable<string> users) { Id = id; Users = users; }

		public string Id { get; set; }
		public IEnumerable<string> Users { get; set; }
	}

	public class DomainOptions
	{
		public DomainOptions(string userName, string password, string domain) { UserName = userName; Password = password; Domain = domain; }

		public string UserName { get; set; }
		public string Password { get; set; }
		public string Domain { get; set; }
	}

	public interface IAccountProvider
	{
		Guid Id { get; set; }
		string Name { get; set; }
		UserInfo GetUserById(string id);
		UserInfo GetUserByName(string name);
		GroupInfo GetGroupById(string id);
		GroupInfo GetGroupByName(string name);
		IEnumerable<UserInfo> GetAllUsers();
		IEnumerable<GroupInfo> GetAllGroups();
		IEnumerable<GroupInfo> GetGroups(UserInfo user);
		IEnumerable<UserInfo> GetMembers(GroupInfo group);
		IEnumerable<RelationshipInfo> GetRelationships(UserInfo user);
	}

	public interface ISyncAccountProvider : IAccountProvider
	{
		Collection<GroupInfo> EmployeeGroups { get; }
		Collection<GroupInfo> CustomerGroups { get; }
		Collection<GroupInfo> AdministratorGroups { get; }
	}

	public interface IPhotoProvider
	{
		Stream GetPhoto(UserInfo user);
	}

	/// <summary>
	/// Stand-in for a directory of accounts: users, groups, managers and photos held in memory and
	/// filled by the caller. It answers the provider calls from what it holds.
	/// </summary>
	public abstract class DirectoryAccountProvider : ISyncAccountProvider, IPhotoProvider
	{
		private readonly List<UserInfo> users = new List<UserInfo>();
		private readonly List<GroupInfo> groups = new List<GroupInfo>();
		private readonly Dictionary<string, List<string>> members = new Dictionary<string, List<string>>();
		private readonly Dictionary<string, string> managers = new Dictionary<string, string>();
		private readonly Dictionary<string, byte[]> photos = new Dictionary<string, byte[]>();

		protected DirectoryAccountProvider(Guid id) { Id = id; }

		public Guid Id { get; set; }
		public string Name { get; set; }
		public Collection<GroupInfo> EmployeeGroups { get; } = new Collection<GroupInfo>();
		public Collection<GroupInfo> CustomerGroups { get; } = new Collection<GroupInfo>();
		public Collection<GroupInfo> AdministratorGroups { get; } = new Collection<GroupInfo>();

		public UserInfo AddUser(UserInfo user, byte[] photo = null, string managerId = null)
		{
			user.Source = this;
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

		public UserInfo GetUserById(string id) { return users.FirstOrDefault(u => u.Id == id); }
		public UserInfo GetUserByName(string name) { return users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase)); }
		public GroupInfo GetGroupById(string id) { return groups.FirstOrDefault(g => g.Id == id); }
		public GroupInfo GetGroupByName(string name) { return groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)); }
		public IEnumerable<UserInfo> GetAllUsers() { return users.ToList(); }
		public IEnumerable<GroupInfo> GetAllGroups() { return groups.ToList(); }
		public IEnumerable<GroupInfo> GetGroups(UserInfo user) { return groups.Where(g => members[g.Id].Contains(user.Id)).ToList(); }

		public IEnumerable<UserInfo> GetMembers(GroupInfo group)
		{
			List<string> ids;
			return members.TryGetValue(group.Id, out ids) ? users.Where(u => ids.Contains(u.Id)).ToList() : new List<UserInfo>();
		}

		public IEnumerable<RelationshipInfo> GetRelationships(UserInfo user)
		{
			string manager;
			return managers.TryGetValue(user.Id, out manager) ? new[] { new RelationshipInfo("manager", new[] { manager }) } : new RelationshipInfo[0];
		}

		public Stream GetPhoto(UserInfo user)
		{
			byte[] photo;
			return photos.TryGetValue(user.Id, out photo) ? new MemoryStream(photo, false) : null;
		}
	}

	/// <summary>Stand-in for the local Windows accounts of this machine, held in memory.</summary>
	public class LocalWindowsAccountProvider : DirectoryAccountProvider
	{
		public LocalWindowsAccountProvider() : this(Guid.Empty) { }
		public LocalWindowsAccountProvider(Guid id) : base(id) { }
	}

	/// <summary>Stand-in for an Active Directory domain, held in memory.</summary>
	public class DomainWindowsAccountProvider : DirectoryAccountProvider
	{
		public DomainWindowsAccountProvider() : this(Guid.Empty, null) { }
		public DomainWindowsAccountProvider(Guid id, DomainOptions options) : base(id) { Options = options; }

		public DomainOptions Options { get; private set; }
	}
}
