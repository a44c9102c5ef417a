using System.ServiceModel;
using Pulse.Data;

namespace Pulse
{
	/// <summary>
	/// Configuration settings for performing sync with Active Directory
	/// </summary>
	public class ActiveDirectorySyncSettings
	{
		private string _userName;
		private string _password;
		private string _domain;

		/// <summary>
		/// Needed by callers that create an empty instance and set properties afterwards; each
		/// property set this way is marked dirty.
		/// </summary>
		public ActiveDirectorySyncSettings() { }

		public ActiveDirectorySyncSettings(string domain, string userName, string password)
		{
			_userName = userName;
			_password = password;
			_domain = domain;
		}

		/// <summary>
		/// Gets or sets the username used to query Active Directory.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public string UserName
		{
			get { return _userName; }

			set
			{
				if (_userName != value)
				{
					_userName = value;
					UserNameDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the username has changed since the last reset.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool UserNameDirty
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets the password used to query Active Directory.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public string Password
		{
			get { return _password; }

			set
			{
				if (_password != value)
				{
					_password = value;
					PasswordDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the password has changed since the last reset.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool PasswordDirty
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets the domain of the Active Directory instance to query.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public string Domain
		{
			get { return _domain; }

			set
			{
				if (_domain != value)
				{
					_domain = value;
					DomainDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the domain has changed since the last reset.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool DomainDirty
		{
			get;
			private set;
		}
		/// <summary>
		/// Resets change tracking information for all the instance members on this class.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public void ResetDirty()
		{
			DomainDirty = false;
			PasswordDirty = false;
			UserNameDirty = false;
		}
	}

}
