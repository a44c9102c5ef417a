// Stand-in for the outside Nordetra.ServiceModel library: the entity service clients through
// which this project reads incoming mail and syndication feeds, and the persistence of a
// channel's state between polls. POP3 and MIME are handed on to MailKit and MimeKit, RSS and Atom
// to System.ServiceModel.Syndication. The Exchange and CRM clients are in files of their own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.ServiceModel.Syndication;
using System.Xml;
using Nordetra.ServiceModel.Behaviors;
using Nordetra.ServiceModel.Channels;

namespace Nordetra.ServiceModel
{
	/// <summary>A client over a store of entities (messages, feed items): list their ids, fetch, delete.</summary>
	public abstract class EntityServiceClient
	{
		public abstract IEnumerable<dynamic> Query(object entityType, object filter);
		public abstract dynamic Fetch(object entityType, string id);
		public abstract void Delete(object entityType, string id);
		public virtual void Close() { }
	}

	/// <summary>Reads the named values of an item that came back from a client.</summary>
	public static class DynamicItem
	{
		public static bool ContainsKey(object item, string key)
		{
			var values = item as IDictionary<string, object>;
			return values != null && values.ContainsKey(key);
		}

		public static dynamic GetFromKey(object item, string key)
		{
			return ((IDictionary<string, object>)item)[key];
		}
	}

	/// <summary>A part of a message that is held as a stream: an attachment or a body in another encoding.</summary>
	public class MessageAttachment
	{
		private readonly byte[] content;

		public MessageAttachment(string name, ContentType contentType, byte[] content) { Name = name; ContentType = contentType; this.content = content; }

		public string Name { get; set; }
		public ContentType ContentType { get; set; }
		public Stream GetStream() { return new MemoryStream(content, false); }
	}

	/// <summary>A body part held as text of a given content type.</summary>
	public class XmlValue
	{
		public XmlValue(ContentType contentType, string value) { ContentType = contentType; Value = value; }

		public ContentType ContentType { get; set; }
		public string Value { get; set; }
		public override string ToString() { return Value; }
	}
}

namespace Nordetra.ServiceModel.Channels
{
	/// <summary>Keeps the state of a channel (the last item seen) between polls.</summary>
	public abstract class ChannelPersistenceProvider
	{
		public abstract void PersistState(object state);
		public abstract object RetrieveState();
	}
}

namespace Nordetra.ServiceModel.Behaviors
{
	public class PersistenceProviderBehavior
	{
		public PersistenceProviderBehavior() { }
		public PersistenceProviderBehavior(ChannelPersistenceProvider provider) { Provider = provider; }

		public ChannelPersistenceProvider Provider { get; private set; }
	}
}

namespace Nordetra.ServiceModel.Channels.Feed
{
	public class FeedState
	{
		public string LastId { get; set; }
		public string LastEtag { get; set; }
	}

	public interface IDatabase<TKey>
	{
	}

	/// <summary>
	/// Reads an RSS or Atom feed over HTTP. Each query returns the items that came after the last
	/// one seen, oldest first, and keeps the newest item's id and the response's ETag through the
	/// behavior's persistence provider; an unchanged feed (304) gives nothing.
	/// </summary>
	public class FeedEntityServiceClient : EntityServiceClient
	{
		public FeedEntityServiceClient(string url, NetworkCredential credentials, object behavior)
		{
			Url = url; Credentials = credentials; Behavior = behavior;
		}

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }
		public object Behavior { get; private set; }

		private ChannelPersistenceProvider provider
		{
			get { var behavior = Behavior as PersistenceProviderBehavior; return behavior == null ? null : behavior.Provider; }
		}

		public IEnumerable<dynamic> Query() { return Query(null, null); }

		public override IEnumerable<dynamic> Query(object entityType, object filter)
		{
			var state = (provider == null ? null : provider.RetrieveState() as FeedState) ?? new FeedState();
			var request = (HttpWebRequest)WebRequest.Create(Url);
			if (Credentials != null) request.Credentials = Credentials;
			if (!string.IsNullOrEmpty(state.LastEtag)) request.Headers[HttpRequestHeader.IfNoneMatch] = state.LastEtag;

			SyndicationFeed feed;
			string etag;
			try
			{
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var reader = XmlReader.Create(response.GetResponseStream()))
				{
					etag = response.Headers[HttpResponseHeader.ETag];
					feed = SyndicationFeed.Load(reader);
				}
			}
			catch (WebException e)
			{
				var response = e.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.NotModified) return new List<dynamic>();
				throw;
			}

			var items = feed.Items.Select(toItem).ToList();
			var newItems = items.TakeWhile(x => (string)x.Id != state.LastId).Reverse().ToList();
			if (provider != null && items.Count > 0)
				provider.PersistState(new FeedState { LastId = (string)items[0].Id, LastEtag = etag });
			return newItems;
		}

		private static dynamic toItem(SyndicationItem item)
		{
			IDictionary<string, object> values = new ExpandoObject();
			var link = item.Links.Select(x => x.Uri.AbsoluteUri).FirstOrDefault();
			var content = item.Content as TextSyndicationContent;
			values["Id"] = item.Id ?? link;
			values["Title"] = item.Title == null ? null : item.Title.Text;
			values["PrimaryLink"] = link;
			values["Content"] = content != null ? content.Text : item.Summary == null ? null : item.Summary.Text;
			return values;
		}

		public override dynamic Fetch(object entityType, string id) { return Query().FirstOrDefault(x => (string)x.Id == id); }
		public override void Delete(object entityType, string id) { throw new NotSupportedException("Feed items can't be deleted"); }
	}
}

