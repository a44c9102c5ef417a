using System;

namespace Pulse.Text
{
    /// <summary>
    /// Type of replacement for formatting.
    /// </summary>
    public enum ReplacementType
    {
        /// <summary>
        /// No change.
        /// </summary>
        PlainText = 0,

        /// <summary>
        /// Convert to a common link.
        /// </summary>
        Linkify = 1,

        /// <summary>
        /// Convert to a hashtag link.
        /// </summary>
        Hashify = 2,

        /// <summary>
        /// Convert to a mentions link.
        /// </summary>
        MentionsLink = 3,

        /// <summary>
        /// Replaces the token name with the wpf command.
        /// </summary>
        Tokenize = 4
    }
}
