using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Represents the structural elements of a NotificationSetting
    /// </summary>
    public class NotificationSetting
    {
        /// <summary>
        /// Row Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// AccountId
        /// </summary>
        public Guid AccountId { get; set; }

        /// <summary>
        /// Disabled notification emails
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// Disable answer notification emails
        /// </summary>
        public bool AnswerDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for comments.
        /// </summary>
        public bool CommentDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for likes.
        /// </summary>
        public bool LikeDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for subscriptions.
        /// </summary>
        public bool SubscribeDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for posts.
        /// </summary>
        public bool PostDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for mentioned
        /// </summary>
        public bool MentionDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for asks.
        /// </summary>
        public bool AskDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for invites.
        /// </summary>
        public bool InviteDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for daily digests.
        /// </summary>
        public bool DailyDigestDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for tasks.
        /// </summary>
        public bool TaskDisabled { get; set; }

        /// <summary>
        /// Galletec Notification setting for direct messages (chat).
        /// </summary>
        public bool DirectMessageDisabled { get; set; }

        /// <summary>
        /// Constructs a new instance of the NotificationSetting class.
        /// </summary>
        public NotificationSetting(Guid id, Guid accountId, bool disabled = false, bool answerDisabled = false, bool commentDisabled = false, bool likeDisabled = false, bool subscribeDisabled = false,
            bool postDisabled = false, bool mentionDisabled = false, bool askDisabled = false, bool inviteDisabled = false, bool dailyDigestDisabled = false, bool taskDisabled = false, bool directMessageDisabled = false)
        {
            // Every flag defaults to false, so a setting built from only the Id and AccountId
            // leaves every notification enabled.
            this.Id = id;
            this.AccountId = accountId;
            // Disabled is stored separately from the per-kind flags. Nothing here makes it
            // override them, and it is not derived from them.
            this.Disabled = disabled;
            this.AnswerDisabled = answerDisabled;
            this.CommentDisabled = commentDisabled;
            this.LikeDisabled = likeDisabled;
            this.SubscribeDisabled = subscribeDisabled;
            this.PostDisabled = postDisabled;
            this.MentionDisabled = mentionDisabled;
            this.AskDisabled = askDisabled;
            this.InviteDisabled = inviteDisabled;
            this.DailyDigestDisabled = dailyDigestDisabled;
            this.TaskDisabled = taskDisabled;
            this.DirectMessageDisabled = directMessageDisabled;
        }
    }
}
