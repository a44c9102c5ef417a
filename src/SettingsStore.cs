/*
 * Loads application settings from database rows into one cached Settings object, writes back only
 * the fields whose dirty flags are set, and keeps scheduled tasks in step with the frequency
 * settings. GetSettings builds the object once and keeps it in _settings until InvalidateSettings
 * or a queue message clears it. Update persists changes and then invalidates, so the next read
 * reloads from the database. Passwords and provider descriptions are RSA-encrypted with hash
 * before storage and decrypted with unhash on load, using the key pair stored among the settings
 * themselves. CDN configurations are kept in their own rows, serialized as whole objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;
using System.Text;
using Nordetra.Scheduling.Data;
using Nordetra.Data;
using Newtonsoft.Json;
using Pulse.Data;
using Task = Nordetra.Scheduling.Data.Task;
using Pulse.IO;
using Nordetra.Video.Service.Interface;
using Newtonsoft.Json.Converters;
using Nordetra.Scheduling;

namespace Pulse
{
	public class SettingsStore
	{
		private IDatabase _database;
		private Nordetra.Scheduling.Data.ISchedulingDatabase _schedulingDatabase;
		private Scheduler _scheduler;
		private string _queueConnectionString;

		private IQueue _queue;

		/// <summary>
		/// Cached settings. Null means the next GetSettings call rebuilds them from the database.
		/// GetSettings, InvalidateSettings and the queue handler read and clear this field without
		/// any locking.
		/// </summary>
		private Settings _settings;

		public SettingsStore( IDatabase database, ISchedulingDatabase schedulingDatabase, string queueConnectionString, IQueue queue )
		{
			_database = database;
			_schedulingDatabase = schedulingDatabase;
			// The scheduler shares the scheduling database and queue connection string. It is used
			// only by the set*Task methods, which create, retune or remove recurring tasks when
			// Update changes their frequencies.
			_scheduler = new Scheduler( _schedulingDatabase, queueConnectionString, PulseTaskInformation.Instance );
			_queueConnectionString = queueConnectionString;

			_queue = queue;

			// subscribe to the queue for cache invalidation publications
			if ( _queue != null )
			{
				// The handler ignores the message payload and only drops the cache. Any
				// publication on this topic, including the one sent by this instance's own
				// InvalidateSettings, makes the next GetSettings reload. With a null queue,
				// invalidation stays local to this store.
				_queue.Subscribe( PulseConfiguration.Current.QueueTopics.InvalidateSettingsCache, s =>
				{
					_settings = null;
				} );
			}
		}

		/// <summary>
		/// Publishes first so that other subscribed stores drop their caches, then clears the local
		/// cache. If the trace call, the topic lookup or Publish throws KeyNotFoundException, the
		/// exception is swallowed and _settings keeps its current value.
		/// </summary>
		public void InvalidateSettings()
		{
			try
			{
				Diag.Utility.Trace( TraceEventType.Verbose, 10012, null, null, "Invalidating settings cache" );

				if ( _queue != null )
				{
					_queue.Publish( PulseConfiguration.Current.QueueTopics.InvalidateSettingsCache, string.Empty );
				}

				_settings = null;
			}
			catch ( KeyNotFoundException )
			{

			}
		}

		/// <summary>
		/// Null or empty input yields null, and GetSettings then assigns Id on that result.
		/// TypeNameHandling.Objects reads the $type names written by serialize, so the concrete
		/// derived description type is rebuilt. The simple assembly format matches on assembly name
		/// without version.
		/// </summary>
		private AuthenticationProviderDescription deserializeAuthenticationProvider( string value )
		{
			if ( string.IsNullOrEmpty( value ) )
			{
				return null;
			}

			return ( AuthenticationProviderDescription )JsonConvert
				.DeserializeObject( value, typeof( AuthenticationProviderDescription ), new JsonSerializerSettings
				{
					TypeNameHandling = TypeNameHandling.Objects,
					TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple
				} );
		}

		/// <summary>
		/// Same scheme as deserializeAuthenticationProvider, applied to domain security provider
		/// descriptions read from their own table.
		/// </summary>
		private DomainSecurityProviderDescription deserializeDomainSecurityProvider( string value )
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			return (DomainSecurityProviderDescription)JsonConvert
				.DeserializeObject(value, typeof(DomainSecurityProviderDescription), new JsonSerializerSettings
				{
					TypeNameHandling = TypeNameHandling.Objects,
					TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple
				});
		}

		/// <summary>
		/// Uses the keys of the cached settings, and loads them from the database first if the
		/// cache is empty.
		/// </summary>
		public string Encrypt(string value)
		{
			var settings = GetSettings();
			return hash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, value);
		}

		/// <summary>
		/// Reverses Encrypt with the private key of the current settings. If no private key is set,
		/// the value is returned unchanged.
		/// </summary>
		public string Decrypt(string value)
		{
			var settings = GetSettings();
			return unhash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, value);
		}

		/// <summary>
		/// Compact JSON with $type entries, so the deserialize methods can restore the concrete
		/// provider type.
		/// </summary>
		private string serialize( AuthenticationProviderDescription provider )
		{
			return JsonConvert.SerializeObject( provider, Formatting.None, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects } );
		}

		private string serialize(DomainSecurityProviderDescription provider)
		{
			return JsonConvert.SerializeObject(provider, Formatting.None, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
		}

		/// <summary>
		/// Static counterpart of Encrypt. It takes the keys from the given Settings rather than
		/// from the cache, so it needs no store instance and no database access.
		/// </summary>
		public static string Hash( Settings settings, string plaintext )
		{
			return hash( settings.AuthenticationKey, settings.AuthenticationPrivateKey, plaintext );
		}

		public static string Unhash( Settings settings, string ciphertext )
		{
			return unhash( settings.AuthenticationKey, settings.AuthenticationPrivateKey, ciphertext );
		}

        /// <summary>
        /// Encrypts value with a public rsa key.
        /// </summary>
        /// <param name="publicKey">A string version of the public key. This must be in base64 format and include the modulus (see RSACryptoServiceProvider.ExportCspBlob method)</param>
        /// <param name="privateKey">A string version of the private key. This must be in base64 format and include the modulus (see RSACryptoServiceProvider.ExportCspBlob method)</param>
        /// <param name="value">The value you want to encrypt</param>
        private static String hash(String publicKey, String privateKey, String value)
        {
            // The guard checks the private key but encrypts with the public key. When no private
            // key is configured, or the value is blank, the value is returned as is, so secrets
            // are stored as plain text until a key pair exists. OAEP with SHA-1 limits the
            // plaintext to key bytes minus 42; for example, a 2048-bit key accepts at most 214
            // UTF-8 bytes, and longer input throws CryptographicException.
            if ( String.IsNullOrWhiteSpace(privateKey) || String.IsNullOrWhiteSpace(value))
                return value;
        
            // Convert the string into a byte[].
            byte[] publicKeyBytes = System.Convert.FromBase64String(publicKey);

            // Create a new instance of RSACryptoServiceProvider.
            using (var RSA = new RSACryptoServiceProvider())
            {
                // Import public key.
                RSA.ImportCspBlob(publicKeyBytes);
                // Encrypt the passed byte array and specify OAEP padding. 
                // OAEP padding is only available on Microsoft Windows XP 
                // or later.  
                byte[] encryptedValue = RSA.Encrypt(Encoding.UTF8.GetBytes(value), true);
                // The ciphertext is as long as the key modulus, so a 2048-bit key gives 256 bytes,
                // or 344 base64 characters. OAEP is randomized, so encrypting the same value twice
                // gives different strings.
                return Convert.ToBase64String(encryptedValue);
            }
        }


        /// <summary>
        /// Decrypts value with a private rsa key.
        /// </summary>
        /// <param name="privateKey">A string version of the private key. This must be in base64 format and include the modulus (see RSACryptoServiceProvider.ExportCspBlob method)</param>
        /// <param name="publicKey">A string version of the public key. This must be in base64 format and include the modulus (see RSACryptoServiceProvider.ExportCspBlob method)</param>
        /// <param name="encryptedValue">The encrypted value you want to decrypt</param>
        /// <returns>The decrypted string</returns>
        private static String unhash(String publicKey, String privateKey, String encryptedValue)
        {
            // Mirrors hash. With no private key, the stored text is returned unchanged, so values
            // saved without keys still read back. With a key set, text that is not base64 throws
            // FormatException, and text not encrypted under the matching public key throws
            // CryptographicException; both escape from GetSettings.
            if ( String.IsNullOrWhiteSpace(privateKey) || String.IsNullOrWhiteSpace(encryptedValue))
                return encryptedValue;
            
            // Convert the string into a byte[].
            byte[] privateKeyBytes = Convert.FromBase64String(privateKey);

            // Create a new instance of RSACryptoServiceProvider.
            using (var RSA = new RSACryptoServiceProvider())
            {
                // Import private key.
                RSA.ImportCspBlob(privateKeyBytes);
              
                // Decrypt the passed byte array using the private key.
                byte[] decryptedValue = RSA.Decrypt(Convert.FromBase64String(encryptedValue), true);

                // Reverses the UTF-8 encoding that hash applied before encrypting.
                return Encoding.UTF8.GetString(decryptedValue);
            }
        }

		/// <summary>
		/// The field is copied into a local so that a concurrent invalidation setting _settings to
		/// null cannot change what this call returns. A new object is fully built before it is
		/// stored, so no caller sees a half-loaded cache.
		/// </summary>
		public Settings GetSettings()
		{
			var settings = _settings;

			if ( settings == null )
			{
				settings = new Settings();

				var rows = _database.ListSettings();

				// First pass: plain values. Unknown ids are ignored, and a repeated id keeps the
				// last value. bool.Parse, int.Parse, Version.Parse and Enum.Parse throw on a
				// malformed value; that aborts the load and leaves the cache empty.
				// IncomingMailType and SmtpEnableSsl instead tolerate bad text.
				foreach ( var row in rows )
				{
					if ( row.Id == SettingId.LyncApplicationName )
					{
						settings.LyncApplicationName = row.Value;
					}

					if ( row.Id == SettingId.AuthenticationKey )
					{
						settings.AuthenticationKey = row.Value;
					}
					if ( row.Id == SettingId.SsoUrl )
					{
						settings.SsoUrl = row.Value;
					}
					if ( row.Id == SettingId.SiteUrl )
					{
						settings.SiteUrl = row.Value;
					}
					if ( row.Id == SettingId.EnableClientAccess )
					{
						settings.EnableClientAccess = bool.Parse( row.Value );
					}
					if ( row.Id == SettingId.SmtpHost )
					{
						settings.SmtpHost = row.Value;
					}
					if ( row.Id == SettingId.SmtpPort )
					{
						settings.SmtpPort = int.Parse( row.Value );
					}
					if ( row.Id == SettingId.SmtpUsername )
					{
						settings.SmtpUsername = row.Value;
					}
					if ( row.Id == SettingId.IncomingMailType )
					{
						IncomingMailType mailType;
						// Accepts either the enum name or its number. Update writes the number,
						// for example "2". If parsing fails, the property keeps its default.
						if ( Enum.TryParse( row.Value, out mailType ) )
							settings.IncomingMailType = mailType;
					}
					if ( row.Id == SettingId.IncomingMailHost )
					{
						settings.IncomingMailHost = row.Value;
					}
					if ( row.Id == SettingId.IncomingMailUsername )
					{
						settings.IncomingMailUsername = row.Value;
					}
					if ( row.Id == SettingId.IncomingMailTaskFrequency )
					{
						// Stored as whole seconds, so "300" becomes five minutes. Update writes
						// TotalSeconds, so only whole-second spans survive this int.Parse.
						settings.IncomingMailTaskFrequency = TimeSpan.FromSeconds( int.Parse( row.Value ) );
					}
					if ( row.Id == SettingId.Pop3EnableSsl )
					{
						settings.Pop3EnableSsl = bool.Parse( row.Value );
					}
					if ( row.Id == SettingId.EwsDomain )
					{
						settings.EwsDomain = row.Value;
					}
					if ( row.Id == SettingId.NotificationEmailConfig )
					{
						settings.NotificationEmailConfig = NotificationEmailConfig.Deserialize( row.Value );
					}
					if ( row.Id == SettingId.MessageArchiveTaskFrequency )
					{
						settings.MessageArchiveTaskFrequency = TimeSpan.FromSeconds( int.Parse( row.Value ) );
					}
					if ( row.Id == SettingId.MessageArchiveTaskMaxAge )
					{
						settings.MessageArchiveTaskMaxAge = TimeSpan.FromSeconds( int.Parse( row.Value ) );
					}
					if ( row.Id == SettingId.SerialNumber )
					{
						settings.SerialNumber = row.Value;
					}
					if ( row.Id == SettingId.ActivationCode )
					{
						settings.ActivationCode = row.Value;
					}
					if ( row.Id == SettingId.SmtpEnableSsl )
					{
						bool enableSsl;
						// A null or unparsable value is read as false rather than throwing.
						if ( !bool.TryParse( row.Value, out enableSsl ) )
							enableSsl = false;
						settings.SmtpEnableSsl = enableSsl;
					}
					if ( row.Id == SettingId.WindowsAutoLoginIPRanges && row.Value != null )
					{
						settings.WindowsAutoLoginIPRanges = row.Value.Split( ',' );
					}
					if ( row.Id == SettingId.UserProfileUrl )
					{
						settings.UserProfileUrl = row.Value;
					}
					if ( row.Id == SettingId.HostSiteUrl )
					{
						settings.HostSiteUrl = row.Value;
					}
					if ( row.Id == SettingId.ForceSsl )
					{
						// Convert.ToBoolean returns false for null, accepts "True" or "false" in
						// any case, and throws FormatException for anything else.
						settings.ForceSsl = Convert.ToBoolean( row.Value );
					}
					if ( row.Id == SettingId.SmtpUseCloudSettings )
					{
						settings.SmtpUseCloudSettings = Convert.ToBoolean( row.Value );
					}
					if ( row.Id == SettingId.ScheduledTaskRunMaxAge )
					{
						// Units differ between settings: this one is whole days, the next is
						// milliseconds, and the archive settings are seconds.
						settings.ScheduledTaskRunMaxAge = TimeSpan.FromDays( int.Parse( row.Value ) );
					}
					if ( row.Id == SettingId.ScheduledTaskRunCleanupFrequency )
					{
						// Milliseconds in an int cap this value at int.MaxValue, 2147483647 ms,
						// which is about 24.8 days.
						settings.ScheduledTaskRunCleanupFrequency = TimeSpan.FromMilliseconds( int.Parse( row.Value ) );
					}
					if ( row.Id == SettingId.PulseDatabaseVersion )
					{
						settings.PulseDatabaseVersion = Version.Parse( row.Value );
					}
					if ( row.Id == SettingId.AuthenticationKey )
					{
						settings.AuthenticationKey = row.Value;
					}
					if ( row.Id == SettingId.AuthenticationPrivateKey )
					{
						settings.AuthenticationPrivateKey = row.Value;
					}
					if ( row.Id == SettingId.WordFilter )
					{
						settings.WordFilter = row.Value;
					}
					if ( row.Id == SettingId.EnableVideoEncoding )
					{
						settings.EnableVideoEncoding = Convert.ToBoolean( row.Value );
					}
					if ( row.Id == SettingId.EncodingOptions )
					{
						settings.EncodingOptions = row.Value;
					}
					if ( row.Id == SettingId.TranscodingEngine )
					{
						// Enum.Parse accepts the name that Update writes through ToString. Its
						// number also parses, but a value outside both throws.
						settings.TranscodingEngine = ( TranscodingEngine )Enum.Parse( typeof( TranscodingEngine ), row.Value );
					}
					if ( row.Id == SettingId.EnableGpuEncoding )
					{
						settings.EnableGpuEncoding = Convert.ToBoolean( row.Value );
					}

					if ( row.Id == SettingId.DefaultLaungage )
					{
						settings.DefaultLanguage = row.Value;
					}

					if ( row.Id == SettingId.SupportedLanguages )
					{
						settings.SupportedLanguages = row.Value;
					}
					if(row.Id == SettingId.LogRetentionDays)
					{
						settings.LogRetentionDays = Int32.Parse(row.Value);
					}
				}

				// encrypted values
				foreach (var row in rows)
				{
					if (row.Id == SettingId.SmtpPassword)
					{
						settings.SmtpPassword = unhash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, row.Value);
					}
					if (row.Id == SettingId.IncomingMailPassword)
					{
						settings.IncomingMailPassword = unhash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, row.Value);
					}
					// Only the presence of this row matters; its value is never read. Without the
					// row, AuthenticationProviders keeps its default. With it, every entry in the
					// provider table is loaded, the table's Id overrides any id in the JSON, and
					// the fields are decrypted through unhash.
					if (row.Id == SettingId.AuthenticationProviders)
					{
						var providers = new List<AuthenticationProviderDescription>();
						foreach (var authenticationProvider in _database.ListAuthenticationProviders())
						{
							AuthenticationProviderDescription provider = deserializeAuthenticationProvider(authenticationProvider.Settings);
							provider.Id = authenticationProvider.Id;
							provider.Decrypt(s => unhash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, s));
							providers.Add(provider);
						}
						settings.AuthenticationProviders = providers.ToArray();
					}
					// Same marker-row pattern as authentication providers, reading the domain
					// security provider table.
					if (row.Id == SettingId.DomainSecurityProviders)
					{
						var providers = new List<DomainSecurityProviderDescription>();
						foreach (var domainSecurityProvider in _database.ListDomainSecurityProviders())
						{
							DomainSecurityProviderDescription provider = deserializeDomainSecurityProvider(domainSecurityProvider.Settings);
							provider.Id = domainSecurityProvider.Id;
							provider.Decrypt(s => unhash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, s));
							providers.Add(provider);
						}
						settings.DomainSecurityProviders = providers.ToArray();
					}
				}

				// Clears the dirty flags, so Update writes only changes made after this load.
				settings.ResetDirty();

				_settings = settings;
			}

			return settings;
		}

		/// <summary>
		/// Writes each dirty field as its own row update. Only the two provider blocks run inside
		/// Retry.SnapshotTransaction, and they run first. A dirty private key forces every secret
		/// to be encrypted again, because the in-memory values are plain text and the keys written
		/// near the end must be able to decrypt them.
		/// </summary>
		public void Update( Settings settings, FeedStore feedStore )
		{
			if ( settings.AuthenticationProvidersDirty || settings.AuthenticationPrivateKeyDirty )
			{
				Retry.SnapshotTransaction( () =>
				{
					// Runs inside the same retried transaction as the provider writes, so a retry
					// repeats it together with them.
					feedStore.UpdateFeedSourceCredentials( settings, settings );
					var existingProviders = _database.ListAuthenticationProviders();
					// Upsert by Id. Each stored copy comes from GetSecureCopy with hash as its
					// transform, the inverse of the Decrypt call with unhash in GetSettings.
					foreach ( var provider in settings.AuthenticationProviders )
					{
						if ( existingProviders.Any( x => x.Id == provider.Id ) )
						{
							_database.UpdateAuthenticationProvider( provider.Id, serialize( provider.GetSecureCopy( s => hash( settings.AuthenticationKey, settings.AuthenticationPrivateKey, s ) ) ) );
						}
						else
						{
							_database.CreateAuthenticationProvider( provider.Id, serialize( provider.GetSecureCopy( s => hash( settings.AuthenticationKey, settings.AuthenticationPrivateKey, s ) ) ) );
						}
					}

					// The settings list is treated as the complete set. For example, existing
					// {A,B} and new {B,C} give B updated, C created and A deleted; an empty array
					// deletes all of them.
					foreach ( var existingProvider in existingProviders )
					{
						if ( !settings.AuthenticationProviders.Any( x => x.Id == existingProvider.Id ) )
						{
							_database.DeleteAuthenticationProvider( existingProvider.Id );
						}
					}
				} );
			}

			// Same upsert-then-delete sync for domain security providers. It runs in its own
			// transaction and has no feed credential step.
			if (settings.DomainSecurityProvidersDirty || settings.AuthenticationPrivateKeyDirty)
			{
				Retry.SnapshotTransaction(() =>
				{
					var existingProviders = _database.ListDomainSecurityProviders();
					foreach (var provider in settings.DomainSecurityProviders)
					{
						if (existingProviders.Any(x => x.Id == provider.Id))
						{
							_database.UpdateDomainSecurityProvider(provider.Id, serialize(provider.GetSecureCopy(s => hash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, s))));
						}
						else
						{
							_database.CreateDomainSecurityProvider(provider.Id, serialize(provider.GetSecureCopy(s => hash(settings.AuthenticationKey, settings.AuthenticationPrivateKey, s))));
						}
					}

					foreach (var existingProvider in existingProviders)
					{
						if (!settings.DomainSecurityProviders.Any(x => x.Id == existingProvider.Id))
						{
							_database.DeleteDomainSecurityProvider(existingProvider.Id);
						}
					}
				});
			}

			if ( settings.LyncApplicationNameDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.LyncApplicationName, settings.LyncApplicationName ) );
			}
			if ( settings.SiteUrlDirty )
			{
				while ( settings.SiteUrl.EndsWith( "/" ) )
				{
					settings.SiteUrl = settings.SiteUrl.Substring( 0, settings.SiteUrl.Length - 1 );
				}
				_database.UpdateSetting( new SettingRow( SettingId.SiteUrl, settings.SiteUrl ) );
			}
			if ( settings.EnableClientAccessDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.EnableClientAccess, settings.EnableClientAccess.ToString() ) );
			}
			if ( settings.SsoUrlDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SsoUrl, settings.SsoUrl ) );
			}
			if ( settings.SmtpHostDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SmtpHost, settings.SmtpHost ) );
			}
			if ( settings.SmtpPortDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SmtpPort, settings.SmtpPort.ToString() ) );
			}
			if ( settings.SmtpEnableSslDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SmtpEnableSsl, settings.SmtpEnableSsl.ToString() ) );
			}
			if ( settings.SmtpUsernameDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SmtpUsername, settings.SmtpUsername ) );
			}
			if ( settings.SmtpPasswordDirty || settings.AuthenticationPrivateKeyDirty )
			{
				// The password is rewritten whenever the key pair changes. If the private key was
				// cleared, hash returns it as plain text.
				_database.UpdateSetting( new SettingRow( SettingId.SmtpPassword, hash(settings.AuthenticationKey,settings.AuthenticationPrivateKey,settings.SmtpPassword) ) );
			}
			if ( settings.IncomingMailTypeDirty )
			{
				// Stored as the enum's number; GetSettings reads it back with Enum.TryParse.
				_database.UpdateSetting( new SettingRow( SettingId.IncomingMailType, ( ( int )settings.IncomingMailType ).ToString() ) );
			}
			if ( settings.IncomingMailHostDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.IncomingMailHost, settings.IncomingMailHost ) );
			}
			if ( settings.IncomingMailUsernameDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.IncomingMailUsername, settings.IncomingMailUsername ) );
			}
			if ( settings.IncomingMailPasswordDirty || settings.AuthenticationPrivateKeyDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.IncomingMailPassword, hash(settings.AuthenticationKey, settings.AuthenticationPrivateKey,settings.IncomingMailPassword ) ) );
			}
			if ( settings.IncomingMailTaskFrequencyDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.IncomingMailTaskFrequency, settings.IncomingMailTaskFrequency.TotalSeconds.ToString() ) );
			}
			// Rescheduling uses the current values of both settings, because a type change alone
			// can switch the task between queued and not queued.
			if ( settings.IncomingMailTaskFrequencyDirty || settings.IncomingMailTypeDirty )
			{
				setIncomingMailTask( settings.IncomingMailType, settings.IncomingMailTaskFrequency );
			}
			if ( settings.Pop3EnableSslDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.Pop3EnableSsl, settings.Pop3EnableSsl.ToString() ) );
			}
			if ( settings.EwsDomainDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.EwsDomain, settings.EwsDomain ) );
			}
			if ( settings.NotificationEmailConfigDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.NotificationEmailConfig, settings.NotificationEmailConfig.Serialize() ) );
			}
			if ( settings.MessageArchiveTaskFrequencyDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.MessageArchiveTaskFrequency, settings.MessageArchiveTaskFrequency.TotalSeconds.ToString() ) );
				// The archive task is retuned right after its frequency is stored. A zero
				// frequency removes the task.
				setMessageArchiveTask( settings.MessageArchiveTaskFrequency );
			}
			if ( settings.MessageArchiveTaskMaxAgeDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.MessageArchiveTaskMaxAge, settings.MessageArchiveTaskMaxAge.TotalSeconds.ToString() ) );
			}
			if ( settings.SerialNumberDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SerialNumber, settings.SerialNumber ) );
			}
			if ( settings.ActivationCodeDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.ActivationCode, settings.ActivationCode ) );
			}
			if ( settings.WindowsAutoLoginIPRangesDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.WindowsAutoLoginIPRanges, string.Join( ",", settings.WindowsAutoLoginIPRanges ) ) );
			}
			if ( settings.UserProfileUrlDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.UserProfileUrl, settings.UserProfileUrl ) );
			}
			if ( settings.HostSiteUrlDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.HostSiteUrl, settings.HostSiteUrl ) );
			}
			if ( settings.ForceSslDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.ForceSsl, settings.ForceSsl.ToString() ) );
			}
			if ( settings.SmtpUseCloudSettingsDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.SmtpUseCloudSettings, settings.SmtpUseCloudSettings.ToString() ) );
			}
			if ( settings.ScheduledTaskRunMaxAgeDirty )
			{
				// Stored in days to match FromDays on load, so a fractional span such as 1.5 days
				// is written as "1.5".
				_database.UpdateSetting( new SettingRow( SettingId.ScheduledTaskRunMaxAge, settings.ScheduledTaskRunMaxAge.TotalDays.ToString() ) );
			}
			if ( settings.ScheduledTaskRunCleanupFrequencyDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.ScheduledTaskRunCleanupFrequency, settings.ScheduledTaskRunCleanupFrequency.TotalMilliseconds.ToString() ) );
				// Frequency is stored in milliseconds to match FromMilliseconds on load, then the
				// cleanup task is retuned.
				setScheduleTaskRunCleanupTask( settings.ScheduledTaskRunCleanupFrequency );
			}
			if ( settings.PulseDatabaseVersionDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.PulseDatabaseVersion, settings.PulseDatabaseVersion.ToString() ) );
			}
			if ( settings.AuthenticationKeyDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.AuthenticationKey, settings.AuthenticationKey ) );
			}
			// The new keys are stored only after the secrets above were encrypted with them.
			if ( settings.AuthenticationPrivateKeyDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.AuthenticationPrivateKey, settings.AuthenticationPrivateKey ) );
			}
			if ( settings.WordFilterDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.WordFilter, settings.WordFilter ) );
			}

			if ( settings.EnableVideoEncodingDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.EnableVideoEncoding, settings.EnableVideoEncoding.ToString() ) );
			}

			if ( settings.EncodingOptionsDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.EncodingOptions, settings.EncodingOptions ) );
			}

			if ( settings.EnableGpuEncodingDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.EnableGpuEncoding, settings.EnableGpuEncoding.ToString() ) );
			}

			if ( settings.TranscodingEngineDirty )
			{
				_database.UpdateSetting( new SettingRow( SettingId.TranscodingEngine, settings.TranscodingEngine.ToString() ) );
			}

			if (settings.SupportedLanguagesDirty)
			{
				_database.UpdateSetting(new SettingRow(SettingId.SupportedLanguages, settings.SupportedLanguages));
			}
			if (settings.DefaultLanguageDirty)
			{
				_database.UpdateSetting(new SettingRow(SettingId.DefaultLaungage, settings.DefaultLanguage));
			}
			if(settings.LogRetentionDaysDirty)
			{
				_database.UpdateSetting(new SettingRow(SettingId.LogRetentionDays, settings.LogRetentionDays.ToString()));
			}
			// The caller's object is marked clean before invalidation. The next GetSettings
			// reloads from the database rather than reusing the caller's instance.
			settings.ResetDirty();

			InvalidateSettings();
		}

		/// <summary>
		/// Zero means disabled. With no task and a nonzero frequency, a task is created that starts
		/// now. With no task and zero, nothing happens. With a task and zero, it is unscheduled.
		/// Otherwise only its period changes. SingleOrDefault throws if more than one task of this
		/// type exists.
		/// </summary>
		private void setScheduleTaskRunCleanupTask( TimeSpan cleanupFrequency )
		{
			Task task = _scheduler.GetTasks( ( int )PulseTaskType.CleanupScheduledTaskRuns ).SingleOrDefault();
			if ( task == null )
			{
				if ( cleanupFrequency != TimeSpan.Zero )
				{
					task = new Task( Guid.NewGuid(), "Cleanup ScheduledTaskRun table", ( int )PulseTaskType.CleanupScheduledTaskRuns, DateTime.UtcNow, cleanupFrequency, true );
					_scheduler.Schedule( task );
				}
				return;
			}

			if ( cleanupFrequency == TimeSpan.Zero )
			{
				_scheduler.Unschedule( task );
				return;
			}

			task.Period = cleanupFrequency;
			_scheduler.UpdateTaskPeriod( task.Id, task.Period );
		}


		/// <summary>
		/// Same create, unschedule or retune rules as setScheduleTaskRunCleanupTask, applied to the
		/// message archive task.
		/// </summary>
		private void setMessageArchiveTask( TimeSpan archiveFrequency )
		{
			Task task = _scheduler.GetTasks( ( int )PulseTaskType.ArchiveMessages ).SingleOrDefault();
			if ( task == null )
			{
				if ( archiveFrequency != TimeSpan.Zero )
				{
					task = new Task( Guid.NewGuid(), "Message Archive Task", ( int )PulseTaskType.ArchiveMessages, DateTime.UtcNow, archiveFrequency, true );
					_scheduler.Schedule( task );
				}
				return;
			}

			if ( archiveFrequency == TimeSpan.Zero )
			{
				_scheduler.Unschedule( task );
				return;
			}

			task.Period = archiveFrequency;
			_scheduler.UpdateTaskPeriod( task.Id, task.Period );
		}

		private void setIncomingMailTask( IncomingMailType type, TimeSpan pollFrequency )
		{
			Task task = _scheduler.GetTasks( ( int )PulseTaskType.IncomingMailPoll ).SingleOrDefault();
			// The task is queued for every mail type except Sfs. The flag is fixed when a task is
			// created.
			bool queuedTask = type != IncomingMailType.Sfs;
			if ( task == null )
			{
				if ( pollFrequency != TimeSpan.Zero )
				{
					task = new Task( Guid.NewGuid(), "Incoming Mail Poll Task", ( int )PulseTaskType.IncomingMailPoll, DateTime.UtcNow, pollFrequency, queuedTask );
					_scheduler.Schedule( task );
				}
				return;
			}

			if ( pollFrequency == TimeSpan.Zero )
			{
				_scheduler.Unschedule( task );
				return;
			}

			// If the task type is changing, we need to delete the old task and create a new one.
			if ( task.QueuedTask == queuedTask )
			{
				task.Period = pollFrequency;
				_scheduler.UpdateTaskPeriod( task.Id, task.Period );
			}
			else
			{
				_scheduler.Unschedule( task );
				task = new Task( Guid.NewGuid(), "Incoming Mail Poll Task", ( int )PulseTaskType.IncomingMailPoll, DateTime.UtcNow, pollFrequency, queuedTask );
				_scheduler.Schedule( task );
			}
		}

		/// <summary>
		/// The config Id must be a Guid string, or new Guid throws FormatException. CreatedBy comes
		/// from the current security context, so this needs a signed-in account.
		/// </summary>
		public void CreateCdn(CdnConfig cdnConfig)
		{
			var cdn = new CdnRow();
			cdn.Config = cdnConfig.Serialize();
			cdn.Id = new Guid(cdnConfig.Id);
			cdn.Name = cdnConfig.Name;
			cdn.CreatedBy = PulseContext.Current.SecurityContext.Account.Id;
			cdn.Disabled = cdnConfig.Disabled;
			cdn.ForVideo = cdnConfig.ForVideo;
			cdn.ForDocument = cdnConfig.ForDocument;
			_database.CreateCdn(cdn);
		}

		/// <summary>
		/// Only the serialized Config column is used to build each result. The Name, Disabled and
		/// usage columns are written for the table but not read here. All rows are materialized
		/// before returning.
		/// </summary>
		public IEnumerable<CdnConfig> GetCdnConfigs()
		{
			var rows = _database.ListCdn();
			var cdns = new List<CdnConfig>();
			foreach (var row in rows)
			{
				cdns.Add(CdnConfig.Deserialize(row.Config));
			}
			return cdns;
		}

		public void DeleteCdn(Guid cdnId)
		{
			_database.DeleteCdn(cdnId);
		}

		/// <summary>
		/// Builds the row the same way CreateCdn does. CreatedBy is set to the account doing the
		/// update, not carried over from the original row.
		/// </summary>
		public void UpdateCdn(CdnConfig cdnConfig)
		{
			var cdn = new CdnRow();
			
			cdn.Config = cdnConfig.Serialize();
			cdn.Id = new Guid(cdnConfig.Id);
			cdn.Name = cdnConfig.Name;
			cdn.Disabled = cdnConfig.Disabled;
			cdn.CreatedBy = PulseContext.Current.SecurityContext.Account.Id;
			cdn.ForDocument = cdnConfig.ForDocument;
			cdn.ForVideo = cdnConfig.ForVideo;
			_database.UpdateCdn(cdn);
		}

	}
}
