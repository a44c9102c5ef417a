/*
 * Defines each notification kind with an explicit integer, so every name keeps a fixed number
 * rather than depending on its position.
 */
using System;

namespace Pulse.Data
{
	/// <summary>
	/// Type of notification.
	/// </summary>
	public enum NotificationType
	{
		/// <summary>
		/// Zero is the enum's default, so an unassigned NotificationType reads as Unknown.
		/// </summary>
		Unknown = 0,
		GainedFollower = 1,
		LostFollower = 2,
		CommentNotification = 3,
		LikeNotification = 4,
		SubscribeNotification = 5,
		TextPostNotification = 6,
		LinkPostNotification = 7,
		MentionNotification = 8,
		CommentMentionNotification = 9,
		AnswerNotification = 10,
		AnswerMentionNotification = 11,
		AskToAnswerNotification = 12,
		PageInviteNotification = 13,
		FilePostNotification = 14,
		ArticlePostNotification = 15,
		/// <summary>
		/// Task kinds are spread across 16–19, 21, 22 and 25–28, so no single numeric range selects
		/// them.
		/// </summary>
		TaskAssignedNotification = 16,
		TaskAcceptedNotification = 17,
		TaskDeclinedNotification = 18,
		TaskCompletedNotification = 19,
		FeedSubscriptionNotification = 20,
		TaskFieldChangedNotification = 21,
		TaskCreatedNotification = 22,
		AccountInviteNotification = 23,
		ListInviteNotification = 24,
		TaskUnassignedNotification = 25,
		TaskReopenedNotification = 26,
		TaskReminderNotification = 27,
		TaskPostNotification = 28,
		ImagePostNotification = 29,
		QuestionNotification = 30,
		VideoPostNotification = 31,
		FileUpdatedNotification = 32,
		ShareNotification = 33,
		/// <summary>
		/// Values run from 0 to 34 with no gaps or repeats.
		/// </summary>
		PageAccessRequestNotification = 34,
	}
}