namespace Nordetra.ServiceModel.Channels.Mail
{
	/// <summary>
	/// A MIME message as the mail clients hand it on: From, To, Sender and Subject, every other
	/// header by its name, and the text bodies (plain before HTML) in BodyCollection.
	/// </summary>
	internal static class MailItem
	{
		private static string format(MimeKit.InternetAddressList list)
		{
			var mailbox = list.Mailboxes.FirstOrDefault();
			return mailbox == null ? null : string.Format("{0} <{1}>", mailbox.Name, mailbox.Address);
		}

		public static dynamic From(MimeKit.MimeMessage message)
		{
			IDictionary<string, object> values = new ExpandoObject();
			foreach (var header in message.Headers)
				values[header.Field] = header.Value;
			values.Remove("Sender");
			values["From"] = format(message.From);
			values["To"] = format(message.To);
			if (message.Sender != null) values["Sender"] = string.Format("{0} <{1}>", message.Sender.Name, message.Sender.Address);
			values["Subject"] = message.Subject;

			var bodies = new ArrayList();
			foreach (var part in message.BodyParts.OfType<MimeKit.TextPart>().Where(x => !x.IsAttachment).OrderBy(x => x.IsHtml))
			{
				var content = new MemoryStream();
				part.Content.DecodeTo(content);
				var contentType = new System.Net.Mime.ContentType(part.ContentType.MimeType);
				if (part.ContentType.Charset != null) contentType.CharSet = part.ContentType.Charset;
				bodies.Add(new MessageAttachment(part.FileName, contentType, content.ToArray()));
			}
			if (bodies.Count > 0) values["BodyCollection"] = bodies;
			return values;
		}
	}
}

namespace Nordetra.ServiceModel.Channels.Mail.Pop3
{
	/// <summary>
	/// Reads and deletes the messages of a POP3 mailbox ("pop3://host[:port]") through MailKit.
	/// Ids are the messages' numbers in this session; deletions take effect on Close.
	/// </summary>
	public class Pop3EntityServiceClient : EntityServiceClient
	{
		private MailKit.Net.Pop3.Pop3Client _client;

		public Pop3EntityServiceClient(string url, NetworkCredential credentials, bool useSsl) { Url = url; Credentials = credentials; UseSsl = useSsl; }

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }
		public bool UseSsl { get; private set; }

		private MailKit.Net.Pop3.Pop3Client client
		{
			get
			{
				if (_client == null)
				{
					var uri = new Uri(Url);
					_client = new MailKit.Net.Pop3.Pop3Client();
					_client.Connect(uri.Host, uri.Port > 0 ? uri.Port : UseSsl ? 995 : 110,
						UseSsl ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.None);
					_client.Authenticate(Credentials);
				}
				return _client;
			}
		}

		public override IEnumerable<dynamic> Query(object entityType, object filter)
		{
			return Enumerable.Range(0, client.Count).Select(x => (dynamic)x.ToString()).ToList();
		}

		public override dynamic Fetch(object entityType, string id) { return MailItem.From(client.GetMessage(int.Parse(id))); }
		public override void Delete(object entityType, string id) { client.DeleteMessage(int.Parse(id)); }

		public override void Close()
		{
			if (_client == null) return;
			_client.Disconnect(true);
			_client.Dispose();
			_client = null;
		}
	}
}

namespace Nordetra.ServiceModel.Channels.Mail.Sfs
{
	/// <summary>
	/// Reads and deletes the .eml files of a pickup folder, given as a path or a file: URI. Ids are
	/// the file names.
	/// </summary>
	public class SfsEntityServiceClient : EntityServiceClient
	{
		public SfsEntityServiceClient(string path) { Path = path; }

		public string Path { get; private set; }

		private string folder
		{
			get { Uri uri; return Uri.TryCreate(Path, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : Path; }
		}

		public override IEnumerable<dynamic> Query(object entityType, object filter)
		{
			return Directory.GetFiles(folder, "*.eml").OrderBy(x => x).Select(x => (dynamic)System.IO.Path.GetFileName(x)).ToList();
		}

		public override dynamic Fetch(object entityType, string id) { return MailItem.From(MimeKit.MimeMessage.Load(System.IO.Path.Combine(folder, id))); }
		public override void Delete(object entityType, string id) { File.Delete(System.IO.Path.Combine(folder, id)); }
	}
}
