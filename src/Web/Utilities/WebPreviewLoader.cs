using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Media.Imaging;
using HtmlAgilityPack;

namespace Pulse.Web.Utilities
{
    /// <summary>
    /// An image found on a previewed page.
    /// </summary>
    public class ImageContainer
    {
        public BitmapSource Image { get; set; }
        public Uri UriSource { get; set; }
    }

    /// <summary>
    /// The title, description and images of a page.
    /// </summary>
    public class WebPreviewInfo
    {
        public string PageTitle { get; set; }
        public string MetaDescription { get; set; }
        public IEnumerable<ImageContainer> Images { get; set; }
    }

    /// <summary>
    /// Fetches a page over HTTP for a link preview: its title and description (Open Graph first,
    /// then the title element and the description meta tag) and the images it names (og:image,
    /// then img elements). An image that can't be fetched or decoded is left out.
    /// </summary>
    public class WebPreviewLoader
    {
        private const int MaxImages = 5;

        public WebPreviewInfo GetPreviewForUrl(string url)
        {
            var baseUri = new Uri(url);
            var document = new HtmlDocument();
            using (var client = new WebClient())
                document.LoadHtml(client.DownloadString(baseUri));

            var title = meta(document, "og:title") ?? text(document.DocumentNode.SelectSingleNode("//title"));
            var description = meta(document, "og:description") ?? meta(document, "description");
            var sources = new[] { meta(document, "og:image") }
                .Concat((document.DocumentNode.SelectNodes("//img[@src]") ?? Enumerable.Empty<HtmlNode>()).Select(x => x.GetAttributeValue("src", null)))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => new Uri(baseUri, WebUtility.HtmlDecode(x)))
                .Distinct().Take(MaxImages);

            return new WebPreviewInfo { PageTitle = title, MetaDescription = description, Images = loadImages(sources.ToList()) };
        }

        /// <summary>
        /// Fetched and decoded as the caller reads them, so a preview whose images nobody reads
        /// needs no imaging at all.
        /// </summary>
        private static IEnumerable<ImageContainer> loadImages(List<Uri> sources)
        {
            foreach (var source in sources)
            {
                ImageContainer image = null;
                try
                {
                    image = load(source);
                }
                catch (Exception)
                {
                    // Not an image, or not reachable: the preview goes on without it.
                }
                if (image != null)
                    yield return image;
            }
        }

        private static string text(HtmlNode node)
        {
            return node == null ? null : WebUtility.HtmlDecode(node.InnerText).Trim();
        }

        private static string meta(HtmlDocument document, string name)
        {
            var node = document.DocumentNode.SelectSingleNode(string.Format("//meta[@property='{0}' or @name='{0}']", name));
            var content = node == null ? null : node.GetAttributeValue("content", null);
            return string.IsNullOrWhiteSpace(content) ? null : WebUtility.HtmlDecode(content).Trim();
        }

        private static ImageContainer load(Uri source)
        {
            byte[] data;
            using (var client = new WebClient())
                data = client.DownloadData(source);
            var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            return new ImageContainer { Image = frame, UriSource = source };
        }
    }
}
