using System;
using System.Linq;
using Nordetra.Video.Service.Interface;
using Pulse.Data;

namespace Pulse
{
	/// <summary>
	/// Represents application-level settings.
	/// </summary>
	public class Settings
	{
		private string _lyncApplicationName;
		private string _wordFilter;
		private string[] _wordFilterWords;
		private string _encodingOptions;
		private string[] _encodingOptionsList;
		private string[] _supportedLanguagesList;
		private string _ssoUrl;
		private bool _enableVideoEncoding;
		private bool _enableGpuEncoding;
		private TranscodingEngine _transcodingEngine;
		private string _siteUrl;
		private bool _enableClientAccess;
		private string _smtpHost;
		private int _smtpPort;
		private bool _smtpEnableSsl;
		private string _smtpUsername;
		private string _smtpPassword;
		private bool _smtpUseCloudSettings;
		private IncomingMailType _incomingMailType;
		private string _incomingMailHost;
		private string _incomingMailUsername;
		private string _incomingMailPassword;
		private TimeSpan _incomingMailTaskFrequency;
		private bool _pop3EnableSsl;
		private string _ewsDomain;
		private TimeSpan _messageArchiveTaskFrequency;
		private TimeSpan _messageArchiveTaskMaxAge;
		private string _serialNumber;
		private string _activationCode;
		private bool _forceSsl;
		private string[] _windowsAutoLoginIPRanges;
		private string _userProfileUrl;
		private string _hostSiteUrl;
		private AuthenticationProviderDescription[] _authenticationProviders;
		private DomainSecurityProviderDescription[] _domainSecurityProviders;
		private TimeSpan _scheduledTaskRunMaxAge;
		private TimeSpan _scheduledTaskRunCleanupFrequency;
		private Version _pulseDatabaseVersion;
		private NotificationEmailConfig _notificationEmailConfig;
		private string _defaultLanguage;
		private string _supportedLanguages;

		/// <summary>
		/// Plain fields rather than properties, so callers outside ResetDirty can set or clear them
		/// directly.
		/// </summary>
		internal bool AuthenticationKeyDirty;
		private string _authenticationKey;

		internal bool AuthenticationPrivateKeyDirty;
		private string _authenticationPrivateKey;


		/// <summary>
		/// LogRetentionDaysDirty is not cleared by ResetDirty, so once set it stays set across
		/// saves.
		/// </summary>
		internal bool LogRetentionDaysDirty;
		private int _logRetentionDays;

		#region Property backing fields
		public Settings()
		{
			// Empty arrays rather than null, so a fresh instance hands
			// GetUserNamePasswordValidator a list that gets only the built-in provider added.
			AuthenticationProviders = new AuthenticationProviderDescription[0];
			DomainSecurityProviders = new DomainSecurityProviderDescription[0];
			// These assignments go through the setters, so a new instance starts with both
			// scheduled task dirty flags already set until ResetDirty runs.
			ScheduledTaskRunMaxAge = TimeSpan.FromDays(7);
			ScheduledTaskRunCleanupFrequency = TimeSpan.FromDays(1);
		}

