/*
 * Describes configured authentication providers and turns each description into the runtime
 * objects that validate credentials and synchronize accounts. The abstract base holds the shared
 * id and name, plus a sync-support flag that each subclass's constructor sets. Its
 * CreateAccountProvider lets a subclass build the provider, then fills in name and id and attaches
 * sync groups. Subclasses supply Decrypt and GetSecureCopy, which pass secret fields through a
 * caller-given function, either in place or into a new copy. The built-in description validates
 * against the database only, while the domain description validates and synchronizes against an
 * Active Directory domain.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ComponentModel;
using Nordetra.Identity.Synchronization;
using Pulse.Data;
using Newtonsoft.Json;

namespace Pulse {
    /// <summary>
    /// Lists the subclasses so data contract serialization can read and write a value typed as this
    /// base class.
    /// </summary>
    [KnownType(typeof(LocalWindowsAuthenticationProviderDescription))]
    [KnownType(typeof(FederatedAuthenticationProviderDescription))]
    [KnownType(typeof(CustomDirectAuthenticationProviderDescription))]
    [KnownType(typeof(BuiltinAuthenticationProviderDescription))]
    [KnownType(typeof(DirectAuthenticationProviderDescription))]
    [KnownType(typeof(DomainWindowsAuthenticationProviderDescription))]
    public abstract class AuthenticationProviderDescription {

        /// <summary>
        /// Replaces secret fields in place with the result of applying hash to them; subclasses
        /// without secrets do nothing.
        /// </summary>
        public abstract void Decrypt(Func<string, string> hash);

        public Guid Id { get; set; }

        /// <summary>
        /// Json.NET rejects a document that lacks name, because Required.Always is set.
        /// </summary>
        [JsonProperty("name", Required = Required.Always)]
        [Description("A name for this authentication provider.")]
        public string Name { get; set; }

        /// <summary>
        /// Set only through the constructor: SyncDirect subclasses pass true and the built-in
        /// description passes false.
        /// </summary>
        public bool SupportsAccountSync { get; private set; }

        /// <summary>
        /// Returns a new description whose secret fields have passed through hash, leaving this
        /// instance unchanged.
        /// </summary>
        public abstract AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash);

        protected abstract IAccountProvider OnCreateAccountProvider();

        protected virtual void AddGroupsToSync(IAccountProvider provider) {

        }

        /// <summary>
        /// The subclass creates the provider, then the base sets Name and Id on it before
        /// AddGroupsToSync runs. For the built-in description this throws NotSupportedException.
        /// </summary>
        public IAccountProvider CreateAccountProvider() {
            IAccountProvider result = OnCreateAccountProvider();
            result.Name = Name;
            result.Id = Id;
            AddGroupsToSync(result);
            return result;
        }

        protected AuthenticationProviderDescription(bool supportsAccountSync) {
            SupportsAccountSync = supportsAccountSync;
        }

    }

    public abstract class DirectAuthenticationProviderDescription : AuthenticationProviderDescription {
        public abstract IUserNamePasswordValidator CreateValidator(IDatabase database);

        protected DirectAuthenticationProviderDescription(bool supportsAccountSync)
            : base(supportsAccountSync) {
        }


    }

    public abstract class SyncDirectAuthenticationProviderDescription : DirectAuthenticationProviderDescription {

        protected SyncDirectAuthenticationProviderDescription()
            : base(true) {
        }

        [Description("Administrator groups to synchronize with this provider.")]
        [JsonProperty("administratorGroups")]
        [DisplayName("Administrator Groups")]
        public string AdministratorGroups { get; set; }

        [DisplayName("Employee Groups")]
        [JsonProperty("employeeGroups")]
        [Description("Employee groups to synchronize with this provider.")]
        public string EmployeeGroups { get; set; }

        [Description("Customer groups to synchronize with this provider.")]
        [JsonProperty("customerGroups")]
        [DisplayName("Customer Groups")]
        public string CustomerGroups { get; set; }

        /// <summary>
        /// Acts only when the provider implements ISyncAccountProvider. Each setting is a
        /// comma-separated list whose entries are trimmed and whose blank entries are skipped, so
        /// "Staff, ,Sales " resolves Staff and Sales. An unknown group stops processing with
        /// InvalidOperationException quoting the untrimmed entry. Groups added before that point
        /// stay on the provider. The lists are handled in the order employees, administrators,
        /// customers.
        /// </summary>
        protected override void AddGroupsToSync(IAccountProvider provider) {
            if (provider is ISyncAccountProvider) {
                var syncProvider = (provider as ISyncAccountProvider);
                if (!string.IsNullOrEmpty(EmployeeGroups)) {
                    foreach (var name in EmployeeGroups.Split(',')) {
                        var groupName = name.Trim();
                        if (!string.IsNullOrEmpty(groupName)) {
                            var group = provider.GetGroupByName(groupName);
                            if (group != null) {
                                syncProvider.EmployeeGroups.Add(group);
                            }
                            else {
                                throw new InvalidOperationException("The group " + name + " does not exist");
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(AdministratorGroups)) {
                    foreach (var name in AdministratorGroups.Split(',')) {
                        var groupName = name.Trim();
                        if (!string.IsNullOrEmpty(groupName)) {
                            var group = provider.GetGroupByName(groupName);
                            if (group != null) {
                                syncProvider.AdministratorGroups.Add(group);
                            }
                            else {
                                throw new InvalidOperationException("The group " + name + " does not exist");
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(CustomerGroups)) {
                    foreach (var name in CustomerGroups.Split(',')) {
                        var groupName = name.Trim();
                        if (!string.IsNullOrEmpty(groupName)) {
                            var group = provider.GetGroupByName(groupName);
                            if (group != null) {
                                syncProvider.CustomerGroups.Add(group);
                            }
                            else {
                                throw new InvalidOperationException("The group " + name + " does not exist");
                            }
                        }
                    }
                }

            }
        }

    }

    [DisplayName("Pulse Account")]
    public class BuiltinAuthenticationProviderDescription : DirectAuthenticationProviderDescription {
        public BuiltinAuthenticationProviderDescription()
            : base(false) {

        }

        /// <summary>
        /// Holds no secret fields, so there is nothing to transform.
        /// </summary>
        public override void Decrypt(Func<string, string> hash) {

        }

        /// <summary>
        /// Only Id and Name are copied, since this description has no other settings.
        /// </summary>
        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash) {
            return new BuiltinAuthenticationProviderDescription {
                Id = this.Id,
                Name = this.Name
            };
        }

        protected override IAccountProvider OnCreateAccountProvider() {
            throw new NotSupportedException("Built-in accounts have no account provider.");
        }

        /// <summary>
        /// Credentials are checked against the given database.
        /// </summary>
        public override IUserNamePasswordValidator CreateValidator(IDatabase database) {
            return new InternalUserNamePasswordValidator(database);
        }


    }


    [DisplayName("Windows - Active Directory Domain")]
    public class DomainWindowsAuthenticationProviderDescription : SyncDirectAuthenticationProviderDescription {

        public DomainWindowsAuthenticationProviderDescription()
            : base() {

        }

        public override void Decrypt(Func<string, string> hash) {
            // Overwrites Password with its transformed value, so calling this twice applies hash
            // twice.
            this.Password = hash(this.Password);
        }

        /// <summary>
        /// Copies every setting, including the three group lists, and passes only Password through
        /// hash.
        /// </summary>
        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash) {
            return new DomainWindowsAuthenticationProviderDescription {
                Id = this.Id,
                UserName = this.UserName,
                Password = hash(this.Password),
                Name = this.Name,
                Domain = this.Domain,
                EmployeeGroups = this.EmployeeGroups,
                CustomerGroups = this.CustomerGroups,
                AdministratorGroups = this.AdministratorGroups
            };
        }

        [Description("The user account for reading data from Active Directory.")]
        [DisplayName("User Name")]
        [JsonProperty("userName", Required = Required.Always)]
        public string UserName { get; set; }

        /// <summary>
        /// PasswordPropertyText tells property editors to mask this value.
        /// </summary>
        [Description("The password of the user account for reading data from Active Directory.")]
        [PasswordPropertyText(true)]
        [JsonProperty("password", Required = Required.Always)]
        public string Password { get; set; }

        [Description("The fully qualified domain name of the user account.")]
        [JsonProperty("domain", Required = Required.Always)]
        public string Domain { get; set; }

        /// <summary>
        /// The validator and the account provider each get a fresh DomainOptions built from the
        /// current UserName, Password and Domain. Each therefore uses whatever value Password holds
        /// when it is created.
        /// </summary>
        public override IUserNamePasswordValidator CreateValidator(IDatabase database) {
            return new DomainWindowsUserNamePasswordValidator(new DomainOptions(UserName, Password, Domain));
        }

        protected override IAccountProvider OnCreateAccountProvider() {
            return new DomainWindowsAccountProvider(Id, new DomainOptions(UserName, Password, Domain));
        }

    }

}
