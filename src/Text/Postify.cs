using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Pulse.Text {
    /// <summary>
    /// Manages the pseudo html for a messages returning back new body's with markup
    /// </summary>
    public static class Postify {
        #region Methods

        /// <summary>
        /// Replaces text in the supplied message with HTML based upon the
        /// type of the text such as URL, mention link tag, hash tag, etc.
        /// </summary>
        /// <param name="text">Original text for which we will apply link tags.</param>
        /// <returns>Message with link tags.</returns>
        public static string Html( string text, Func<string, string> hashFormat, Func<string, object, string> mentionFormat, IDictionary<string, string> tokenParameters = null ) {
            // Mentions are collected first, then links, hash tags and tokens. A later kind is
            // skipped where it touches a span already taken, so this order decides precedence.
            if ( text == null ) return null;

            // Find the markup in the existing text.
            var replacements = new List<WordReplacement>();
            MentionsLinkifier.GetReplacements( text, ref replacements );
            Linkify.GetReplacements( text, ref replacements );
            Hashify.GetReplacements( text, ref replacements );
            if ( tokenParameters != null ) {
                Tokenize.GetReplacements( text, ref replacements );
            }

            // With nothing to mark up, the whole text is just encoded and its line breaks become
            // <br/>.
            if ( replacements.Count == 0 )
                // Encode and new lines before returning.
                return HttpUtility.HtmlEncode( text ).Replace( "\n", "<br/>" );


            // AddPlainTextReplacements walks spans from left to right, so the list must be sorted
            // by index first.
            var list = replacements.OrderBy( wp => wp.Index ).ToList();

            // Find the gaps between the WordReplacement objections we have created so far,
            // and add a seperate WordReplacement object of type PlainText for that part of the 
            // string, so we are sure that we will have a WordReplacement for each character in the original string.
            AddPlainTextReplacements( ref list, text );

            // Sort the replacements to make sure we apply our replacements in the correct order.
            var linqresult = list.OrderBy( wp => wp.Index ).ToList();
            // Spans are applied from left to right. After each insertion, every later span is
            // shifted by the change in length. For example, "a #tag" with format giving 20
            // characters shifts later spans by 20 - 4 = 16.
            while ( linqresult.Count > 0 ) {
                var replacement = linqresult[ 0 ];

                var lengthDifference = 0;
                var newString = "";

                if ( replacement.Type == ReplacementType.Linkify ) {
                    newString = Linkify.Html( replacement.Text );
                }
                else if ( replacement.Type == ReplacementType.Hashify ) {
                    newString = Hashify.Html( replacement.Text, hashFormat );
                }
                else if ( replacement.Type == ReplacementType.MentionsLink ) {
                    newString = MentionsLinkifier.Linkify( HttpUtility.HtmlEncode( replacement.Text ), mentionFormat );
                }
                else if ( replacement.Type == ReplacementType.Tokenize ) {
                    newString = HttpUtility.HtmlEncode( Tokenize.Text( replacement.Text, tokenParameters ) );
                }
                else if ( replacement.Type == ReplacementType.PlainText ) {
                    // Encode and new lines before returning.
                    newString = HttpUtility.HtmlEncode( replacement.Text ).Replace( "\n", "<br/>" );
                }

                // Remove the old unformated value from our string, and insert the markedup
                // value.
                text = text.Remove( replacement.Index, replacement.Length );
                text = text.Insert( replacement.Index, newString );

                // If the special text had markup/tags added to it, then we need to move
                // all other substitutions after to account for the changed size of our 
                // string's length.
                lengthDifference = newString.Length - replacement.Length;
                linqresult.Remove( replacement );

                foreach ( var w in linqresult ) {
                    w.Index = w.Index + lengthDifference;
                    w.UpperBound = (w.UpperBound + lengthDifference);
                }
            }

            return text;
        }

        /// <summary>
        /// Fills each gap between sorted spans, and the tail after the last one, with PlainText
        /// spans, so every character ends up covered. For example, "hi #tag!" gives "hi " at 0, the
        /// tag at 3, and "!" at 7.
        /// </summary>
        public static void AddPlainTextReplacements( ref List<WordReplacement> replacements, string text ) {
            // Find the gaps between the WordReplacement objections we have created so far,
            // and add a seperate WordReplacement object of type PlainText for that part of the 
            // string, so we are sure that we will have a WordReplacement for each character in the original string.
            var start = 0;
            var length = 0;
            var newReplacements = new List<WordReplacement>();
            foreach ( var w in replacements ) {
                if ( w.Index > start ) {
                    // We have a chunk of regular text, whatever is between start and the start of the next replacement object.
                    length = w.Index - start;
                    newReplacements.Add( new WordReplacement( start, length, text.Substring( start, length ), ReplacementType.PlainText ) );
                }
                else {
                    length = 0;
                }
                start = w.Index + w.Length;
            }
            // Finally, get any text after any replacements are made.
            if ( text.Length > start ) {
                length = text.Length - start;
                newReplacements.Add( new WordReplacement( start, length, text.Substring( start, length ), ReplacementType.PlainText ) );
            }
            foreach ( var r in newReplacements ) {
                replacements.Add( r );
            }
        }
        #endregion //Methods
    }
}
