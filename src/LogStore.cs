/*
 * Reads log entries from the database for display, turns their text into HTML-ready markup, and
 * deletes entries older than the configured retention. FindLogEntries chooses one of three queries
 * from the search phrase, and its results, like GetLogEntry's, all pass through transform, which
 * needs the current settings for the site URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse {

    // used for displaying log entries in the admin area
    public class LogStore {

        private Data.IDatabase _db;
        private SettingsStore _settings;
        /// <summary>
        /// Matches 0x and 32 hex digits anywhere in the phrase; group b holds the digits, which
        /// become 16 bytes.
        /// </summary>
        private readonly Regex hashRegex = new Regex(@"(?:0x)(?<b>[0-9A-Fa-f]{32})");

        public LogStore(Pulse.Data.IDatabase db, SettingsStore settings)
        {
            _db = db;
            _settings = settings;
        }

        // page is 0 based
        public List<LogEntry> FindLogEntries(int? count = null, int? page = null, string phrase = null, int? eventType = null) {

            byte[] sha1 = null;
            Guid guid = Guid.Empty;

            var settings = _settings.GetSettings(); // needed for transforming

            // A blank phrase lists by type and page only; a hex match wins over a Guid parse, and
            // any other phrase goes to full-text search.
            if (!String.IsNullOrWhiteSpace(phrase)) {
                var match = this.hashRegex.Match(phrase);
                if (match.Success) {
                    sha1 = stringToByteArray(match.Groups["b"].Value);
                    return transform(_db.FindLogRows(count: count, page: page, hash: sha1, type: eventType),settings);
                } else if (Guid.TryParse(phrase, out guid)) {
                    return transform(_db.FindLogRows(count: count, page: page, id: guid, type: eventType), settings);
                } else {
                    return transform(_db.FindLogRowsFullText(count: count, page: page, phrase: phrase, type: eventType), settings);
                }
            } else {
                return transform(_db.FindLogRows(count: count, page: page, type: eventType), settings);
            }
        }

        public void CleanLog()
        {

            var settings = _settings.GetSettings(); // needed for transforming
            // With LogRetentionDays of 30, the cutoff is the current UTC time minus 30 days.
            _db.CleanLog(DateTime.UtcNow.AddDays(-1 * settings.LogRetentionDays));
        }

        /// <summary>
        /// Transforms entries in place and returns the same list; a null list yields null.
        /// </summary>
        private List<LogEntry> transform(List<LogEntry> data, Settings settings)
        {
            if (data != null)
            {
                if (data != null)
                    foreach (var entry in data)
                        this.transform(entry, settings);
                return data;
            }
            return null;
        }

        private LogEntry transform(LogEntry entry, Settings settings)
        {

            entry.TrimmedUrl = entry.Url; // default so that if it doesn't start with site url, just display whole thing
            // For example, a Url made of SiteUrl followed by /logs/7 shows as /logs/7.
            if (!String.IsNullOrWhiteSpace(entry.TrimmedUrl) && entry.TrimmedUrl.StartsWith(settings.SiteUrl))
            {
                entry.TrimmedUrl = entry.Url.Substring(settings.SiteUrl.Length);
            }

            // Text is HTML-encoded before code adds tags, so only those tags act as markup.
            entry.ExceptionCompleteDetailCode = code(System.Web.HttpUtility.HtmlEncode(entry.ExceptionCompleteDetail));
            entry.MessageCode = code(System.Web.HttpUtility.HtmlEncode(entry.Message));
            return entry;
        }

        private static string code(string text) {

            if (String.IsNullOrWhiteSpace(text))
                return null;

            // Multi-line text becomes paragraphs: blank lines split them and the remaining
            // newlines become <br/>, so a, a blank line, then b gives <p>a</p><p>b</p>; the
            // paragraph split must run first or a blank line would become two breaks.
            if (text.Contains("\n"))
            {
                text = String.Format("<p>{0}</p>", text.Trim());
                text = text.Replace("   ", "&nbsp;&nbsp;&nbsp;");
                text = text.Replace("\r\n\r\n", "</p><p>").Replace("\n\n", "</p><p>");
                text = text.Replace("/\r\n", "<br/>").Replace("\n", "<br/>");
                return text;
            } else {
                return text;
            }
            
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, so 0A1F gives 0x0A and 0x1F.
        /// </summary>
        private static byte[] stringToByteArray(string hex)
        {
            var chars = hex.Length;
            byte[] bytes = new byte[chars / 2];
            for (int i = 0; i < chars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        public LogEntry GetLogEntry(Guid id)
        {
            var settings = _settings.GetSettings(); // needed for transforming
            return transform(_db.GetLogEntry(id), settings);
        }

    }
}