		public string LyncApplicationName
		{
			get { return _lyncApplicationName; }

			set
			{
				if (value != _lyncApplicationName)
				{
					_lyncApplicationName = value;
					LyncApplicationNameDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the Lync application name has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool LyncApplicationNameDirty
		{
			get;
			set;
		}

		public string WordFilter
		{
			get { return _wordFilter; }

			set
			{
				if (_wordFilter != value)
				{
					_wordFilter = value;
					WordFilterDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the word filter has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool WordFilterDirty
		{
			get;
			set;
		}

		public string[] WordFilterWords
		{
			get
			{
				// Cached on first read and never cleared, so words read before WordFilter is later
				// changed stay stale. An empty or null filter gives one empty entry, and "Foo,
				// bar" gives "foo" and "bar".
				return _wordFilterWords ?? (_wordFilterWords = (_wordFilter ?? "").Split(',').Select(x => x.Trim().ToLower()).ToArray());
			}
		}

		public string EncodingOptions
		{
			get { return _encodingOptions; }

			set
			{
				if (_encodingOptions != value)
				{
					_encodingOptions = value;
					EncodingOptionsDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the encoding options have changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool EncodingOptionsDirty
		{
			get;
			set;
		}

		public string[] EncodingOptionsList
		{
			get
			{
				// Cached on first read and not rebuilt when EncodingOptions changes. Entries are
				// trimmed but keep their case, and a null value gives a single empty entry.
				return _encodingOptionsList ?? (_encodingOptionsList = (_encodingOptions ?? "").Split(',').Select(x => x.Trim()).ToArray()); 
			}
		}

		public string[] SupportedLanguagesList
		{
			get 
			{
				// Also cached and not rebuilt when SupportedLanguages changes; "en, fr" gives "en"
				// and "fr".
				return _supportedLanguagesList ?? (_supportedLanguagesList = (_supportedLanguages ?? "").Split(',').Select(x => x.Trim()).ToArray()); 
			}
		}

		public string SsoUrl
		{
			get { return _ssoUrl; }

			set
			{
				if (_ssoUrl != value)
				{
					_ssoUrl = value;
					SsoUrlDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the SSO URL has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool SsoUrlDirty
		{
			get;
			set;
		}

		public bool EnableVideoEncoding
		{
			get { return _enableVideoEncoding; }

			set
			{
				if (_enableVideoEncoding != value)
				{
					_enableVideoEncoding = value;
					EnableVideoEncodingDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the video encoding setting has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool EnableVideoEncodingDirty
		{
			get;
			private set;
		}

		public bool EnableGpuEncoding
		{
			get { return _enableGpuEncoding; }

			set
			{
				if (_enableGpuEncoding != value)
				{
					_enableGpuEncoding = value;
					EnableGpuEncodingDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the GPU encoding setting has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool EnableGpuEncodingDirty
		{
			get;
			private set;
		}

		public TranscodingEngine TranscodingEngine
		{
			get { return _transcodingEngine; }

			set
			{
				if (_transcodingEngine != value)
				{
					_transcodingEngine = value;
					TranscodingEngineDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the transcoding engine has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool TranscodingEngineDirty
		{
			get;
			private set;
		}

		public string SiteUrl
		{
			get { return _siteUrl; }

			set
			{
				if (_siteUrl != value)
				{
					_siteUrl = value;
					SiteUrlDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the site URL has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool SiteUrlDirty
		{
			get;
			private set;
		}

		public bool EnableClientAccess
		{
			get { return _enableClientAccess; }

			set
			{
				if (_enableClientAccess != value)
				{
					_enableClientAccess = value;
					EnableClientAccessDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the client access setting has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool EnableClientAccessDirty
		{
			get;
			private set;
		}

		public string SmtpHost
		{
			get { return _smtpHost; }

			set
			{
				if (_smtpHost != value)
				{
					_smtpHost = value;
					SmtpHostDirty = true;
				}
			}
		}

		internal bool SmtpHostDirty
		{
			get;
			private set;
		}

		public int SmtpPort
		{
			get { return _smtpPort; }

			set
			{
				if (_smtpPort != value)
				{
					_smtpPort = value;
					SmtpPortDirty = true;
				}
			}
		}

		internal bool SmtpPortDirty
		{
			get;
			private set;
		}

		public bool SmtpEnableSsl
		{
			get { return _smtpEnableSsl; }

			set
			{
				if (_smtpEnableSsl != value)
				{
					_smtpEnableSsl = value;
					SmtpEnableSslDirty = true;
				}
			}
		}

		internal bool SmtpEnableSslDirty
		{
			get;
			private set;
		}

		public string SmtpUsername
		{
			get { return _smtpUsername; }

			set
			{
				if (_smtpUsername != value)
				{
					_smtpUsername = value;
					SmtpUsernameDirty = true;
				}
			}
		}

		internal bool SmtpUsernameDirty
		{
			get;
			private set;
		}

		public string SmtpPassword
		{
			get { return _smtpPassword; }

			set
			{
				if (_smtpPassword != value)
				{
					_smtpPassword = value;
					SmtpPasswordDirty = true;
				}
			}
		}

		internal bool SmtpPasswordDirty
		{
			get;
			private set;
		}

		public bool SmtpUseCloudSettings
		{
			get { return _smtpUseCloudSettings; }

			set
			{
				if (_smtpUseCloudSettings != value)
				{
					_smtpUseCloudSettings = value;
					SmtpUseCloudSettingsDirty = true;
				}
			}
		}

		internal bool SmtpUseCloudSettingsDirty
		{
			get;
			private set;
		}

		public IncomingMailType IncomingMailType
		{
			get { return _incomingMailType; }

			set
			{
				if (_incomingMailType != value)
				{
					_incomingMailType = value;
					IncomingMailTypeDirty = true;
				}
			}
		}

		internal bool IncomingMailTypeDirty
		{
			get;
			private set;
		}



		public string IncomingMailHost
		{
			get { return _incomingMailHost; }

			set
			{
				if (_incomingMailHost != value)
				{
					_incomingMailHost = value;
					IncomingMailHostDirty = true;
				}
			}
		}

		internal bool IncomingMailHostDirty
		{
			get;
			private set;
		}

		public string IncomingMailUsername
		{
			get { return _incomingMailUsername; }

			set
			{
				if (_incomingMailUsername != value)
				{
					_incomingMailUsername = value;
					IncomingMailUsernameDirty = true;
				}
			}
		}

		internal bool IncomingMailUsernameDirty
		{
			get;
			private set;
		}

		public string IncomingMailPassword
		{
			get { return _incomingMailPassword; }

			set
			{
				if (_incomingMailPassword != value)
				{
					_incomingMailPassword = value;
					IncomingMailPasswordDirty = true;
				}
			}
		}

		internal bool IncomingMailPasswordDirty
		{
			get;
			private set;
		}

		public TimeSpan IncomingMailTaskFrequency
		{
			get {  return _incomingMailTaskFrequency; }

			set
			{
				if (_incomingMailTaskFrequency != value)
				{
					_incomingMailTaskFrequency = value;
					IncomingMailTaskFrequencyDirty = true;
				}
			}
		}

		internal bool IncomingMailTaskFrequencyDirty
		{
			get;
			private set;
		}

		public bool Pop3EnableSsl
		{
			get { return _pop3EnableSsl; }

			set
			{
				if (_pop3EnableSsl != value)
				{
					_pop3EnableSsl = value;
					Pop3EnableSslDirty = true;
				}
			}
		}

		internal bool Pop3EnableSslDirty
		{
			get;
			private set;
		}

		public string EwsDomain
		{
			get { return _ewsDomain; }

			set
			{
				if (_ewsDomain != value)
				{
					_ewsDomain = value;
					EwsDomainDirty = true;
				}
			}
		}

		internal bool EwsDomainDirty
		{
			get;
			private set;
		}

		public TimeSpan MessageArchiveTaskFrequency
		{
			get { return _messageArchiveTaskFrequency; }

			set
			{
				// Unlike most setters this marks the value dirty even when it is unchanged, so
				// assigning the same value still causes a save.
				_messageArchiveTaskFrequency = value;
				MessageArchiveTaskFrequencyDirty = true;
			}
		}

		internal bool MessageArchiveTaskFrequencyDirty
		{
			get;
			private set;
		}
		
		public TimeSpan MessageArchiveTaskMaxAge
		{
			get { return _messageArchiveTaskMaxAge; }

			set
			{
				_messageArchiveTaskMaxAge = value;
				MessageArchiveTaskMaxAgeDirty = true;
			}
		}

		internal bool MessageArchiveTaskMaxAgeDirty
		{
			get;
			private set;
		}
		
		public string SerialNumber
		{
			get { return _serialNumber; }

			set
			{
				// Marks dirty on every assignment, including assigning the current value.
				_serialNumber = value;
				SerialNumberDirty = true;
			}
		}

		internal bool SerialNumberDirty
		{
			get;
			private set;
		}

		public string ActivationCode
		{
			get { return _activationCode; }

			set
			{
				_activationCode = value;
				ActivationCodeDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the activation code has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool ActivationCodeDirty
		{
			get;
			private set;
		}

		public bool ForceSsl
		{
			get { return _forceSsl; }

			set
			{
				if (_forceSsl != value)
				{
					_forceSsl = value;
					ForceSslDirty = true;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the forced SSL setting has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool ForceSslDirty
		{
			get;
			private set;
		}

		public string[] WindowsAutoLoginIPRanges
		{
			get { return _windowsAutoLoginIPRanges; }

			set
			{
				// Arrays are compared by reference, so the flag is set on every assignment rather
				// than on content changes.
				_windowsAutoLoginIPRanges = value;
				WindowsAutoLoginIPRangesDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the Windows auto-login IP ranges have changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool WindowsAutoLoginIPRangesDirty
		{
			get;
			private set;
		}

		public string UserProfileUrl
		{
			get { return _userProfileUrl; }

			set
			{
				if (_userProfileUrl != value)
				{
					_userProfileUrl = value;
					UserProfileUrlDirty = true;
				}
			}
		}

		internal bool UserProfileUrlDirty
		{
			get;
			private set;
		}

		public string HostSiteUrl
		{
			get { return _hostSiteUrl; }

			set
			{
				if (_hostSiteUrl != value)
				{
					_hostSiteUrl = value;
					HostSiteUrlDirty = true;
				}
			}
		}

		internal bool HostSiteUrlDirty
		{
			get;
			private set;
		}

		public AuthenticationProviderDescription[] AuthenticationProviders
		{
			get { return _authenticationProviders; }

			set
			{
				// Set on every assignment; changes made inside the array's elements do not set
				// this flag.
				_authenticationProviders = value;
				AuthenticationProvidersDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether at least one setting in an authentication provider is dirty and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool AuthenticationProvidersDirty
		{
			get;
			private set;
		}

		public DomainSecurityProviderDescription[] DomainSecurityProviders
		{
			get { return _domainSecurityProviders; }

			set
			{
				_domainSecurityProviders = value;
				DomainSecurityProvidersDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether at least one setting in a domain security provider is dirty and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool DomainSecurityProvidersDirty
		{
			get;
			private set;
		}

		public TimeSpan ScheduledTaskRunMaxAge
		{
			get { return _scheduledTaskRunMaxAge; }

			set
			{
				_scheduledTaskRunMaxAge = value;
				ScheduledTaskRunMaxAgeDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the scheduled task run max age setting was changed.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool ScheduledTaskRunMaxAgeDirty
		{
			get;
			private set;
		}

		public TimeSpan ScheduledTaskRunCleanupFrequency
		{
			get { return _scheduledTaskRunCleanupFrequency; }

			set
			{
				_scheduledTaskRunCleanupFrequency = value;
				ScheduledTaskRunCleanupFrequencyDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the scheduled task run cleanup frequency setting was changed.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool ScheduledTaskRunCleanupFrequencyDirty
		{
			get;
			private set;
		}

		public Version PulseDatabaseVersion
		{
			get { return _pulseDatabaseVersion; }

			set
			{
				_pulseDatabaseVersion = value;
				PulseDatabaseVersionDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the database version has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool PulseDatabaseVersionDirty
		{
			get;
			private set;
		}

		#endregion Property backing fields


		#region Change tracking

		/// <summary>
		/// Gets or sets a value indicating whether the NotificationEmailDisplayName has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool NotificationEmailDisplayNameDirty
		{
			get;
			private set;
		}

		public NotificationEmailConfig NotificationEmailConfig
		{
			get { return _notificationEmailConfig; }

			set
			{
				_notificationEmailConfig = value;
				NotificationEmailConfigDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the notification e-mail configuration has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public bool NotificationEmailConfigDirty
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the DefaultLanguage has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool DefaultLanguageDirty
		{
			get;
			private set;
		}

		public string DefaultLanguage
		{
			get { return _defaultLanguage; }

			set
			{
				_defaultLanguage = value;
				DefaultLanguageDirty = true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the SupportedLanguages has changed and not yet successfully persisted to the database.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal bool SupportedLanguagesDirty
		{
			get;
			private set;
		}

		public string SupportedLanguages
		{
			get { return _supportedLanguages; }

			set
			{
				_supportedLanguages = value;
				SupportedLanguagesDirty = true;
			}
		}

		/// <summary>
		/// Resets change tracking information for all the instance members on this class.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		internal void ResetDirty()
		{
			AuthenticationProvidersDirty = false;
			AuthenticationKeyDirty = false;
			AuthenticationPrivateKeyDirty = false;
			DomainSecurityProvidersDirty = false;
			DefaultLanguageDirty = false;
			EnableVideoEncodingDirty = false;
			EncodingOptionsDirty = false;
			EnableGpuEncodingDirty = false;
			TranscodingEngineDirty = false;
			IncomingMailTypeDirty = false;
			IncomingMailHostDirty = false;
			IncomingMailUsernameDirty = false;
			IncomingMailPasswordDirty = false;
			IncomingMailTaskFrequencyDirty = false;
			SiteUrlDirty = false;
			SmtpHostDirty = false;
			SmtpPortDirty = false;
			SmtpEnableSslDirty = false;
			SmtpUsernameDirty = false;
			SmtpPasswordDirty = false;
			SupportedLanguagesDirty = false;
			Pop3EnableSslDirty = false;
			NotificationEmailConfigDirty = false;
			NotificationEmailDisplayNameDirty = false;
			PulseDatabaseVersionDirty = false;
			MessageArchiveTaskFrequencyDirty = false;
			MessageArchiveTaskMaxAgeDirty = false;
			SerialNumberDirty = false;
			ActivationCodeDirty = false;
			WindowsAutoLoginIPRangesDirty = false;
			UserProfileUrlDirty = false;
			HostSiteUrlDirty = false;
			ForceSslDirty = false;
			SmtpUseCloudSettingsDirty = false;
			ScheduledTaskRunMaxAgeDirty = false;
			ScheduledTaskRunCleanupFrequencyDirty = false;
			SsoUrlDirty = false;
			WordFilterDirty = false;
			LyncApplicationNameDirty = false;
		}

		/// <summary>
		/// Gets the user name and password validator used to perform Pulse authentication.
		/// </summary>
		/// <param name="database">Database from which account information will be read in order to perform authentication.</param>
		/// <returns>A validator.</returns>
		public IUserNamePasswordValidator GetUserNamePasswordValidator(IDatabase database)
		{
			var validators = new System.Collections.Generic.List<IUserNamePasswordValidator>();

			// A null provider array is treated the same as an empty one: only the built-in
			// provider is used.
			var descrs = this.AuthenticationProviders != null ?
				new System.Collections.Generic.List<AuthenticationProviderDescription>(this.AuthenticationProviders) : null;

			if (descrs == null)
			{
				descrs = new System.Collections.Generic.List<AuthenticationProviderDescription>(
					new AuthenticationProviderDescription[] { new BuiltinAuthenticationProviderDescription() });
			}
			else
			{
				// Always put built-in provider first.
				descrs.Insert(0, new BuiltinAuthenticationProviderDescription());
			}

			foreach (var descr in descrs)
			{
				// Descriptions that are not direct providers are skipped, so they take no part in
				// user name and password checks.
				var directDescr = descr as DirectAuthenticationProviderDescription;
				if (directDescr != null)
				{
					validators.Add(directDescr.CreateValidator(database));
				}
			}

			// Validators keep the order built above, so the built-in one is always first.
			return new CompositeUserNamePasswordValidator(validators);
		}

		#endregion Change tracking

		/// <summary>
		/// Gets or sets the Pulse application authentication public key.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public string AuthenticationKey
		{
			get { return _authenticationKey; }

			set
			{
				if (_authenticationKey != value)
				{
					// The dirty flag is set before the field is assigned, the reverse of most
					// setters here; only the end state matters since neither step can fail.
					AuthenticationKeyDirty = true;
					_authenticationKey = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the Pulse application authentication private key.
		/// </summary>
		/// <remarks>This member was created by a T4 template.</remarks>
		public string AuthenticationPrivateKey
		{
			get { return _authenticationPrivateKey; }

			set
			{
				if (_authenticationPrivateKey != value)
				{
					AuthenticationPrivateKeyDirty = true;
					_authenticationPrivateKey = value;
				}
			}
		}

		/// <summary>
		/// Hashes a plaintext to produce alternate text.
		/// </summary>
		/// <param name="plaintext">Text to convert.</param>
		/// <returns>Hashed text.</returns>
		public string Hash(string plaintext)
		{
			return SettingsStore.Hash(this, plaintext);
		}

		/// <summary>
		/// Unhashes a ciphertext to recover original plaintext.
		/// </summary>
		/// <param name="ciphertext">Text to convert.</param>
		/// <returns>Original text.</returns>
		public string Unhash(string ciphertext)
		{
			return SettingsStore.Unhash(this, ciphertext);
		}

		public string ApiUrl
		{
			get
			{
				var siteUri = new Uri(this.SiteUrl);
				// Builds the host from scheme and host only, so any port on SiteUrl is dropped.
				var apiHost = new Uri(siteUri.Scheme + "://api." + siteUri.Host);
				// The trailing slash keeps the last path segment when "services/public" is
				// resolved against this; without it the segment would be replaced.
				var appRoot = new Uri(apiHost, siteUri.AbsolutePath.TrimEnd('/') + "/");
				var serviceRoot = new Uri(appRoot, "services/public");
				return serviceRoot.ToString();
			}
		}

		public int LogRetentionDays
		{
			get { return _logRetentionDays; }

			set
			{
				if (_logRetentionDays != value)
				{
					_logRetentionDays = value;
					LogRetentionDaysDirty = true;
				}
			}
		}
	}
}
