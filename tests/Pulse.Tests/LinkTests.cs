using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Pulse.Web.Utilities;
using Xunit;

namespace Pulse.Tests
{
    public class LinkTests : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly string _url;

        public LinkTests()
        {
            TestBackend.Start();
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/bulbs.html";
            port.Stop();
            _http.Prefixes.Add(_url.Substring(0, _url.LastIndexOf('/') + 1));
            _http.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Dispose() { TestBackend.Stop(); _http.Close(); }

        private void serve()
        {
            try
            {
                while (true)
                {
                    var context = _http.GetContext();
                    var page = context.Request.Url.AbsolutePath == "/bulbs.html"
                        ? "<html><head><title>Spring &amp; bulbs</title><meta name=\"description\" content=\"When to plant\"></head><body><img src=\"missing.png\"></body></html>"
                        : null;
                    if (page == null) context.Response.StatusCode = 404;
                    else
                    {
                        var bytes = Encoding.UTF8.GetBytes(page);
                        context.Response.ContentType = "text/html; charset=utf-8";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }

        [Fact]
        public void PreviewAndShareALink()
        {
            var preview = new WebPreviewLoader().GetPreviewForUrl(_url);
            Assert.Equal("Spring & bulbs", preview.PageTitle);
            Assert.Equal("When to plant", preview.MetaDescription);

            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var activities = Backend.Current.Activities;
            var link = (ShareLinkActivity)activities.GetActivityFull(activities.ShareLink("Worth a read", _url, null));
            Assert.Equal(_url, link.LinkUrl);
            Assert.Null(link.ThumbnailId);
            Assert.Equal("Worth a read", link.Text);
        }
    }
}
