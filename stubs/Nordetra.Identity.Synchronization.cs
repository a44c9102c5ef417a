// Stand-in for the outside Nordetra.Identity.Synchronization library: the user, group and
// relationship records that account providers hand to this project, and the provider interfaces.
// The Windows and Active Directory providers are in Nordetra.Identity.Synchronization.Windows.cs.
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
			QualifiedUserName = userName;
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
}
