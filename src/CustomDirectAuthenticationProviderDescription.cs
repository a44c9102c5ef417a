/*
 * Describes a synchronized direct-login provider whose password validator and account provider are
 * types named by two required JSON properties. OnCreateAccountProvider and CreateValidator each
 * resolve one of these names with Type.GetType and instantiate it by reflection, so each type
 * needs a public parameterless constructor.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Newtonsoft.Json;

using Nordetra.Identity.Synchronization;

using Pulse.Data;

namespace Pulse
{
    [DisplayName("Custom")]
    public class CustomDirectAuthenticationProviderDescription : SyncDirectAuthenticationProviderDescription
    {
        /// <summary>
        /// Required.Always makes Json.NET reject a document where this key is missing or null.
        /// Type.GetType resolves the value, so a type outside the calling assembly needs an
        /// assembly-qualified name.
        /// </summary>
        [JsonProperty("userNamePasswordValidator", Required = Required.Always)]
        [DisplayName("User Name Password Validator")]
        [Description("A user name password validator type.")]
        public string UserNamePasswordValidator { get; set; }

        [DisplayName("Account Provider Type")]
        [JsonProperty("accountProviderType", Required = Required.Always)]
        [Description("An account provider type used to synchronize profile information.")]
        public string AccountProviderType { get; set; }

        public CustomDirectAuthenticationProviderDescription()
        {
        }

        protected override IAccountProvider OnCreateAccountProvider()
        {
            // An unresolvable name makes Type.GetType return null and CreateInstance throw. A type
            // not implementing IAccountProvider fails at the cast.
            IAccountProvider accountProvider = (IAccountProvider)Activator.CreateInstance(Type.GetType(AccountProviderType));

            // The new provider takes this description's Id.
            accountProvider.Id = Id;

            return accountProvider;
        }

        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash)
        {
            // Copies the two type names, Id, Name and the three group lists unchanged; the hash
            // function is not used.
            return new CustomDirectAuthenticationProviderDescription
            {
                Id = this.Id,
                Name = this.Name,
                UserNamePasswordValidator = this.UserNamePasswordValidator,
                AccountProviderType = this.AccountProviderType,

                EmployeeGroups = this.EmployeeGroups,
                CustomerGroups = this.CustomerGroups,
                AdministratorGroups = this.AdministratorGroups
            };
        }

        /// <summary>
        /// No property is transformed here.
        /// </summary>
        public override void Decrypt(Func<string, string> hash)
        {
            return;
        }

        public override IUserNamePasswordValidator CreateValidator(IDatabase database)
        {
            // A new validator is created on each call; the database argument is not used.
            return (IUserNamePasswordValidator)Activator.CreateInstance(Type.GetType(this.UserNamePasswordValidator));
        }

       
    }
}
