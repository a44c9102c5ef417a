using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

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
    /// Fetches a page over HTTP for a link preview.
    /// </summary>
    public class WebPreviewLoader
    {
        public WebPreviewInfo GetPreviewForUrl(string url)
        {
            throw new NotImplementedException("Link previews");
        }
    }
}
