/*
 * Checks a user name and password against one or more account sources and, on success, hands back
 * a user id as text. The composite validator asks each wrapped validator in list order and stops
 * at the first one that accepts. The internal validator matches a one-way hash of the password in
 * the database and returns the account Guid. The Windows validators find the account by SAM name
 * in a machine or domain context, check the credentials there, and return the account's SID.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using Nordetra.Identity.Synchronization;

namespace Pulse
{
	public class CompositeUserNamePasswordValidator : IUserNamePasswordValidator
	{
		/// <summary>
		/// Filled with a copy of the constructor's list, so later changes to the caller's list do
		/// not change which validators run.
		/// </summary>
		List<IUserNamePasswordValidator> _validators = new List<IUserNamePasswordValidator>();

		public CompositeUserNamePasswordValidator(List<IUserNamePasswordValidator> validators)
		{
			foreach (var validator in validators)
			{
				_validators.Add(validator);
			}
		}

		public bool IsValid(string userName, string password, out string userId)
		{
			userId = null;
			try
			{
				foreach (var validator in _validators)
				{
					// The matching validator writes userId directly; when none match, userId keeps
					// whatever the last validator assigned.
					if (validator.IsValid(userName, password, out userId))
					{
						Diag.Utility.Trace(System.Diagnostics.TraceEventType.Information, 10005, null,
							null, "Validated user {0} with {1}.", userName, validator);
						return true;
					}
				}
				return false;
			}
            catch(KeyNotFoundException)
			{
				return false;
			}
		}
	}

	public class InternalUserNamePasswordValidator : IUserNamePasswordValidator
	{
		Data.IDatabase _database;

		public InternalUserNamePasswordValidator(Data.IDatabase database)
		{
			_database = database;
		}

		public bool IsValid(string userName, string password, out string userId)
		{
			userId = null;			
			Guid? accountId;
			// Only the hashed password reaches the database; a null Guid means no matching login.
			if ((accountId = _database.ValidateLogin(userName, PasswordUtility.OneWayEncrypt(password))) != null)
			{								
				userId = accountId.ToString();
				return true;
			}

			return false;
		}
	}

	public abstract class WindowsUserNamePasswordValidator : IUserNamePasswordValidator
	{
		protected abstract PrincipalContext GetContext();
		public bool IsValid(string userName, string password, out string userId)
		{
			userId = null;
			// The context is disposed when this call ends, so GetContext must return a new context
			// on every call.
			using (var context = GetContext())
			{
				
				try
				{
					using (var user = Principal.FindByIdentity(context, IdentityType.SamAccountName, userName))
					{
						// The account must exist under that SAM name and the password must verify;
						// otherwise control falls through to the trace and false.
						if (user != null && 
							context.ValidateCredentials(userName, password, context.Options))
						{
							userId = user.Sid.ToString();
							return true;
						}
					}
					Diag.Utility.Trace(System.Diagnostics.TraceEventType.Information, 10001, null,
							null, "context.ValidateCredentials() returned false");
				}
				catch (PrincipalOperationException e)
				{
					Diag.Utility.Trace(System.Diagnostics.TraceEventType.Information, 10001, e,
							null, "context.ValidateCredentials() got exception");
					return false;
				}
				
			}			
			return false;
		}
	}

    public class LocalWindowsUserNamePasswordValidator : WindowsUserNamePasswordValidator
    {
        protected override PrincipalContext GetContext()
        {
            // Checks accounts in the local machine's store rather than a domain.
            return new PrincipalContext(ContextType.Machine);
        }
    }

    public class DomainWindowsUserNamePasswordValidator : WindowsUserNamePasswordValidator
    {
        public DomainWindowsUserNamePasswordValidator() { }

        public DomainWindowsUserNamePasswordValidator(DomainOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// When set, supplies the domain name and the credentials used to bind to it.
        /// </summary>
        DomainOptions _options;
        protected override PrincipalContext GetContext()
        {
            if (_options == null)
            {   // Use currently logged in domain.
                return new PrincipalContext(ContextType.Domain);
            }
            else
            {
                try
                {   // Use specified domain.
                    // Must use fully qualified domain name - windows does not appear to do domain name to domain controller resolution for ldap.
                    return new PrincipalContext(ContextType.Domain, _options.Domain, null, ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing, _options.UserName, _options.Password);
                }
                catch (PrincipalServerDownException ex)
                {   // Wrap in friendly message and keep original exception just in case.
                    throw new InvalidOperationException(String.Format("The domain '{0}' could not be contacted. Please make sure to use the fully qualified domain name.", _options.Domain), ex);
                }
            }
        }
    }
}
