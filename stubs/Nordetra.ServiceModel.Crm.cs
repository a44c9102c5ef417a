// Stand-in for the Dynamics CRM clients of Nordetra.ServiceModel: no CRM server can be had here.
// A view's records are whatever the caller puts in CrmRecords.Views under the view's name, newest
// first; both clients read the records of the saved query (view) that the filter names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Nordetra.ServiceModel.Channels.Crm
{
	public static class CrmRecords
	{
		public static readonly Dictionary<string, List<IDictionary<string, object>>> Views = new Dictionary<string, List<IDictionary<string, object>>>();

		/// <summary>The records of the view that a "savedquery" filter "$filter=name eq 'View'" names.</summary>
		internal static List<IDictionary<string, object>> Of(object entityType, object filter)
		{
			var name = Regex.Match(filter as string ?? "", "name eq '((?:[^']|'')*)'");
			List<IDictionary<string, object>> records;
			return entityType as string == "savedquery" && name.Success && Views.TryGetValue(name.Groups[1].Value.Replace("''", "'"), out records)
				? records.ToList() : new List<IDictionary<string, object>>();
		}
	}

	public class CrmEntityServiceClient : EntityServiceClient
	{
		public CrmEntityServiceClient(string url, string organizationName, NetworkCredential credentials) { Url = url; OrganizationName = organizationName; Credentials = credentials; }

		public string Url { get; private set; }
		public string OrganizationName { get; private set; }
		public NetworkCredential Credentials { get; private set; }

		public IEnumerable Query(string entityType, string filter) { return CrmRecords.Of(entityType, filter); }
		public override IEnumerable<dynamic> Query(object entityType, object filter) { return CrmRecords.Of(entityType, filter); }
		public override dynamic Fetch(object entityType, string id) { throw new NotSupportedException("CRM records are read through a view"); }
		public override void Delete(object entityType, string id) { throw new NotSupportedException("CRM records are read through a view"); }
	}

	public class CrmOnlineClient
	{
		public CrmOnlineClient(string url, string stsUrl, string organizationName, string userName, string password)
		{
			Url = url; StsUrl = stsUrl; OrganizationName = organizationName; UserName = userName; Password = password;
		}

		public string Url { get; private set; }
		public string StsUrl { get; private set; }
		public string OrganizationName { get; private set; }
		public string UserName { get; private set; }
		public string Password { get; private set; }

		public IEnumerable Query(string entityType, string filter) { return CrmRecords.Of(entityType, filter); }
		public string[] GetColumnList(string entityType, string filter) { return CrmRecords.Of(entityType, filter).Take(1).SelectMany(x => x.Keys).ToArray(); }
	}
}
