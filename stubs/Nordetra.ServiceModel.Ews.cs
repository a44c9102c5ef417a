// Stand-in for the Exchange Web Services mail client of Nordetra.ServiceModel: no Exchange server
// can be had here. The mailbox is whatever the caller puts in EwsMailbox.Messages, by message id;
// the client lists, fetches and deletes the messages there.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Nordetra.ServiceModel.Channels.Mail.Ews
{
	public static class EwsMailbox
	{
		public static readonly Dictionary<string, MimeKit.MimeMessage> Messages = new Dictionary<string, MimeKit.MimeMessage>();
	}

	public class EwsEntityServiceClient : EntityServiceClient
	{
		public EwsEntityServiceClient(string url, NetworkCredential credentials) { Url = url; Credentials = credentials; }

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }

		public override IEnumerable<dynamic> Query(object entityType, object filter) { return EwsMailbox.Messages.Keys.ToList<dynamic>(); }
		public override dynamic Fetch(object entityType, string id) { return MailItem.From(EwsMailbox.Messages[id]); }
		public override void Delete(object entityType, string id) { EwsMailbox.Messages.Remove(id); }
	}
}
