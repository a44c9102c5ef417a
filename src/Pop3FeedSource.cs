/*
 * Pulls mail from a POP3 server as a MailFeedSource. The server, user, password, SSL and poll
 * settings are loaded from and saved to a name/value configuration. OnValidate requires a server
 * and user name and keeps the poll period in range. GetClient builds a POP3 client from these
 * properties.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using Pulse;
using Nordetra.ServiceModel;
using System.Net;
using Nordetra.ServiceModel.Channels.Mail.Pop3;
using System.Net.Mail;
using System.Globalization;

namespace Pulse
{
	public class Pop3FeedSource : MailFeedSource
	{
		/// <summary>
		/// Matches text of the form display &lt;address&gt;. The display group takes everything
		/// before '&lt;', trailing space included.
		/// </summary>
		static Regex emailRegex = new Regex(@"(?<display>[^\<]*)\<(?<address>[^\>]*)\>");

		public Pop3FeedSource(FeedStore feedStore) :
			base(feedStore)
		{
		}

		public string Server
		{
			get;
			set;
		}

		public string Username
		{
			get;
			set;
		}

		public string Password
		{
			get;
			set;
		}

		public bool UseSsl { get; set;}

		protected override void OnLoad(NameValueCollection configuration, Settings pulseSettings, bool encrypted)
		{
			Server = configuration["server"];
			Username = configuration["username"];
			Password = encrypted
				? Unhash(pulseSettings, configuration["password"])
				: configuration["password"];
			// bool.Parse accepts only "True" or "False" in any case, so a missing or other value
			// throws. OnSave writes this same form.
			UseSsl = bool.Parse(configuration["useSsl"]);
			
			int pollPeriodInMinutes = 0;
			if (int.TryParse(configuration["pollPeriodInMinutes"], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pollPeriodInMinutes))
			{
				PollPeriod = TimeSpan.FromMinutes(pollPeriodInMinutes);
			}
		}

		protected override NameValueCollection OnSave(Settings pulseSettings)
		{
			var config = new NameValueCollection();
			config["server"] = Server;
			config["username"] = Username;
			// The password is always written through Hash, and OnLoad reverses it with Unhash when
			// encrypted is set.
			config["password"] = Hash(pulseSettings, Password);
			config["pollPeriodInMinutes"] = ((int)PollPeriod.TotalMinutes).ToString();
			config["useSsl"] = UseSsl.ToString();
			return config;
		}

		protected override void OnValidate()
		{
			if (string.IsNullOrWhiteSpace(Server))
			{
				throw new ValidationPulseException("A Pop3 server is required.");
			}
			if (string.IsNullOrWhiteSpace(Username))
			{
				throw new ValidationPulseException("A username is required.");
			}
			// A zero period skips the range check. Any other period must be from 1 to 525,600
			// minutes.
			if (!PollPeriod.Equals(TimeSpan.Zero) &&
				( (PollPeriod.TotalMinutes < 1.0d)
				|| (PollPeriod.TotalMinutes > 525600.0d) ))
			{
				throw new ValidationPulseException("Poll Period must be greater than or equal to 1 minutes and less than or equal to 525,600 minutes.");
			}
		}

		protected override EntityServiceClient GetClient()
		{
			return new Pop3EntityServiceClient(string.Format("pop3://{0}", Server), new System.Net.NetworkCredential(Username, Password ?? ""), UseSsl);
		}
	}
}
