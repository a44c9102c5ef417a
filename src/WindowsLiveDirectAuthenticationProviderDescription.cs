/*
 * Describes a direct Windows Live sign-in where a user name and password are checked by
 * Msn.MsnUsernamePasswordValidator.
 */
using System;
using System.ComponentModel;

using Pulse.Data;

namespace Pulse
{
    [DisplayName("Windows Live - Direct")]
    public class WindowsLiveDirectAuthenticationProviderDescription : DirectAuthenticationProviderDescription
    {
        /// <summary>
        /// Passes false to the base constructor.
        /// </summary>
        public WindowsLiveDirectAuthenticationProviderDescription()
            : base(false)
        {
        }

        protected override Nordetra.Identity.Synchronization.IAccountProvider OnCreateAccountProvider()
        {
            throw new NotImplementedException();
        }

        public override IUserNamePasswordValidator CreateValidator(IDatabase database)
        {
            // A new validator is created on each call; the database argument is not used.
            return new Msn.MsnUsernamePasswordValidator();
        }

        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash)
        {
            // Copies Id and Name only; the hash function is not used.
            return new WindowsLiveDirectAuthenticationProviderDescription()
            {
                Id = Id,
                Name = Name
            };
        }

        public override void Decrypt(Func<string, string> hash)
        {
            return;
        }
    }
}
