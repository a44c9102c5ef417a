/*
 * Strategies for building and parsing the addresses that notification mail uses.
 * StaticNotificationEmailConfig sends everything from one fixed address and parses nothing.
 * DynamicDomainNotificationEmailConfig varies the local part under a domain.
 * DynamicPlussingNotificationEmailConfig appends a +tag to one user. A notification's Guid is
 * encoded into a tag so that ParseNotificationAddress can recover it from a reply. Configs are
 * stored as JSON with embedded type names, and a binder limits those names to subclasses of this
 * base.
 */
using System;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Pulse
{
    public abstract class NotificationEmailConfig
    {
        // NOTE: If these change, update the ConfigureNotificationEmail webpage as well.
        [JsonIgnore]
        public static string MyPrefix = "my";
        [JsonIgnore]
        public static string NotificationPrefix = "notification";
        
        public abstract MailAddress GetNotificationAddress(Guid id);
        
        public abstract MailAddress GetMyFeedAddress();
        public abstract MailAddress GetDefaultNotificationFromAddress();
        public abstract MailAddress GetPageAddress(string pageName);

        [JsonIgnore]
        public abstract string PageAddressPrefix { get; }
        [JsonIgnore]
        public abstract string PageAddressSuffix { get; }
        
        public abstract string ParsePageAddress(string address);
        public abstract Guid? ParseNotificationAddress(string address);

		[JsonProperty("displayName", Required = Required.Always)]
		public string DisplayName { get; set; }

        /// <summary>
        /// Each subclass sets this in its constructor. It is false only for the static form.
        /// </summary>
        [JsonIgnore]
        public bool PageCanHaveAddress { get; protected set; }

        /// <summary>
        /// Any exception from MailAddress, such as on a null, empty or malformed string, becomes
        /// null. Callers test for null instead of catching.
        /// </summary>
        public static MailAddress TryParse(string address)
        {
            try
            {
                return new MailAddress(address);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // NOTE: TypeNameHandling.All will not allow us to deserialize into an appropriate concrete class, which is the main point of this method.
        public static NotificationEmailConfig Deserialize(string input)
        {
            // Blank input gives null rather than an error.
            if (String.IsNullOrWhiteSpace(input))
                return null;
            try
            {
                // Only cast and serialization errors are wrapped in
                // NotificationEmailConfigException. Others, such as JsonReaderException for
                // malformed text, propagate unchanged.
                return (NotificationEmailConfig)JsonConvert.DeserializeObject(input, serializerSettings);
            }
            catch (InvalidCastException ex)
            {
                throw new NotificationEmailConfigException("Encountered exception deserializing json.", ex);
            }
            catch (JsonSerializationException ex)
            {
                throw new NotificationEmailConfigException("Encountered exception deserializing json.", ex);
            }
        }

        public string Serialize()
        {
            // TypeNameHandling.Objects writes a $type property, which Deserialize uses to recreate
            // the concrete subclass.
            return JsonConvert.SerializeObject(this, Formatting.None, serializerSettings);
        }

        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
            TypeNameHandling = TypeNameHandling.Objects,
            Binder = new NotificationEmailConfigBinder(),
        };

        private sealed class NotificationEmailConfigBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Every $type in the input passes through here. A name that doesn't resolve, or
                // any type outside this hierarchy, fails the whole read.
                var type = base.BindToType(assemblyName, typeName);
                if (type == null || !typeof(NotificationEmailConfig).IsAssignableFrom(type))
                    throw new JsonSerializationException("Unexpected type in notification email config.");
                return type;
            }
        }
    }

    public class StaticNotificationEmailConfig : NotificationEmailConfig
    {
        public StaticNotificationEmailConfig()
        {
            PageCanHaveAddress = false;
        }

        [JsonIgnore]
        public override string PageAddressPrefix { get { return null; } }
        [JsonIgnore]
        public override string PageAddressSuffix { get { return null; } }

        [JsonProperty("email", Required = Required.Always)]
        public string Email { get; set; }

        /// <summary>
        /// The id is ignored, so every notification shares one address and ParseNotificationAddress
        /// can't recover it.
        /// </summary>
        public override MailAddress GetNotificationAddress(Guid id)
        {
            return new MailAddress(Email, DisplayName);
        }

        public override MailAddress GetMyFeedAddress()
        {
            return null;
        }

        public override MailAddress GetDefaultNotificationFromAddress()
        {
            return new MailAddress(Email, DisplayName);
        }

        public override MailAddress GetPageAddress(string pageName)
        {
            return null;
        }

        public override string ParsePageAddress(string address)
        {
            return null;
        }

        public override Guid? ParseNotificationAddress(string address)
        {
            return null;
        }
    }

    public class DynamicDomainNotificationEmailConfig : NotificationEmailConfig
    {
        public DynamicDomainNotificationEmailConfig()
        {
            PageCanHaveAddress = true;
        }

        [JsonIgnore]
        public override string PageAddressPrefix { get { return null; } }
        [JsonIgnore]
        public override string PageAddressSuffix { get { return Domain; } }

        [JsonProperty("domain", Required = Required.Always)]
        public string Domain { get; set; }

        public override MailAddress GetNotificationAddress(Guid id)
        {
            // This produces "notification+TAG@Domain". ParseNotificationAddress accepts only a
            // 25-character alphanumeric TAG, so this encoding must yield that form.
            return new MailAddress(String.Format("{0}+{1}@{2}", NotificationPrefix, EmailGuidEncoding.FromGuid(id), Domain), DisplayName);
        }

        public override MailAddress GetMyFeedAddress()
        {
            return new MailAddress(String.Format("{0}@{1}", MyPrefix, Domain), DisplayName);
        }

        public override MailAddress GetDefaultNotificationFromAddress()
        {
            return new MailAddress(String.Format("{0}@{1}", NotificationPrefix, Domain), DisplayName);
        }

        public override MailAddress GetPageAddress(string pageName)
        {
            // pageName becomes the entire local part. Characters MailAddress rejects make this
            // throw FormatException.
            return new MailAddress(String.Format("{0}@{1}", pageName, Domain), DisplayName);
        }

        public override string ParsePageAddress(string address)
        {
            // This returns the local part of any valid address without checking the domain.
            // "my@Domain" yields "my".
            var mail = TryParse(address);
            if (mail != null)
            {
                return mail.User;
            }
            return null;
        }

        public override Guid? ParseNotificationAddress(string address)
        {
            var mail = TryParse(address);
            if (mail != null)
            {
                // The $ anchors the tag to the end of the local part. "notification+TAG" matches
                // only when TAG is exactly 25 letters or digits, and a 24-character tag gives
                // null.
                Regex r = new Regex(@"\+(?<emailId>[a-zA-Z0-9]{25})$");
                Match match = r.Match(mail.User);
                if (match.Success)
                {
                    return EmailGuidEncoding.ToGuid(match.Groups["emailId"].Value);
                }
            }
            return null;
        }
    }

    public class DynamicPlussingNotificationEmailConfig : NotificationEmailConfig
    {
        public DynamicPlussingNotificationEmailConfig()
        {
            PageCanHaveAddress = true;
        }

        [JsonIgnore]
        public override string PageAddressPrefix { get{ return User; } }
        [JsonIgnore]
        public override string PageAddressSuffix { get{ return Domain; } }

        [JsonProperty("user", Required = Required.Always)]
        public string User { get; set; }
        
        [JsonProperty("domain", Required = Required.Always)]
        public string Domain { get; set; }

        public override MailAddress GetNotificationAddress(Guid id)
        {
            // This produces "User+TAG@Domain", which ParseNotificationAddress in this class reads
            // back.
            return new MailAddress(String.Format("{0}+{1}@{2}", User, EmailGuidEncoding.FromGuid(id), Domain), DisplayName);
        }

        public override MailAddress GetMyFeedAddress()
        {
            // This gives "User+my@Domain", for which ParsePageAddress returns "my".
            return new MailAddress(String.Format("{0}+{1}@{2}", User, MyPrefix, Domain), DisplayName);
        }

        public override MailAddress GetDefaultNotificationFromAddress()
        {
            // The bare User@Domain has no tag, so neither parser in this class finds anything in
            // it.
            return new MailAddress(String.Format("{0}@{1}", User, Domain), DisplayName);
        }

        public override MailAddress GetPageAddress(string pageName)
        {
            return new MailAddress(String.Format("{0}+{1}@{2}", User, pageName, Domain), DisplayName);
        }

        public override string ParsePageAddress(string address)
        {
            // This works on the raw string without MailAddress validation. For "u+a+b@d" the first
            // '+' matches and the greedy group takes "a+b". "u+sales@d" yields "sales", and an
            // address with no '+' before '@' yields null.
            Regex r = new Regex(@"\+(?<afterPlus>[^\@]*)@");
            Match match = r.Match(address);
            if (match.Success && match.Groups["afterPlus"] != null)
            {
                return match.Groups["afterPlus"].Value;
            }
            return null;
        }

        public override Guid? ParseNotificationAddress(string address)
        {
            // The tag must sit directly before '@'. The User and Domain parts are not compared
            // with this config.
            Regex r = new Regex(@"\+(?<emailId>[a-zA-Z0-9]{25})@");
            Match match = r.Match(address);
            if (match.Success)
            {
                return EmailGuidEncoding.ToGuid(match.Groups["emailId"].Value);
            }
            return null;
        }
    }
}
