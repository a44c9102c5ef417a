// Stand-in for the Exchange Web Services mail client of Nordetra.ServiceModel: no Exchange server
// can be had here. Its mailbox is always empty, so a poll over it finds no mail.
using System.Collections.Generic;
using System.Net;

namespace Nordetra.ServiceModel.Channels.Mail.Ews
{
	public class EwsEntityServiceClient : EntityServiceClient
	{
		public EwsEntityServiceClient(string url, NetworkCredential credentials) { Url = url; Credentials = credentials; }

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }

		public override IEnumerable<dynamic> Query(object entityType, object filter) { return new List<dynamic>(); }
		public override dynamic Fetch(object entityType, string id) { return null; }
		public override void Delete(object entityType, string id) { }
	}
}
