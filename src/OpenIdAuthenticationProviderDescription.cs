/*
 * Describes an OpenId sign-in that works through a redirect, and GetRedirector supplies a new
 * redirector on each call.
 */
using System;
using System.ComponentModel;

namespace Pulse
{
    [DisplayName("OpenId")]
    public class OpenIdAuthenticationProviderDescription : RedirectAuthenticationProviderDescription
    {
        /// <summary>
        /// Copies Id and Name; the hash function is not used.
        /// </summary>
        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash)
        {
            return new OpenIdAuthenticationProviderDescription()
            {
                Id = Id,
                Name = Name
            };
        }

        public override IAuthenticationRedirector GetRedirector()
        {
            return new OpenIdAuthenticationRedirector();
        }

        protected override Nordetra.Identity.Synchronization.IAccountProvider OnCreateAccountProvider()
        {
            throw new NotImplementedException();
        }

        public override void Decrypt(Func<string, string> hash)
        {
            return;
        }
    }
}
