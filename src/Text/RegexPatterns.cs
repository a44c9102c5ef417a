namespace Pulse.Text
{
    /// <summary>
    /// Helper class for regular expression patterns.
    /// </summary>
    public static class RegexPatterns
    {
        /// <summary>
        /// Pattern for detecting links.  (Mail, feeds, urls)
        /// </summary>
        public const string LinkPattern = @"\b(([\w-]+://?|www[.])[^\s()<>]+(?:\([\w\d]+\)|([^\p{P}\s<][/]*))?([#]|[\-])*[^\p{P}\s<])";

        /// <summary>
        /// Pattern for detecting tokens.
        /// </summary>
        public const string TokenPattern = @"\[(?<TokenName>[^\]]*)\]";
        /// <summary>
        /// Pattern for detecting mentions.
        /// </summary>
        public const string MentionPattern = @"\[(pulse\.[^:]*):([^\]]*)\]";

        /// <summary>
        /// Pattern for detecting wildcard [], %, _ in query http://msdn.microsoft.com/en-us/library/ms179859.aspx
        /// </summary>
        public const string WildcardPattern = @"[\%_\[]";
    }
}
