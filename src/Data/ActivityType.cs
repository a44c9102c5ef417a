namespace Pulse.Data
{
    /// <summary>
    /// Activity type numbers as the related-activity and query rows store them.
    /// </summary>
    public static class ActivityType
    {
        public const int Message = (int)ActivityTypes.Message;
        public const int Comment = (int)ActivityTypes.Comment;
        public const int Vote = (int)ActivityTypes.Vote;
        public const int Question = (int)ActivityTypes.Question;
        public const int Answer = (int)ActivityTypes.Answer;
        public const int AccountAssigned = (int)ActivityTypes.AccountRelatedActivity;
        public const int Page = (int)ActivityTypes.PageRelatedActivity;
        public const int List = (int)ActivityTypes.ListRelatedActivity;
        public const int Badge = (int)ActivityTypes.BadgeRelatedActivity;
        public const int Task = (int)ActivityTypes.Task;
        public const int CustomActivity = (int)ActivityTypes.Custom;
        public const int Historical = (int)ActivityTypes.History;

        public const int Subscribed = (int)AccountRelatedActivities.Followed;
        public const int Created = (int)AccountRelatedActivities.Created;
        public const int Added = Created + 1;
        public const int FollowedForFirstTime = Created + 2;
    }
}

namespace Pulse.Data.Interface
{
    /// <summary>
    /// The database seen from outside the back end; it adds nothing to what Pulse.Data.IDatabase holds.
    /// </summary>
    public interface IDatabase
    {
    }
}
