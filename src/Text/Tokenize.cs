/*
 * Finds bracketed tokens such as "[Title]" in text, either substituting values from a dictionary
 * or recording their positions as Tokenize-type replacements for a caller that merges several
 * kinds of replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pulse.Text {
    /// <summary>
    /// Manages the tokenizing of text for bot parameters
    /// </summary>
    public static class Tokenize {
        #region Fields

        // Regex to Match '[Token]'.  This disallows
        // bracket within name of token using a negated
        // character class.
        private static Regex _tokenMatch = new Regex( @"\[(?<TokenName>[^\]]*)\]" );

        #endregion //Fields

        #region Methods

        public static string Text( string text, IDictionary<string, string> parameters ) {
            return _tokenMatch.Replace( text, ( Match match ) => {

                var tokenName = match.Groups[ "TokenName" ].Value;

                try {
                    // A name missing from the dictionary throws KeyNotFoundException, which leaves
                    // the bracketed token unchanged; the value passes through Match.Result, so
                    // substitution sequences such as "$0" inside it are expanded against the
                    // match.
                    var value = parameters[ tokenName ];
                    return match.Result( value );
                }
                catch ( KeyNotFoundException ) {
                    return match.Value;
                }
            } );
        }

        public static void GetReplacements( string text, ref List<WordReplacement> replacements ) {
            // Replace each part of the message with our searched tokens.
            MatchCollection matches = _tokenMatch.Matches( text );
            Boolean exists;

            // A match is skipped when its end lies between an existing replacement's Index and
            // UpperBound, or when it starts at or before an UpperBound and ends at or after it, so
            // replacements already in the list keep their span.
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
                    replacements.Add( new WordReplacement( match.Index, match.Length, match.Value, ReplacementType.Tokenize ) );
                }
            }
        }

        #endregion //Methods
    }
}
