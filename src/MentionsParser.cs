using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse
{
    /// <summary>
    /// Use a Mentions Parser to identify mentions in a string of text and optionally extract more information from each.
    /// </summary>
    public abstract class MentionsParser
    {
        /// <summary>
        /// Gets a set of mentions contained within a string.
        /// </summary>
        public abstract IEnumerable<Mention> GetMentions(string text);

        /// <summary>
        /// Gets a set of objects built from each mention by applying a function to each mention as it's found.
        /// </summary>
        /// <typeparam name="T">The type of the object to be built.</typeparam>
        /// <param name="text">The text to find mentions within.</param>
        /// <param name="get">A function that yields an object from a mention.</param>
        /// <returns>Returns a sequence of objects built from the mentions.</returns>
        public abstract IEnumerable<T> GetMentions<T>(string text, Func<string, T> get);
    }
}
