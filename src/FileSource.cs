/*
 * Builds file-source values (id, name, URL, entity types) from stored rows. The three-argument
 * CreateFrom treats the stored Url as a format template and fills it with URL-encoded external
 * values.
 */
using System;

namespace Pulse
{
    using Pulse.Data;
    using System.Web;

    public class FileSource
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Url { get; set; }

        public string EntityTypes { get; set; }

        /// <summary>
        /// Copies the row field by field and returns null for a null row.
        /// </summary>
        public static FileSource CreateFrom(FileSourceRow fileSourceRow)
        {
            if (fileSourceRow == null)
            {
                return null;
            }

            return new FileSource(fileSourceRow.Id, fileSourceRow.Name, fileSourceRow.Url, fileSourceRow.EntityTypes);
        }

        /// <summary>
        /// The template's {0} receives the encoded externalUrl and {1} the encoded externalKey. For
        /// example, "open?u={0}&amp;k={1}" with "a b" and "x/y" gives "open?u=a+b&amp;k=x%2fy". A
        /// malformed template makes string.Format throw FormatException.
        /// </summary>
        public static FileSource CreateFrom(FileSourceRow fileSourceRow, string externalUrl, string externalKey)
        {
            if (fileSourceRow == null)
            {
                return null;
            }

            return new FileSource(
                fileSourceRow.Id,
                fileSourceRow.Name,
                string.Format(fileSourceRow.Url, HttpUtility.UrlEncode(externalUrl), HttpUtility.UrlEncode(externalKey)),
                fileSourceRow.EntityTypes);
        }

        public FileSource()
        {
        }

        public FileSource(Guid id, string name, string url, string entityTypes)
        {
            this.Id = id;
            this.Name = name;
            this.Url = url;
            this.EntityTypes = entityTypes;
        }
    }
}
