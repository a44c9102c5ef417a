/*
 * Reads updates from a CRM saved query and turns each returned record into text through a
 * template. Connection, view, template, bookmark and poll settings are loaded from and saved to a
 * name/value configuration, and OnValidate checks the URL and poll period. GetUpdates picks a
 * client from Version, runs the query, renders each record and yields the non-null results. It
 * stops at the record whose bookmark value matches the state stored from an earlier run. When the
 * caller reads the sequence to its end, it stores the first record's bookmark as the new state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Net;
using Nordetra.ServiceModel.Channels.Crm;
using System.Linq;
using Nordetra.Text;
using System.Security.Principal;
using System.Globalization;

namespace Pulse
{
	public class CrmFeedSource :
		PollingFeedSource
		{
		/// <summary>
		/// String codes compared with the Version property in GetUpdates: Crm2011 and Crm2011Online
		/// take the CrmOnlineClient path, and any other value, null included, takes the
		/// CrmEntityServiceClient path.
		/// </summary>
		public class Versions
			{
			public const string Crm4 = "4";
			public const string Crm2011 = "5";
			public const string Crm2011Online = "5C";
			}
		public CrmFeedSource(FeedStore feedStore) :
			base(feedStore)
			{
			
			}

		public string Url
			{
			get;
			set;
			}
		 
		public NetworkCredential Credentials 
			{ 
			get; 
			set; 
			}

		public string ViewName
			{
			get;
			set;
			}

		public string Template
			{
			get;
			set;
			}

		public string OrganizationName
			{
			get;
			set;
			}

		public string Version
			{
			get;
			set;
			}
		
		/// <summary>
		/// Credentials are built only when a user name or a password key is present, and the domain
		/// is passed only when a domain key exists. With encrypted set, the stored password goes
		/// through Unhash first.
		/// </summary>
		protected override void OnLoad(NameValueCollection configuration, Settings pulseSettings, bool encrypted)
			{
			Url = configuration["url"];
			if(configuration["userName"] != null || configuration["password"] != null)
				{
				if(configuration["domain"] != null)
					{
					Credentials = new NetworkCredential(
						configuration["userName"],
						encrypted 
							? Unhash(pulseSettings, configuration["password"])
							: configuration["password"],
						configuration["domain"] );
					}
				else
					{
					Credentials = new NetworkCredential(
						configuration["userName"],
						encrypted
							? Unhash(pulseSettings, configuration["password"])
							: configuration["password"] );
					}
				}
			BookmarkField = configuration["bookmarkField"];
			ViewName = configuration["viewName"];
			Template = configuration["template"];
			OrganizationName = configuration["organizationName"];
			Version = configuration["version"];
			int pollPeriodInMinutes = 0;
			// A missing or non-numeric value leaves PollPeriod as it was. AllowThousands with the
			// invariant culture reads "1,440" as 1440.
			if (int.TryParse(configuration["pollPeriodInMinutes"], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pollPeriodInMinutes))
				{
				PollPeriod = TimeSpan.FromMinutes(pollPeriodInMinutes);
				}
			}

		/// <summary>
		/// When Credentials is set, the password is always written through Hash. The poll period is
		/// truncated to whole minutes, so 90.5 minutes is saved as "90".
		/// </summary>
		protected override NameValueCollection OnSave(Settings pulseSettings)
			{
			var config = new NameValueCollection();
			config["url"] = Url;
			if(Credentials != null)
				{
				config["userName"] = Credentials.UserName;
				config["password"] = Hash(pulseSettings, Credentials.Password);
				config["domain"] = Credentials.Domain;
				}
			config["template"] = Template;
			config["viewName"] = ViewName;
			config["bookmarkField"] = BookmarkField;
			config["organizationName"] = OrganizationName;
			config["pollPeriodInMinutes"] = ((int)PollPeriod.TotalMinutes).ToString();
			config["version"] = Version;
			return config;
			}

		protected override void OnValidate()
			{
			if(string.IsNullOrWhiteSpace(Url))
				{
				throw new ValidationPulseException("A server URL is required.");
				}
			// A zero period skips the range check. Any other period must be from 1 to 525,600
			// minutes, so a 30-second period fails.
			if (!PollPeriod.Equals(TimeSpan.Zero) &&
				((PollPeriod.TotalMinutes < 1.0d)
				|| (PollPeriod.TotalMinutes > 525600.0d)))
				{
				throw new ValidationPulseException("Poll Period must be greater than or equal to 1 minutes and less than or equal to 525,600 minutes.");
				}
			}

		public string BookmarkField 
			{ 
			get; 
			set; 
			}

		/// <summary>
		/// This is an iterator, so no client is created and no query runs until the caller starts
		/// enumerating.
		/// </summary>
		public override IEnumerable<string> GetUpdates()
			{
			CrmEntityServiceClient client = null;
			CrmOnlineClient onlineClient = null;
			if (Version == Versions.Crm2011 || Version == Versions.Crm2011Online)
				{
				string discoveryUrl;
				if (Version == Versions.Crm2011Online)
					{
					discoveryUrl = @"https://dev.crm.dynamics.com/XRMServices/2011/Discovery.svc";
					onlineClient = new CrmOnlineClient(Url, discoveryUrl,
						OrganizationName, Credentials.UserName, Credentials.Password);
					}
				else
					{
					// The on-premises discovery address keeps only the host of Url, and the user
					// is sent as Domain\UserName. The Crm2011Online branch above uses a fixed
					// address and the bare user name.
					var host = new Uri(Url).Host;
					discoveryUrl = string.Format(@"https://{0}/XRMServices/2011/Discovery.svc", host); 
					onlineClient = new CrmOnlineClient(Url, discoveryUrl,
						OrganizationName, Credentials.Domain + @"\" + Credentials.UserName, Credentials.Password);
					}
				

				}
			else
				{
				client = new CrmEntityServiceClient(Url, OrganizationName, Credentials);
				}
			PulseCrmFeedPersistenceProvider persistenceProvider = 
				new PulseCrmFeedPersistenceProvider(this.FeedStore, this.Id);
			// This is the bookmark value stored by an earlier run that enumerated to the end. The
			// loop below compares each record against it.
			string state = (string)persistenceProvider.RetrieveState();
			bool first = true;
			string newState = null;
			var template = new DynamicTemplate(this.Template);
			System.Collections.IEnumerable result;
			if(client == null)
				{
				// Single quotes in ViewName are doubled inside the quoted filter value, so a view
				// named O'Neil becomes name eq 'O''Neil'. A null ViewName filters on an empty
				// name.
				result = onlineClient.Query("savedquery", "$filter=name eq '" + (ViewName ?? "").Replace("'", "''") + "'");
				}
			else
				{
				result = client.Query("savedquery", "$filter=name eq '" + (ViewName ?? "").Replace("'", "''") + "'"); 
				}
			foreach (object o in result)
				{
				var entity = (IDictionary<string, object>)o;
				StringBuilder debug = new StringBuilder();
				IDictionary<string, string> values = new Dictionary<string, string>();
				foreach(string k in entity.Keys)
					{
					values.Add(k, Convert.ToString(entity[k]));
					debug.Append("[" + k + "] = '" + values[k] + "' ");
					}
				// The extra "debug_all" value holds every field as "[key] = 'value' " in key
				// order, so a template can show the whole record.
				values.Add("debug_all", debug.ToString());
				string update = null;
				try
					{
					update = template.ApplyTemplate(values);
					}
				catch (Exception ex)
					{
					Console.WriteLine(ex.ToString());
					throw;
					}
				// For example, if the stored state is "B" and records arrive with bookmarks C, B,
				// A, record C is yielded, the loop stops at B, and "C" becomes the new state. With
				// no bookmark field, every record is yielded and no state is kept.
				if (!string.IsNullOrEmpty(BookmarkField))
					{
					string lastUpdate = Convert.ToString(entity[BookmarkField]);
					if (lastUpdate == state)
						{
						break;
						}
					if (first)
						{
						newState = lastUpdate;
						}
					}
				// A null render is skipped, but the record still counts as the first one, so its
				// bookmark can still become the new state.
				if (update != null)
					{
					yield return update;
					}
				first = false;
				}
			// This code runs only after the caller has enumerated every record or reached the
			// break. If the caller stops early, the state stays as it was.
			if (newState != null)
				{
				persistenceProvider.PersistState(newState);
				}
			}
		}
	}
