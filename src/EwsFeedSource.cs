/*
 * A mail feed source that reaches Exchange Web Services using a url, domain, username and
 * password. OnLoad reads these and the poll period from a name-value collection, and OnSave writes
 * them back with the password hashed. OnValidate rejects missing fields and out-of-range periods.
 * GetClient builds the EWS client from the current values with network credentials.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.Xml.Serialization;
using System.Globalization;
using Nordetra.ServiceModel;

namespace Pulse
{
	public class EwsFeedSource : MailFeedSource
	{
		public EwsFeedSource(FeedStore feedStore) : base(feedStore)
		{
			
		}

		public string Url { get; set; }

		public string Domain { get; set; }

		public string Username { get; set; }
		
		public string Password { get; set; }


		protected override void OnLoad(NameValueCollection configuration, Settings pulseSettings, bool encrypted)
		{
			Url = configuration["url"];
			Domain = configuration["domain"];
			Username = configuration["username"];
			// The encrypted flag tells whether the stored password is in the form Hash produces.
			// When it is, Unhash turns it back into the clear password.
			Password = encrypted ? Unhash(pulseSettings, configuration["password"]) : configuration["password"];
			int pollPeriodInMinutes = 0;
			// If parsing fails, including when the key is missing, PollPeriod keeps its current
			// value. AllowThousands lets "1,440" parse as 1440.
			if(Int32.TryParse(configuration["pollPeriodInMinutes"], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pollPeriodInMinutes))
			{
				PollPeriod = TimeSpan.FromMinutes(pollPeriodInMinutes);
			}
		}

		protected override NameValueCollection OnSave(Settings pulseSettings)
		{
			var nvc = new NameValueCollection();
			nvc["url"] = Url;
			nvc["domain"] = Domain;
			nvc["username"] = Username;
		    // The saved form is always hashed, which matches the encrypted branch of OnLoad.
		    nvc["password"] = Hash(pulseSettings, Password);
		    // The cast drops fractions: a period of 90.5 minutes is saved as "90".
		    nvc["pollPeriodInMinutes"] = ((int) PollPeriod.TotalMinutes).ToString();
			return nvc;
		}

		protected override void OnValidate()
		{
			if(String.IsNullOrWhiteSpace(Url))
			    throw new ValidationPulseException("An Exchange Web Services url is required.");

			if(String.IsNullOrWhiteSpace(Domain))
			    throw new ValidationPulseException("A domain is required.");

			if(String.IsNullOrWhiteSpace(Username))
			    throw new ValidationPulseException("A username is required.");

			// The allowed range is 1 to 525600 minutes, which is 365 × 1440, or one year of
			// minutes. The password is not checked, and GetClient sends an empty string when it is
			// null.
			if (PollPeriod.Equals(TimeSpan.Zero) || PollPeriod.TotalMinutes < 1 || PollPeriod.TotalMinutes > 525600)
				throw new ValidationPulseException("Poll Period must be greater than or equal to 1 minutes and less than or equal to 525,600 minutes.");
		}

		protected override EntityServiceClient GetClient()
		{
			return new Nordetra.ServiceModel.Channels.Mail.Ews.EwsEntityServiceClient(
				Url, new NetworkCredential(Username, Password ?? "", Domain));
		}
	}
}
