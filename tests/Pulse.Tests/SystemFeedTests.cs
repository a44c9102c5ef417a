/*
 * Checks that system pages fed by an RSS feed, a POP3 mailbox, an Exchange mailbox and a CRM view
 * post each source item once, and post nothing when polled again. The constructor starts a fresh
 * backend and a loopback HTTP server whose handler, serve, answers from the _items list.
 * createSystemPage signs in an administrator and makes a page bound to a source. poll then does by
 * hand the work of that page's scheduled SystemFeedPoll task and returns the texts it posted.
 * Dispose stops the backend and the server and empties the static EWS and CRM stores, so the next
 * test starts bare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Nordetra.ServiceModel.Channels.Crm;
using Nordetra.ServiceModel.Channels.Mail.Ews;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class SystemFeedTests : IDisposable
    {
        private readonly List<string> _items = new List<string>();
        private readonly LoopbackHttpServer _http;
        private readonly string _url;

        public SystemFeedTests()
        {
            TestBackend.Start();
            _http = new LoopbackHttpServer(serve);
            // The address the RSS source is given. serve answers it whatever the path.
            _url = _http.BaseUrl + "news.rss";
        }

        public void Dispose() { TestBackend.Stop(); _http.Dispose(); CrmRecords.Views.Clear(); EwsMailbox.Messages.Clear(); }

        /// <summary>
        /// Serves the items, newest first, as RSS with an ETag that changes with them.
        /// </summary>
        private void serve(HttpListenerContext context)
        {
            // The ETag is the item count in quotes, so two items give "2". It changes only when an
            // item is added, so a conditional request with nothing new gets a 304.
            var etag = "\"" + _items.Count + "\"";
            // A matching If-None-Match gets a bare 304 with no body and no new ETag.
            if (context.Request.Headers["If-None-Match"] == etag)
                context.Response.StatusCode = 304;
            else
            {
                context.Response.Headers["ETag"] = etag;
                LoopbackHttpServer.Write(context.Response, "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>News</title><link>http://example.org/</link><description>News</description>" +
                    string.Concat(Enumerable.Range(0, _items.Count).Reverse().Select(i => "<item><guid>item-" + i + "</guid><title>" + _items[i] + "</title><link>http://example.org/" + i + "</link></item>")) +
                    "</channel></rss>");
            }
        }

        private static Page createSystemPage(string name, FeedSource source)
        {
            var accounts = Backend.Current.Accounts;
            // The name prefix gives each page its own administrator, such as AdaNews, because one
            // test makes three pages on the same backend.
            var admin = TestBackend.CreateUser("Ada" + name, "Admin");
            accounts.AddAccountToGroup(admin, accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
            // CreatePage2 runs under this administrator context.
            TestBackend.SignIn(admin, true);
            return Backend.Current.Feeds.CreatePage2(name, "From " + name, null, accounts.CreateSystem(name + " system", name), source);
        }

        /// <summary>
        /// Polls the page's source and posts each update to the page, as the worker does for each
        /// SystemFeedPoll task.
        /// </summary>
        private static List<string> poll(Page page)
        {
            var feeds = Backend.Current.Feeds;
            var filter = feeds.GetPrimaryPageFeedFilter(page);
            // Single throws unless exactly one SystemFeedPoll task carries this page's filter id,
            // so every poll also checks that creating the page scheduled that one task.
            var task = Backend.Current.Scheduler.GetTasks((int)PulseTaskType.SystemFeedPoll).Single(x => x.ExtensionIds["FeedFilterId"] == filter.FeedFilterId);
            // ToList takes all updates before any is shared, so the returned list is exactly what
            // was posted.
            var updates = ((PollingFeedSource)feeds.GetFeedSource(task.ExtensionIds["FeedFilterId"])).GetUpdates().ToList();
            foreach (var update in updates)
                Backend.Current.Activities.ShareText(update, filter.FeedFilterId);
            return updates;
        }

        [Fact]
        public void RssItemsArePostedToThePageOnce()
        {
            _items.AddRange(new[] { "Opening day", "New canteen" });
            // With the "text" format an update is the item title, a space, then its link, as the
            // asserts below expect.
            var page = createSystemPage("News", new SyndicationFeedSource(Backend.Current.Feeds) { Url = _url, PollPeriod = TimeSpan.FromMinutes(5), FeedFormat = "text" });

            Assert.Equal(new[] { "Opening day http://example.org/0", "New canteen http://example.org/1" }, poll(page));
            // A second poll with no new items yields and posts nothing.
            Assert.Empty(poll(page));
            _items.Add("Parking");
            Assert.Equal(new[] { "Parking http://example.org/2" }, poll(page));
            // Two posts from the first poll plus one from the third give 3, which confirms the
            // empty poll posted nothing.
            Assert.Equal(3, Backend.Current.Activities.Cache.ListFeedActivities(Backend.Current.Feeds.GetPrimaryPageFeedFilter(page), ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Count);
        }

        [Fact]
        public void MailboxAndCrmSourcesPostOnce()
        {
            using (var pop3 = new Pop3Listener())
            {
                pop3.Messages.Add("From: Ann Lee <ann@example.org>\r\nTo: news@example.org\r\nSubject: Hello\r\n\r\nFirst mail\r\n");
                // The server is given as host:port, with the port taken from the local POP3
                // listener.
                var mailPage = createSystemPage("Mailbox", new Pop3FeedSource(Backend.Current.Feeds) { Server = "127.0.0.1:" + pop3.Port, Username = "news", Password = "secret", PollPeriod = TimeSpan.FromMinutes(5) });
                Assert.Contains("First mail", poll(mailPage).Single());
                Assert.Empty(poll(mailPage));
            }

            EwsMailbox.Messages["AAMk1"] = MimeKit.MimeMessage.Load(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("From: Ann Lee <ann@example.org>\r\nTo: news@example.org\r\nSubject: Hello\r\n\r\nExchange mail\r\n")));
            var exchangePage = createSystemPage("Exchange", new EwsFeedSource(Backend.Current.Feeds) { Url = "https://mail.example.org/EWS/Exchange.asmx", Domain = "EXAMPLE", Username = "news", Password = "secret", PollPeriod = TimeSpan.FromMinutes(5) });
            Assert.Contains("Exchange mail", poll(exchangePage).Single());
            // After the poll the Exchange store is empty, so reading a message takes it out of the
            // mailbox.
            Assert.Empty(EwsMailbox.Messages);

            CrmRecords.Views["Open deals"] = new List<IDictionary<string, object>> { new Dictionary<string, object> { { "name", "Contoso deal" }, { "modifiedon", "2" } }, new Dictionary<string, object> { { "name", "Fabrikam deal" }, { "modifiedon", "1" } } };
            CrmRecords.Views["Lost deals"] = new List<IDictionary<string, object>> { new Dictionary<string, object> { { "name", "Northwind deal" }, { "modifiedon", "3" } } };
            var crmPage = createSystemPage("Deals", new CrmFeedSource(Backend.Current.Feeds) { Url = "http://crm.example.org", Version = CrmFeedSource.Versions.Crm4, ViewName = "Open deals", Template = "[name]", BookmarkField = "modifiedon", PollPeriod = TimeSpan.FromMinutes(5) });
            // Only the "Open deals" view is read, so "Northwind deal" from "Lost deals" never
            // appears. Records come out in view order, Contoso then Fabrikam.
            Assert.Equal(new[] { "Contoso deal", "Fabrikam deal" }, poll(crmPage));
            // The same records polled again post nothing.
            Assert.Empty(poll(crmPage));
        }
    }
}
