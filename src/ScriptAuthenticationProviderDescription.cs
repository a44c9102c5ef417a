/*
 * Abstract base for providers whose sign-in runs through a script authenticator supplied by
 * GetAuthenticator.
 */
using Pulse.Data;

namespace Pulse
{
    public abstract class ScriptAuthenticationProviderDescription
        : AuthenticationProviderDescription
    {
        public abstract IScriptAuthenticator GetAuthenticator();

        /// <summary>
        /// Passes false to the base constructor.
        /// </summary>
        protected ScriptAuthenticationProviderDescription()
            : base(false) { }
    }
}
