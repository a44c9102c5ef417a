/*
 * Binds a synchronized direct-login provider description to the local Windows account provider and
 * password validator, creating a new one of each on every request.
 */
using System;
using System.ComponentModel;

using Pulse.Data;

using Nordetra.Identity.Synchronization;

namespace Pulse
{
    [DisplayName("Windows - Local Account Store")]
    public class LocalWindowsAuthenticationProviderDescription : SyncDirectAuthenticationProviderDescription
    {
        protected override IAccountProvider OnCreateAccountProvider()
        {
            // The provider is given this description's Id.
            return new LocalWindowsAccountProvider(this.Id);
        }

        public override void Decrypt(Func<string, string> hash)
        {
            return;
        }

        /// <summary>
        /// Copies Name, Id and the three group lists; the hash function is not used.
        /// </summary>
        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash)
        {
            return new LocalWindowsAuthenticationProviderDescription
            {
                Name = this.Name,
                Id = this.Id,
                EmployeeGroups = this.EmployeeGroups,
                CustomerGroups = this.CustomerGroups,
                AdministratorGroups = this.AdministratorGroups
            };
        }

        public override IUserNamePasswordValidator CreateValidator(IDatabase database)
        {
            // The database argument is not used.
            return new LocalWindowsUserNamePasswordValidator();
        }
    }
}
