/*
 * Tests link previews and link sharing against a loopback HTTP server that serves one HTML page.
 * The constructor starts the test backend and the server and derives the page URL from the
 * server's base URL, and Dispose stops both. The test reads the page's title and description,
 * shares the link through the activities service, and checks how thumbnail, hyperlink and file
 * rows in the database feed the shared activity.
 */
using System;
using System.Net;
using Pulse.Web.Utilities;
using Xunit;

namespace Pulse.Tests
{
    public class LinkTests : IDisposable
    {
        private readonly LoopbackHttpServer _http;
        private readonly string _url;

        public LinkTests()
        {
            TestBackend.Start();
            _http = new LoopbackHttpServer(serve);
            _url = _http.BaseUrl + "bulbs.html";
        }

        public void Dispose() { TestBackend.Stop(); _http.Dispose(); }

        /// <summary>
        /// Only /bulbs.html gets a body; any other path gets 404, including the image the page
        /// refers to.
        /// </summary>
        private static void serve(HttpListenerContext context)
        {
            if (context.Request.Url.AbsolutePath != "/bulbs.html")
                context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                LoopbackHttpServer.Write(context.Response, "<html><head><title>Spring &amp; bulbs</title><meta name=\"description\" content=\"When to plant\"></head><body><img src=\"missing.png\"></body></html>");
            }
        }

        [Fact]
        public void PreviewAndShareALink()
        {
            var preview = new WebPreviewLoader().GetPreviewForUrl(_url);
            // The title's &amp; entity must arrive decoded.
            Assert.Equal("Spring & bulbs", preview.PageTitle);
            Assert.Equal("When to plant", preview.MetaDescription);

            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var activities = Backend.Current.Activities;
            var link = (ShareLinkActivity)activities.GetActivityFull(activities.ShareLink("Worth a read", _url, null));
            Assert.Equal(_url, link.LinkUrl);
            // Sharing with a null thumbnail URL leaves ThumbnailId null.
            Assert.Null(link.ThumbnailId);
            Assert.Equal("Worth a read", link.Text);

            // This appends to the page URL itself, giving a path the server answers with 404.
            var thumbnailUrl = _url + "spring.png";
            // No thumbnail row exists yet for this URL, so the id stays null.
            Assert.Null(((ShareLinkActivity)activities.GetActivityFull(activities.ShareLink("Again", _url, thumbnailUrl))).ThumbnailId);
            // The row is tied to the hyperlink id that IndexHyperlink returns for the URL, with
            // width 30 and height 20.
            var thumbnail = new Pulse.Data.HyperlinkThumbnailRow(Guid.NewGuid(), Backend.Current.Database.IndexHyperlink(_url), Guid.NewGuid(), thumbnailUrl, 30, 20);
            Backend.Current.Database.CreateHyperlinkThumbnail(thumbnail);
            // Once the row exists, sharing the same link and thumbnail URL picks up that row's id.
            Assert.Equal(thumbnail.Id, ((ShareLinkActivity)activities.GetActivityFull(activities.ShareLink("Once more", _url, thumbnailUrl))).ThumbnailId);
            Assert.Equal(30, Backend.Current.Database.GetHyperlinkThumbnail(thumbnail.Id).Width);

            string fileName, contentType;
            // An unknown file id yields null.
            Assert.Null(Backend.Current.Feeds.GetThumbnailFile(Guid.NewGuid(), out fileName, out contentType));
            var file = new Pulse.Data.FileRow(Guid.NewGuid(), "spring.png", "image/png", ann.Id, new byte[] { 1, 2 }, null);
            Backend.Current.Database.UpdateHyperlinkMetadata(thumbnail.HyperlinkId, "Spring", "Bulbs", new[] { file });
            // After the metadata update attaches the file, its bytes can be fetched by the file's
            // id.
            Assert.Equal(file.Data, Backend.Current.Feeds.GetThumbnailFile(file.Id, out fileName, out contentType));
        }
    }
}
