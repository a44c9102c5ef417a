/*
 * Turns URLs in plain text into anchor tags after HTML-encoding the text. It also records link
 * positions as replacements that do not collide with ones already collected. Both methods use the
 * same link pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;


namespace Pulse.Text
{
    public static class Linkify
    {
        private static Regex _linkMatch = new Regex(@"\b(([\w-]+://?|www[.])[^\s()<>]+(?:\([\w\d]+\)|([^\p{P}\s<][/]*))?([#]|[\-])*[^\p{P}\s<])");

        public static string Html(string text)
        {
            // Encoding happens before matching, so the matches, and the href and link text built
            // from them, come from the encoded string.
            text = HttpUtility.HtmlEncode(text);
            if (text == null) return null;
            return _linkMatch.Replace(text, new MatchEvaluator(match => {
                // A link under a script scheme stays plain text.
                if (Regex.IsMatch(match.Value, @"^(javascript|vbscript|data):", RegexOptions.IgnoreCase))
                    return match.Value;
                var anchorTag = string.Format("<a target='_blank' href='{0}$0'>$0</a>", match.Value.Contains("://") ? string.Empty : "http://");
                return match.Result(anchorTag);
            }));
        }

        public static void GetReplacements(string text, ref List<WordReplacement> replacements)
        {
            bool add;
            foreach (Match m in _linkMatch.Matches(text))
            {
                add = false;
                foreach (var r in replacements)
                {
                    // The match is skipped when its end falls inside an existing range or it
                    // straddles that range's upper bound. For example, with a range from 5 to 15,
                    // a match at 12 of length 8 ends at 20 and is skipped by the second test.
                    if (m.Index + m.Length >= r.Index && m.Index + m.Length <= r.UpperBound)
                    {
                        add = true;
                        break;
                    }
                    if (m.Index <= r.UpperBound && m.Index + m.Length >= r.UpperBound)
                    {
                        add = true;
                        break;
                    }
                }
                if (!add)
                    replacements.Add(new WordReplacement(m.Index, m.Length, m.Value, ReplacementType.Linkify));
            }
        }
    }
}
