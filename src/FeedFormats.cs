/*
 * Holds string constants naming three feed output formats.
 */
namespace Pulse {
    public class FeedFormats {
        public const string Text = "text";
        public const string Json = "application/json";
        public const string Jws = "jws";
    }
}
