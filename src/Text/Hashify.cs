using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Pulse.Text {
    /// <summary>
    /// Manages the hashify of text
    /// </summary>
    public static class Hashify {
        #region Fields

        // Regex to Match '#tag'.  disallows '#' preceded by '&', or non-whitespace characters.
        // Disallow you from tag with a trailing '#'.  Disallow punctuation as leading character.
        private static Regex _hashMatch = new Regex( @"(?<!(&|\w|[!-~]))#(?<Tag>[^\p{P}\s<.$]{2,})" );

        // Regex to Match '#tag'.  disallows '#' preceded by '&'.
        // Disallow you from tag with a trailing '#'.
        private static Regex _hashMatchReplacment = new Regex( @"(?<!(&))#(?<Tag>[^\p{P}\s<.$]{2,})" );

        #endregion //Fields

        #region Methods

        /// <summary>
        /// Encodes the supplied hash tag and formats it, without its leading '#',
        /// using the supplied format.
        /// </summary>
        /// <param name="text">Hash tag text including the leading '#'.</param>
        /// <returns>Formatted hash tag.</returns>
        public static string Html( string text, Func<string, string> format ) {
            // since we are replacing text with html, we must escape Postify content.
            text = HttpUtility.HtmlEncode( text );
            // Drops the leading '#'. This relies on encoding leaving that first character
            // unchanged.
            return format( text.Substring( 1 ) );
        }

        /// <summary>
        /// Uses the looser pattern, which allows any preceding character except '&amp;'. The strict
        /// _hashMatch is not used here.
        /// </summary>
        public static void GetReplacements( string text, ref List<WordReplacement> replacements ) {
            // Replace each part of the message with our hashed words.
            MatchCollection matches = _hashMatchReplacment.Matches( text );
            Boolean exists;

            foreach ( Match match in matches ) {
                exists = false;
                foreach ( var w in replacements ) {
                    if ( match.Index + match.Length >= w.Index && match.Index + match.Length <= w.UpperBound ) {
                        exists = true;
                        break;
                    }
                    else if ( match.Index <= w.UpperBound && match.Index + match.Length >= w.UpperBound ) {
                        exists = true;
                        break;
                    }
                }
                if ( exists == false ) {
                    replacements.Add( new WordReplacement( match.Index, match.Length, match.Value, ReplacementType.Hashify ) );
                }
            }
        }

        #endregion //Methods
    }
}
