/*
 * Immutable set of activity counts by kind, such as messages, likes, follows, unfollows, badges
 * and custom activities, that also carries their sum. The constructor sets each count from its
 * parameter and computes Total once. Because every setter is private, no count can change
 * afterwards, so Total never goes out of step with the counts.
 */
namespace Pulse
{
    public class ActivityStats
    {
        /// <summary>
        /// All sixteen arguments are positional ints, so two swapped arguments still compile and
        /// land in the wrong counts; check the order against the parameter list when calling.
        /// </summary>
        public ActivityStats(
            int messages,
            int questions,
            int answers,
            int comments,
            int likes,
            int accountCreated,
            int pageCreated,
            int listCreated,
            int accountFollowed,
            int pageFollowed,
            int listFollowed,
            int accountUnfollowed,
            int pageUnfollowed,
            int listUnfollowed,
            int badgeAwarded,
            int customActivities
        ) { 
            this.Messages = messages;
            this.Questions = questions;
            this.Answers = answers;
            this.Comments = comments;
            this.Likes = likes;
            this.AccountCreated = accountCreated;
            this.PageCreated = pageCreated;
            this.ListCreated = listCreated;
            this.AccountFollowed = accountFollowed;
            this.PageFollowed = pageFollowed;
            this.ListFollowed = listFollowed;
            this.AccountUnfollowed = accountUnfollowed;
            this.PageUnfollowed = pageUnfollowed;
            this.ListUnfollowed = listUnfollowed;
            this.BadgeAwarded = badgeAwarded;
            this.CustomActivities = customActivities;

            // Total adds all sixteen counts. For example, 3 messages, 2 likes and 1 badge with the
            // rest zero give 6. Negative counts are not rejected and would reduce the sum.
            this.Total =   this.Messages
                         + this.Questions
                         + this.Answers
                         + this.Comments
                         + this.Likes
                         + accountCreated
                         + pageCreated
                         + listCreated
                         + accountFollowed
                         + pageFollowed
                         + listFollowed
                         + accountUnfollowed
                         + pageUnfollowed
                         + listUnfollowed
                         + badgeAwarded
                         + customActivities;
        }

        /// <summary>
        /// Set only here in the constructor and never recomputed, which holds because the counts
        /// cannot change either.
        /// </summary>
        public int Total { get; private set; }
        public int Messages { get; private set; }
        public int Questions { get; private set; }
        public int Answers { get; private set; }
        public int Comments { get; private set; }
        public int Likes { get; private set; }
        public int AccountCreated { get; private set; }
        public int PageCreated { get; private set; }
        public int ListCreated { get; private set; }
        public int AccountFollowed { get; private set; }
        public int PageFollowed { get; private set; }
        public int ListFollowed { get; private set; }
        public int AccountUnfollowed { get; private set; }
        public int PageUnfollowed { get; private set; }
        public int ListUnfollowed { get; private set; }
        public int BadgeAwarded { get; private set; }
        public int CustomActivities { get; private set; }

    }
}
