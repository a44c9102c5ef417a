using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Pulse.Text {
    /// <summary>
    /// Manages the highlighting of text
    /// </summary>
    public static class Highlight {
        #region Fields

        // Regex to Match link
        private static Regex _link = new Regex( "<a[^>]* href=['" + '"' + "](?<link>[^" + "'\"" + "]*)['" + '"' + "][^>]*>", RegexOptions.IgnoreCase );

        #endregion //Fields

        #region Methods

        /// <summary>
        /// Formats each occurrence of the highlight phrase in the supplied text,
        /// leaving occurrences inside link targets untouched.
        /// </summary>
        /// <param name="text">Original text in which the phrase is highlighted.</param>
        /// <returns>Text with the highlighted phrase.</returns>
        public static string Html( string text, string highlightPhrase, Func<string, string> format ) {
            // Find the markup in the existing text.
            var allMatch = _link.Matches( text );
            // Collects the href values of anchor tags so the highlight can skip text inside link
            // targets.
            var matchIgnoreCollection = allMatch.Cast<Match>().Select( s => s.Groups[ "link" ] ).Where( x => x != null );

            // Escape the highlight phrase to make sure no regex containing characters
            // such as '.' are embeded in the regex pattern.  Also, make sure to escape
            // any HTML in the search phrase.
            var escapedHighlight = HttpUtility.HtmlEncode( Regex.Escape( highlightPhrase ) );

            // Create regex to find instancesof the highligh phrase in text.
            return Regex.Replace( text, escapedHighlight, ( Match match ) => {
                foreach ( var g in matchIgnoreCollection ) {
                    // A match is left as is when it starts anywhere inside an href value,
                    // including the position just after its end.
                    if ( match.Index >= g.Index && match.Index <= ( g.Index + g.Length ) ) {
                        return match.Value;
                    }
                }
                var replacement = format( match.Value );
                return match.Result( replacement );
            }, RegexOptions.IgnoreCase );
        }

        #endregion //Methods
    }
}
