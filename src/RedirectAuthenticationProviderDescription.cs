/*
 * Abstract base for providers whose sign-in hands off to a redirector. Subclasses supply
 * GetRedirector, and the base constructor receives true.
 */
using System;
using Pulse.Data;
using Nordetra.Identity.Synchronization;

namespace Pulse
{
    public abstract class RedirectAuthenticationProviderDescription : AuthenticationProviderDescription
    {
        public abstract IAuthenticationRedirector GetRedirector();

        protected RedirectAuthenticationProviderDescription() 
            : base(true) { }

        protected override Nordetra.Identity.Synchronization.IAccountProvider OnCreateAccountProvider()
        {
            throw new NotImplementedException();
        }
    }
}
