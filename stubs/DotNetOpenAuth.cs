// Stand-in for the OpenID sign-in service (DotNetOpenAuth): no OpenID provider can be had here.
// It lets OpenIdAuthenticationRedirector run and answers "not signed in" unless a test sets
// OpenIdRelyingParty.NextResponse itself.
using System;
using System.Web;
using DotNetOpenAuth.OpenId.Extensions.SimpleRegistration;

namespace DotNetOpenAuth.Messaging
{
	public class HttpRequestInfo
	{
		/// <summary>
		/// This stub ignores the request, unlike the real class, which reads it.
		/// </summary>
		public HttpRequestInfo(HttpRequest request) { }
	}

	public class OutgoingWebResponse
	{
		public Uri Location { get; set; }
		public void Send(HttpContext context) { context.Response.Redirect(Location.AbsoluteUri, false); }
	}
}

namespace DotNetOpenAuth.OpenId
{
	public class Realm
	{
		public Realm(Uri uri) { }

		public static Realm AutoDetect
		{
			get { return HttpContext.Current == null ? null : new Realm(new Uri(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority))); }
		}
	}
}

namespace DotNetOpenAuth.OpenId.Extensions.SimpleRegistration
{
	public enum DemandLevel { NoRequest, Request, Require }

	public class ClaimsRequest
	{
		public DemandLevel Email { get; set; }
	}

	public class ClaimsResponse
	{
		public string Country { get; set; }
		public string Email { get; set; }
		public string FullName { get; set; }
		public string Nickname { get; set; }
	}
}

namespace DotNetOpenAuth.OpenId.RelyingParty
{
	public enum AuthenticationStatus { Canceled, Failed, SetupRequired, Authenticated }

	public interface IAuthenticationRequest
	{
		void AddExtension(ClaimsRequest extension);
		Messaging.OutgoingWebResponse RedirectingResponse { get; }
	}

	public interface IAuthenticationResponse
	{
		Uri ClaimedIdentifier { get; }
		AuthenticationStatus Status { get; }
		ClaimsResponse GetExtension<T>();
	}

	public class OpenIdRelyingParty
	{
		/// <summary>The answer the next GetResponse gives; only a test sets it. Null means not signed in.</summary>
		public static IAuthenticationResponse NextResponse { get; set; }

		private class Request : IAuthenticationRequest
		{
			public ClaimsRequest Claims { get; private set; }
			public Messaging.OutgoingWebResponse RedirectingResponse { get; set; }
			public void AddExtension(ClaimsRequest extension) { Claims = extension; }
		}

		private class Failed : IAuthenticationResponse
		{
			public Uri ClaimedIdentifier { get { return null; } }
			public AuthenticationStatus Status { get { return AuthenticationStatus.Failed; } }
			public ClaimsResponse GetExtension<T>() { return null; }
		}

		public IAuthenticationRequest CreateRequest(string identifier, Realm realm, Uri returnTo)
		{
			// This stub redirects straight to the identifier taken as a URL and drops the realm,
			// return address and claims, whereas DotNetOpenAuth first discovers the provider and
			// redirects to its endpoint with an OpenID request.
			return new Request { RedirectingResponse = new Messaging.OutgoingWebResponse { Location = new Uri(identifier) } };
		}

		public IAuthenticationResponse GetResponse(Messaging.HttpRequestInfo request)
		{
			var response = NextResponse ?? new Failed();
			NextResponse = null;
			return response;
		}
	}
}
