/*
 * Defines feed content filters numbered 0 to 7 and integer view-type constants. Pulse.FeedViewType
 * takes its values from these constants, so changing one changes both.
 */
namespace Pulse.Data
{
    public enum FeedViewFilter
    {
        All = 0,
        Questions = 1,
        Images = 2,
        Documents = 3,
        Links = 4,
        Articles = 5,
        Tasks = 6,
        Videos = 7,
    }

    public static class FeedViewTypes
    {
        public const int View = 0;
        public const int Suggestions = 1;
        public const int Favorites = 2;
    }
}
