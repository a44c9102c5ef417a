/*
 * Splits a post into search words. Links are taken whole first. Then links and bracketed
 * [pulse.*:...] tokens are stripped, and the remaining text is cut into words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace Pulse.Text
{
    public class WordParser
    {
        public string[] Parse(string text)
        {
            var keyword = new StringBuilder();
            
            var results = new List<string>();

            var linkMatches = Regex.Matches(text, @"\b(([\w-]+://?|www[.])[^\s()<>]+(?:\([\w\d]+\)|([^\p{P}\s<][/]*))?([#]|[\-])*[^\p{P}\s<])");
            var applicationMatches = Regex.Matches(text, @"\[(pulse\.[^:]*):([^\]]*)\]");
            
            // Links are added before any plain words, so the result lists every link in text order
            // and then the words.
            if (linkMatches.Count > 0)
            {
                foreach (Match m in linkMatches)
                {
                    results.Add(m.Value);
                }
                // Removing a link leaves no gap, so text directly on either side of it can join
                // into one word.
                text = Regex.Replace(text, @"\b(([\w-]+://?|www[.])[^\s()<>]+(?:\([\w\d]+\)|([^\p{P}\s<][/]*))?([#]|[\-])*[^\p{P}\s<])", new MatchEvaluator(match =>
                {
                    return string.Empty;
                }));
            }
            if (applicationMatches.Count > 0)
            {
                text = Regex.Replace(text, @"\[(pulse\.[^:]*):([^\]]*)\]", new MatchEvaluator(mat =>
                {
                    return string.Empty;
                }));
            }
            foreach (char c in text)
            {
                char next = c;

                if (keyword.Length == 0 && Char.IsWhiteSpace(next))
                    continue;

                // Letters, digits, dash punctuation, '@' and '&' build a word, and any other
                // character ends it. For example, "Hi @bob-x, see" yields "Hi", "@bob-x" and
                // "see".
                if (Char.IsLetterOrDigit(next) || Char.GetUnicodeCategory(next) == System.Globalization.UnicodeCategory.DashPunctuation || next == '@' || next == '&')
                {
                    keyword.Append(next);
                    continue;
                }

                if (keyword.Length > 0)
                {
                    results.Add(keyword.ToString());
                    keyword.Length = 0;
                }
            }

            // Flushes a word that runs to the end of the text. Duplicate words are kept.
            if (keyword.Length > 0)
                results.Add(keyword.ToString());

            return results.ToArray();
        }
    }
}
