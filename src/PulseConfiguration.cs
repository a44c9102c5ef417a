/*
 * Reads installation settings from string values under one machine-wide registry key, and writes
 * them under both the native and the 32-bit Wow6432Node paths so either kind of process can find
 * them. Nothing is cached: each property goes to the registry or to the application's appSettings
 * on every access. A fixed default is used when a value is absent or does not parse. The shared
 * instance from Current carries no state of its own. GetSettings reaches the database backend only
 * once a connection string is present.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.Configuration;

namespace Pulse
{
    /// <summary>
    /// Pulse configuration allows changing database connections, location of images, and other non-configurable settings.
    /// </summary>
    public class PulseConfiguration
    {
        /// <summary>
        /// Every getter reads from this path; the 32-bit path below is only written to, by
        /// SetRegistryValue.
        /// </summary>
        internal const string RegistryRoot = @"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse";
        internal const string RegistryRoot32 = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Nordetra\Pulse";
        internal const string ConnectionStringKey = "DatabaseConnectionString";
        internal const string QueueConnectionStringKey = "QueueConnectionString";
        internal const string InstanceIdKey = "InstanceId";
        internal const string VideoEncodingWorkingDirectoryKey = "VideoEncodingWorkingDirectory";
        internal const string VideoEncodingOutputDirectoryKey = "VideoEncodingOutputDirectory";
        internal const string JpegQualityKey = "JpegQuality";
        internal const string ImageScalingQualityKey = "ImageScalingQuality";
        internal const string ImageMaxAgeKey = "ImageMaxAge";
        internal const string JpegPreviewsKey = "JpegPreviews";
        internal const string JpegProgressiveKey = "ProgressiveJpeg";
        internal const string EnableGroupSyncKey = "EnableGroupSync";
        internal const string WorkerMaxRequestsKey = "WorkerMaxRequests";
        /// <summary>
        /// Shared instance returned by Current; since the class keeps no fields, any instance
        /// behaves the same as this one.
        /// </summary>
        private static PulseConfiguration _current = new PulseConfiguration();

        /// <summary>
        /// The database connection string (from the default Sql Server provider), read from the registry.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // Registry.GetValue returns null when the key or the value is absent, so an
                // unconfigured install yields null here.
                return (string)Registry.GetValue(RegistryRoot, ConnectionStringKey, null);
            }
        }

        public string QueueConnectionString
        {
            get
            {
                var obj = (string)Registry.GetValue(RegistryRoot, QueueConnectionStringKey, null);
                // An empty string stored in the registry counts as unset, the same as a missing
                // value.
                if (obj == "")
                    obj = null;
                return obj;
            }
        }

        public string InstanceId
        {
            get
            {
                return (string)Registry.GetValue(RegistryRoot, InstanceIdKey, null);
            }
        }

        public string VideoEncodingWorkingDirectory
        {
            get
            {
                return (string)Registry.GetValue(RegistryRoot, VideoEncodingWorkingDirectoryKey, null);
            }
        }

        public string VideoEncodingOutputDirectory
        {
            get
            {
                return (string)Registry.GetValue(RegistryRoot, VideoEncodingOutputDirectoryKey, null);
            }
        }

        public QueueTopics QueueTopics
        {
            // A new QueueTopics is built on each access from the current InstanceId, which becomes
            // its queue name prefix.
            get { return new QueueTopics(InstanceId); }
        }

        private int GetOSArchitecture()
        {
            // This variable describes the process, so a 32-bit process on 64-bit Windows sees
            // "x86" here and the method returns 32.
            string pa = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");

            // Only the first three characters are compared, ignoring case: "x86" gives 32, "AMD64"
            // or "ARM64" give 64, and an unset variable also gives 32.
            if (!String.IsNullOrEmpty(pa) && String.Compare(pa, 0, "x86", 0, 3, true) != 0)
                return 64;
            else
                return 32;
        }

        private void SetRegistryValue(string valueName, object value)
        {
            // Registry.SetValue creates the key if it does not exist yet.
            Registry.SetValue(RegistryRoot, valueName, value);
            // On 64-bit the value is also copied under the Wow6432Node path, where the registry
            // redirects 32-bit readers, so they see the same setting.
            if (GetOSArchitecture() == 64)
                Registry.SetValue(RegistryRoot32, valueName, value);
        }

        /// <summary>
        /// Update the database connection string (from the default Sql Server provider).
        /// </summary>
        public void SetConnectionString(string connectionString)
        {
            SetRegistryValue(ConnectionStringKey, connectionString);
        }

        /// <summary>
        /// Update the queue connection string
        /// </summary>
        public void SetQueueConnectionString(string queueConnectionString)
        {
            // Null, empty or whitespace values are ignored, so this method never clears a stored
            // queue connection string.
            if (!string.IsNullOrWhiteSpace(queueConnectionString))
            {
                SetRegistryValue(QueueConnectionStringKey, queueConnectionString);
            }
        }

        /// <summary>
        /// Get settings from database.
        /// </summary>
        public Settings GetSettings()
        {
            // Without a connection string a default Settings object is returned and
            // Backend.Current is not touched.
            return (this.ConnectionString == null) ? new Settings() : Backend.Current.Settings.GetSettings();
        }

        /// <summary>
        /// Based on reflection, this is the version number of the running assembly.  For version matching
        /// to releases, typically use the major/minor, which should match the release number, and the build, which should
        /// match the input parameters on the build server.
        /// </summary>
        public static string Version
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The version comes from the file version resource of the assembly file at
                // asm.Location, not from the assembly version.
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(asm.Location);
                return String.Format("{0}.{1}.{2}.{3}", fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart, fileVersion.FilePrivatePart);
            }
        }

        public Type[] RegisteredAuthenticationProviders
        {
            get
            {
                // When the appSettings entry is missing, the fixed list of seven description types
                // below is used.
                if (ConfigurationManager.AppSettings["AuthenticationProviders"] == null)
                {
                    return new[] { typeof(LocalWindowsAuthenticationProviderDescription),
                                   typeof(DomainWindowsAuthenticationProviderDescription),
							                     typeof(WindowsLiveAuthenticationProviderDescription),
                                   typeof(WindowsLiveDirectAuthenticationProviderDescription),
                                   typeof(CustomDirectAuthenticationProviderDescription),
                                   typeof(BuiltinAuthenticationProviderDescription),
                                   typeof(FederatedAuthenticationProviderDescription)
                    };
                }
                else
                {
                    // The entry is a semicolon-separated list of type names; each is resolved with
                    // Type.GetType, and a name that cannot be resolved stays in the array as null.
                    var authenticationProviderTypeStrings = ConfigurationManager.AppSettings["AuthenticationProviders"].Split(new[] { ';' });
                    return authenticationProviderTypeStrings.Select(x => Type.GetType(x)).ToArray();
                }
            }
        }

        public Type[] RegisteredDomainSecurityProviders
        {
            get
            {
                // Without this setting the result holds zero, one or two types, depending on which
                // of the two assemblies can be loaded.
                if (ConfigurationManager.AppSettings["DomainSecurityProviders"] == null)
                {
                    // Type.GetType yields null here if the named assembly is not present, so
                    // null entries are removed.
                    return new[]
                               {
                                   Type.GetType("Pulse.SharePoint.SharePointDomainSecurityProviderDescription, Pulse.SharePoint"),
                                   Type.GetType("Pulse.MSCrm.MSCrmDomainSecurityProviderDescription, Pulse.MSCrm")
                               }.Where(t => t != null).ToArray();
                }
                else
                {
                    var domainSecurityProviderTypeStrings = ConfigurationManager.AppSettings["DomainSecurityProviders"].Split(new[] { ';' });

                    // Unlike the default list, unresolved names from the setting are kept as null
                    // entries.
                    return domainSecurityProviderTypeStrings.Select(x => Type.GetType(x)).ToArray();
                }
            }
        }

        public string ImageCacheFolder
        {
            // Read from the value "ImageCacheLocation", which has no constant of its own.
            get { return (string)Registry.GetValue(RegistryRoot, "ImageCacheLocation", null); }
        }

        public string UtilitiesFolder
        {
            get { return (string)Registry.GetValue(RegistryRoot, "UtilitiesLocation", null); }
        }

        /// <summary>
        /// Every caller shares this one instance; its properties still re-read the registry each
        /// time.
        /// </summary>
        public static PulseConfiguration Current { get { return _current; } }

        /// <summary>
        /// What jpeg quality should be used when scaling and cropping images.  1% = LQ100 (Worse), 100% = LQ 0 (Better)
        /// </summary>
        public int JpegQuality
        {
            get
            {
                int jpegQuality;
                // A missing value or text that is not a whole number, such as "high", falls back
                // to 80.
                if (Int32.TryParse((string)Registry.GetValue(RegistryRoot, JpegQualityKey, null), out jpegQuality))
                {
                    return jpegQuality;
                }
                else
                {
                    return 80;
                }
            }
        }

        public ImageScalingQuality ImageScalingQuality
        {
            get
            {
                ImageScalingQuality isQuality;
                // Enum.TryParse matches the member name case-sensitively here; a missing or
                // unknown name gives Medium.
                if (Enum.TryParse((string)Registry.GetValue(RegistryRoot, ImageScalingQualityKey, null), out isQuality))
                {
                    return isQuality;
                }
                return ImageScalingQuality.Medium;
            }
        }

        /// <summary>
        /// How long in seconds should the browser cache any requests to the Thumbnail service.  (Only applies to cache misses, as cache hits don't hit disk or render the image.)
        /// </summary>
        public int ImageMaxAge
        {
            get
            {
                int imageMaxAge;
                if (Int32.TryParse((string)Registry.GetValue(RegistryRoot, ImageMaxAgeKey, null), out imageMaxAge))
                {
                    return imageMaxAge;
                }
                else
                {
                    // Default is 86400 seconds, one day.
                    return 24 * 60 * 60;
                }
            }
        }

        public bool JpegPreviews
        {
            get
            {
                // The default "true" applies only when the value is missing under an existing key;
                // if the whole key is absent GetValue returns null, the comparison fails and this
                // property is false.
                return String.Compare((string)Registry.GetValue(RegistryRoot, JpegPreviewsKey, "true"), "true", StringComparison.InvariantCultureIgnoreCase) == 0;
            }
        }

        public bool JpegProgressive
        {
            get
            {
                // Same rule as JpegPreviews: any text other than "true" in any letter case, such
                // as "1" or "yes", reads as false.
                return String.Compare((string)Registry.GetValue(RegistryRoot, JpegProgressiveKey, "true"), "true", StringComparison.InvariantCultureIgnoreCase) == 0;
            }
        }

        public int WorkerMaxRequests
        {
            get
            {
                int workerMaxRequests;
                if (Int32.TryParse((string)Registry.GetValue(RegistryRoot, WorkerMaxRequestsKey, null), out workerMaxRequests))
                {
                    return workerMaxRequests;
                }
                else
                {
                    // Default of 100 when the value is missing or not an integer.
                    return 100;
                }
            }
        }

        public bool EnableGroupSync
        {
            get
            {
                // Reads as true when the value is missing and the key exists, or when it holds
                // "true" in any letter case.
                return String.Compare((string)Registry.GetValue(RegistryRoot, EnableGroupSyncKey, "true"), "true", StringComparison.InvariantCultureIgnoreCase) == 0;
            }
        }
    }
}
