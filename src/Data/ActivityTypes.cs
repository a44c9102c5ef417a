/*
 * Numbers the kinds of activity with explicit values 1 through 15. No member has value 0, so
 * default(ActivityTypes) matches no named kind.
 */
namespace Pulse.Data
{
    public enum ActivityTypes
    {
        Message = 1,
        Comment = 2,
        Like = 3,
        Vote = 4,
        Question = 5,
        Answer = 6,
        AccountRelatedActivity = 7,
        PageRelatedActivity = 8,
        ListRelatedActivity = 9,
        BadgeRelatedActivity = 10,
        Task = 11,
        Custom = 12,
        History = 13,
        Share = 14,
        Verb = 15
    }
}
