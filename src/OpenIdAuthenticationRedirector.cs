/*
 * Sends a browser to an OpenID provider and turns the provider's reply into a UserInfo. Redirect
 * starts the exchange and ProcessAuthenticationResponse handles the return request, both through
 * the same relying-party instance.
 */
using Nordetra.Identity.Synchronization;
using DotNetOpenAuth.OpenId;
using System.Web;
using System;
using DotNetOpenAuth.OpenId.RelyingParty;
using DotNetOpenAuth.OpenId.Extensions.SimpleRegistration;
using DotNetOpenAuth.Messaging;
namespace Pulse {

    public class OpenIdAuthenticationRedirector : IAuthenticationRedirector
    {
        OpenIdRelyingParty _openId = new OpenIdRelyingParty();

        public void Redirect(HttpContext context, string returnUrl)
        {
            // The provider is whatever identifier the posted form field "openid_identifier" holds;
            // the realm is detected from the current request, and the provider comes back to
            // returnUrl.
            IAuthenticationRequest request = _openId.CreateRequest(context.Request.Form["openid_identifier"], Realm.AutoDetect, new Uri(returnUrl));
            // Email is requested, not required, so a provider may leave it out.
            ClaimsRequest claims = new ClaimsRequest() { Email = DemandLevel.Request };
            request.AddExtension(claims);
            // Writes the redirect to the current HTTP response.
            request.RedirectingResponse.Send(context);
        }

        public bool ProcessAuthenticationResponse(HttpContext context, out UserInfo userInfo)
        {
            IAuthenticationResponse response = _openId.GetResponse(new HttpRequestInfo(context.Request));
            // Any reply other than Authenticated, including no OpenID reply at all, gives false
            // and null userInfo.
            if (response != null && response.Status == AuthenticationStatus.Authenticated)
            {
                ClaimsResponse claims = response.GetExtension<ClaimsResponse>();
                string identifier = response.ClaimedIdentifier.ToString();
                // With no simple-registration reply only the claimed identifier is known.
                // Otherwise the display value is the full name, or the nickname when no full name
                // is given.
                if (claims == null)
                {
                    userInfo = new UserInfo(null, identifier, null, null, null, null, null, null, null, null, null, null);
                }
                else
                {
                    userInfo = new UserInfo(null, identifier, claims.Nickname, claims.Email, claims.FullName, null, null,
                        claims.Country, null, null, claims.FullName ?? claims.Nickname, null);
                }
                
                return true;
            }
            else
            {
                userInfo = null;
                return false;
            }
        }
    }
}
