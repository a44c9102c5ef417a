/*
 * Holds a link's title, description and thumbnails. The constructor copies the thumbnails into a
 * read-only collection, so later changes to the source sequence don't show through, and a null
 * sequence throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Pulse
{
    public class LinkMetadata
    {
        public LinkMetadata(string title, string description, IEnumerable<LinkThumbnail> thumbnails)
        {
            this.Title = title;
            this.Description = description;
            this.Thumbnails = new ReadOnlyCollection<LinkThumbnail>(thumbnails.ToList());
        }

        public string Title { get; private set; }
        public string Description { get; private set; }
        public ReadOnlyCollection<LinkThumbnail> Thumbnails { get; private set; }
    }
}
