/*
 * Exposes ASP.NET Membership, Roles and Profile data through the account-provider and
 * user-name/password validator interfaces. Roles become GroupInfo objects that use the role name
 * as both arguments. Users become UserInfo objects built from the membership user key plus the
 * first profile found under the user name. Group and member enumerations are lazy, so the role
 * store is read only when the caller iterates. The three group collections are only created here
 * and are exposed for callers to fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Nordetra.Identity.Synchronization;

using System.ServiceModel;
using System.Web.Security;

using System.Web.Profile;


namespace Pulse
{
    public class MembershipAuthenticationProvider : IAccountProvider, IUserNamePasswordValidator
    {

        private Collection<GroupInfo> _employeeGroups;
        private Collection<GroupInfo> _customerGroups;
        private Collection<GroupInfo> _administratorGroups;

        /// <summary>
        /// Creating the collections up front means the getters never return null, and every caller
        /// adds to the same instances.
        /// </summary>
        public MembershipAuthenticationProvider()
        {
             _employeeGroups = new Collection<GroupInfo>();
             _customerGroups = new Collection<GroupInfo>();
             _administratorGroups = new Collection<GroupInfo>();
        }

        public string Name
        {
            get; set;
        }

        public Collection<GroupInfo> EmployeeGroups
        {
            get { return this._employeeGroups; }
        }

        public Collection<GroupInfo> CustomerGroups
        {
            get { return this._customerGroups; }
        }

        public Collection<GroupInfo> AdministratorGroups
        {
            get { return this._administratorGroups; }
        }

        public Guid Id
        {
            get; set;
        }

        public GroupInfo GetGroupById(string id)
        {
            // Role ids and names are the same string here, so this lookup behaves like
            // GetGroupByName: case-insensitive, first match, and null when no role matches.
            return getGroupInfo(Roles.GetAllRoles().FirstOrDefault(x => string.Compare(x, id, true) == 0));
        }

        public UserInfo GetUserById(string id)
        {
            // The cast to object picks the overload that treats id as the provider user key rather
            // than as a user name.
            MembershipUser user = Membership.GetUser((object)id);
            return getUserInfo(user);
        }

        public GroupInfo GetGroupByName(string roleName)
        {
            return getGroupInfo(Roles.GetAllRoles().FirstOrDefault(x => string.Compare(x, roleName, true) == 0));
        }

        public UserInfo GetUserByName(string userName)
        {
            MembershipUser user = Membership.GetUser(userName);
            return getUserInfo(user);
        }

        private GroupInfo getGroupInfo(string role)
        {
            // return null if the role does not exist
            if (role == null)
            {
                return null;
            }

            return new GroupInfo(role, role);
        }

        private UserInfo getUserInfo(MembershipUser user)
        {
            // return null if the user does not exist
            if (user == null) return null;

            // retrieve the user profile
            ProfileInfoCollection profs = ProfileManager.FindProfilesByUserName(ProfileAuthenticationOption.All, user.UserName);
            // A user without a profile maps to null, so GetAllUsers and GetMembers can hand back
            // null entries for such users.
            if (profs.Count == 0)
                return null;

            // The loop returns on its first pass, so only the first matching profile is used. The
            // dynamic variable defers the property lookups below to run time.
            foreach (ProfileInfo profile in profs)
            {
                dynamic prof = profile;

                return new UserInfo(
                        this,
                        user.ProviderUserKey.ToString(),
                        profile.UserName,
                        prof.EmailAddress,
                        prof.FirstName,
                        prof.LastName,
                        prof.Title,
                        prof.Location,
                        prof.Phone,
                        prof.Cell,
                        prof.DisplayName,
                        prof.Department
                );
            }

            // Reached only if the collection reported a nonzero count but enumerated nothing.
            throw new InvalidOperationException("No profile found");
        }

        public IEnumerable<UserInfo> GetAllUsers()
        {
            var list = new List<UserInfo>();
            MembershipUserCollection muc = Membership.GetAllUsers();

            foreach (MembershipUser user in muc)
            {
                // The list keeps one entry per membership user, in the order the store returns
                // them, including nulls from getUserInfo.
                list.Add(getUserInfo(user));
            }

            return list;
        }

        public IEnumerable<GroupInfo> GetAllGroups()
        {
            // Because this is an iterator, the roles are read again each time the result is
            // enumerated.
            foreach (var role in Roles.GetAllRoles())
            {
                string rolename = role;
                GroupInfo gr = new GroupInfo(rolename, rolename);
                yield return gr;
            }
        }

        public IEnumerable<GroupInfo> GetGroups(UserInfo user)
        {
            // The user's UserName is read when enumeration starts, not when this method is called.
            foreach (var role in Roles.GetRolesForUser(user.UserName))
            {
                string rolename = role;
                GroupInfo gr = new GroupInfo(rolename, rolename);
                yield return gr;
            }
        }

        public IEnumerable<UserInfo> GetMembers(GroupInfo role)
        {
            foreach (var user in Roles.GetUsersInRole(role.Name))
            {
                string username = user;
                // Each member name costs a separate membership lookup and profile lookup.
                UserInfo ur = GetUserByName(username);
                yield return ur;
            }
        }

        public IEnumerable<RelationshipInfo> GetRelationships(UserInfo user)
        {
            // This provider supplies no relationships, so every call returns an empty array.
            return new RelationshipInfo[0];
        }

        public bool IsValid(string userName, string password, out string userId)
        {
            // userId stays null unless the password check succeeds.
            userId = null;

            bool bSuccess = Membership.ValidateUser(userName, password);

            if (bSuccess)
            {
                // Takes the id from the membership user key, the same value UserInfo carries, so a
                // user who validates but has no profile still gets an id.
                userId = Membership.GetUser(userName).ProviderUserKey.ToString();
                return bSuccess;
            }

            return bSuccess;
        }
    }
}
