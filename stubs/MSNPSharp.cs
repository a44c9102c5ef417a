// Stand-in for the MSN (Windows Live) sign-in service: no such service can be had here, so
// every authentication is refused unless a test sets SingleSignOn.Accept itself.
using System;

namespace MSNPSharp
{
	public class MSNTicket
	{
	}

	public class AuthenticationException : Exception
	{
		public AuthenticationException(string message) : base(message) { }
	}

	public class SingleSignOn
	{
		/// <summary>Decides whether a user name and password sign in; only a test sets it.</summary>
		public static Func<string, string, bool> Accept { get; set; }

		private readonly string _user;
		private readonly string _password;

		public SingleSignOn(string user, string password, string policy) { _user = user; _password = password; }

		public void AddDefaultAuths() { }

		public void Authenticate(MSNTicket ticket, bool async)
		{
			if (Accept == null || !Accept(_user, _password)) throw new AuthenticationException("Not signed in");
		}
	}
}
