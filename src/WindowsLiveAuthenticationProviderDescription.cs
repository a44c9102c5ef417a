/*
 * Describes the Windows Live consent provider, whose sign-in runs through
 * WindowsLiveScriptAuthenticator.
 */
using System;
using System.ComponentModel;
using Pulse.Data;

namespace Pulse
{
    [DisplayName("Windows Live - Consent")]
    public class WindowsLiveAuthenticationProviderDescription : ScriptAuthenticationProviderDescription
    {

        public override IScriptAuthenticator GetAuthenticator()
        {
            // A new authenticator is created on each call.
            return new WindowsLiveScriptAuthenticator();
        }

        protected override Nordetra.Identity.Synchronization.IAccountProvider OnCreateAccountProvider()
        {
            throw new NotImplementedException();
        }

        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash)
        {
            // Copies Id and Name only; the hash function is not used.
            return new WindowsLiveAuthenticationProviderDescription()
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
