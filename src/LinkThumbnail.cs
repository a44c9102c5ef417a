/*
 * Immutable holder for a single thumbnail URL string.
 */
namespace Pulse
{
    public class LinkThumbnail
    {
        public LinkThumbnail(string url)
        {
            this.Url = url;
        }

        public string Url { get; private set; }
    }
}
