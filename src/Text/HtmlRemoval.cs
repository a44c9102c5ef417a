/*
 * Strips markup by dropping every character from a '<' through the next '>', keeping all other
 * characters in order.
 */
using System.Linq;

namespace Pulse.Text
{
    /// <summary>
    /// Manages the removal of html from text
    /// </summary>
    public static class HtmlRemoval
    {
        public static string StripTagsCharArray(string source)
        {
            if (source == null) return null;

            // Output is never longer than the input, so a buffer of the input's length is enough;
            // for "a<b>c" only 'a' and 'c' are copied and the result is cut to that count.
            char[] array = new char[source.Length];
            int arrayIndex = 0;
            bool inside = false;

            for (int i = 0; i < source.Length; i++)
            {
                char let = source[i];
                // An unclosed '<' drops the rest of the string, and a stray '>' is removed on its
                // own.
                if (let == '<')
                {
                    inside = true;
                    continue;
                }
                if (let == '>')
                {
                    inside = false;
                    continue;
                }
                if (!inside)
                {
                    array[arrayIndex++] = let;
                }
            }
            return new string(array, 0, arrayIndex);
        }
    }
}
