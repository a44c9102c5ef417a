// Stand-in for the outside Nordetra.ServiceModel library: the entity service clients through
// which this project reads incoming mail, syndication feeds and CRM views, and the persistence
// of a channel's state between polls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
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

	public class FeedEntityServiceClient : EntityServiceClient
	{
		public FeedEntityServiceClient(string url, NetworkCredential credentials, object behavior)
		{
			Url = url; Credentials = credentials; Behavior = behavior;
		}

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }
		public object Behavior { get; private set; }

		public IEnumerable<dynamic> Query() { return Query(null, null); }
		public override IEnumerable<dynamic> Query(object entityType, object filter) { throw new NotImplementedException("Syndication feed client"); }
		public override dynamic Fetch(object entityType, string id) { throw new NotImplementedException("Syndication feed client"); }
		public override void Delete(object entityType, string id) { throw new NotSupportedException("Feed items can't be deleted"); }
	}
}

namespace Nordetra.ServiceModel.Channels.Mail.Pop3
{
	public class Pop3EntityServiceClient : EntityServiceClient
	{
		public Pop3EntityServiceClient() { }
		public Pop3EntityServiceClient(string url, NetworkCredential credentials, bool useSsl) { Url = url; Credentials = credentials; UseSsl = useSsl; }

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }
		public bool UseSsl { get; private set; }

		public override IEnumerable<dynamic> Query(object entityType, object filter) { throw new NotImplementedException("POP3 client"); }
		public override dynamic Fetch(object entityType, string id) { throw new NotImplementedException("POP3 client"); }
		public override void Delete(object entityType, string id) { throw new NotImplementedException("POP3 client"); }
	}
}

namespace Nordetra.ServiceModel.Channels.Mail.Sfs
{
	public class SfsEntityServiceClient : EntityServiceClient
	{
		public SfsEntityServiceClient() { }
		public SfsEntityServiceClient(string path) { Path = path; }

		public string Path { get; private set; }

		public override IEnumerable<dynamic> Query(object entityType, object filter) { throw new NotImplementedException("Pickup folder client"); }
		public override dynamic Fetch(object entityType, string id) { throw new NotImplementedException("Pickup folder client"); }
		public override void Delete(object entityType, string id) { throw new NotImplementedException("Pickup folder client"); }
	}
}

namespace Nordetra.ServiceModel.Channels.Mail.Ews
{
	/// <summary>Stand-in for an Exchange Web Services client: no Exchange server can be had here.</summary>
	public class EwsEntityServiceClient : EntityServiceClient
	{
		public EwsEntityServiceClient() { }
		public EwsEntityServiceClient(string url, NetworkCredential credentials) { Url = url; Credentials = credentials; }

		public string Url { get; private set; }
		public NetworkCredential Credentials { get; private set; }

		public override IEnumerable<dynamic> Query(object entityType, object filter) { throw new NotImplementedException("Exchange client"); }
		public override dynamic Fetch(object entityType, string id) { throw new NotImplementedException("Exchange client"); }
		public override void Delete(object entityType, string id) { throw new NotImplementedException("Exchange client"); }
	}
}

namespace Nordetra.ServiceModel.Channels.Crm
{
	/// <summary>Stand-in for a Dynamics CRM client: no CRM server can be had here.</summary>
	public class CrmEntityServiceClient : EntityServiceClient
	{
		public CrmEntityServiceClient() { }
		public CrmEntityServiceClient(string url, string organizationName, NetworkCredential credentials) { Url = url; OrganizationName = organizationName; Credentials = credentials; }

		public string Url { get; private set; }
		public string OrganizationName { get; private set; }
		public NetworkCredential Credentials { get; private set; }

		public IEnumerable Query(string entityType, string filter) { throw new NotImplementedException("CRM client"); }
		public override IEnumerable<dynamic> Query(object entityType, object filter) { throw new NotImplementedException("CRM client"); }
		public override dynamic Fetch(object entityType, string id) { throw new NotImplementedException("CRM client"); }
		public override void Delete(object entityType, string id) { throw new NotImplementedException("CRM client"); }
	}

	/// <summary>Stand-in for a Dynamics CRM Online client: no CRM server can be had here.</summary>
	public class CrmOnlineClient
	{
		public CrmOnlineClient() { }
		public CrmOnlineClient(string url, string stsUrl, string organizationName, string userName, string password)
		{
			Url = url; StsUrl = stsUrl; OrganizationName = organizationName; UserName = userName; Password = password;
		}

		public string Url { get; private set; }
		public string StsUrl { get; private set; }
		public string OrganizationName { get; private set; }
		public string UserName { get; private set; }
		public string Password { get; private set; }

		public IEnumerable Query(string entityType, string filter) { throw new NotImplementedException("CRM Online client"); }
		public string[] GetColumnList(string entityType, string filter) { throw new NotImplementedException("CRM Online client"); }
	}
}
