using System;
using Pulse.Data;

namespace Pulse
{
	/// <summary>
	/// Contains all the security-related information about the system user interfacing with the application's business component.
	/// </summary>
	public class SecurityContext
	{
		/// <summary>
		/// Gets the account associated with a user session as seen from the application level. In some cases, this may be
		/// different from the executing user's account, for example when the application uses "run as" SSO mechanisms or
		/// when a user account is bound using FBA Integrated SSP to a system admin-specified account.
		/// </summary>
		public Account Account
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value indicating whether this request is associated with the anonymous account.
		/// </summary>
		public bool IsAnonymous
		{
			// Throws if Account is null, since the constructor accepts a null account without
			// checking it.
			get { return this.Account.Id == DatabaseConstants.AccountIds.Anonymous; }
		}
		
		/// <summary>
		/// The account that signed the application-level request, if any. If <c>null</c> the request was not signed at the application
		/// level, i.e. it was a request to the UI layer.
		/// </summary>
		public Account RequestSigner
		{
			get;
			private set;
		}
		
		/// <summary>
		/// A Boolean value indicating whether this user has administrative privileges on Pulse.
		/// </summary>
		public bool IsAdministrator
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Gets a value indicating whether the current account can view all the public content in the current tenant.
		/// </summary>
		public bool CanViewPublicContent
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Gets information about the app used for the current session (if any).
		/// </summary>
		public ClientInfo App
		{
			get;
			private set;
		}

		/// <summary>
		/// Only the account and admin flag are required; a context built without extra arguments
		/// cannot view public content and has no signer or app.
		/// </summary>
		public SecurityContext(Account account, bool isAdministrator, bool canViewPublicContent = false, Account requestSigner = null, ClientInfo app = null)
		{
			this.Account = account;
			this.IsAdministrator = isAdministrator;
			this.CanViewPublicContent = canViewPublicContent;
			this.RequestSigner = requestSigner;
			this.App = app;
		}

		/// <summary>
		/// Gets a value indicating whether the specified entity belongs to the current account's own feed.
		/// </summary>
		/// <param name="entity">An entity.</param>
		public bool Is(IFeed entity)
		{
			var myFeedId = PulseContext.Current.FeedContext.MyFeed.FeedId;
			return myFeedId == entity.FeedId;
		}
	}
}
