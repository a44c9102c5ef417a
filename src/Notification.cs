/*
 * Models a notification sent to an account and turns it into named string parameters for message
 * templates. The abstract base fills the common keys for recipient, sender and id; each subclass
 * calls the base method first, then adds keys for the page, activity, account or list it refers
 * to. Because Dictionary.Add throws on a repeated key, no subclass key may match one already
 * added. UseEmailId picks out a fixed set of notification types.
 */
using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse {
	public abstract class Notification {
		public Guid Id { get; set; }
		/// <summary>
		/// Sequence can only be set through the constructor.
		/// </summary>
		public long Sequence { get; private set; }
		public Boolean IsRead { get; set; }
		public Account To { get; set; }
		public NotificationType NotificationType { get; set; }
		public DateTime CreatedUtc { get; set; }
		public Account CreatedBy { get; set; }
		public ClientInfo App { get; set; }

		protected Notification(Guid id, Account to, NotificationType notificationType,
		                       long sequence, DateTime createdUtc, Account createdBy, Boolean isRead, ClientInfo app) {
			Id = id;
			IsRead = isRead;
			To = to;
			NotificationType = notificationType;
			Sequence = sequence;
			CreatedUtc = createdUtc;
			CreatedBy = createdBy;
			App = app;
		}

		/// <summary>
		/// Returns a new dictionary on every call, which the overrides then extend; To and
		/// CreatedBy must be non-null because their members are read here. The reference id is the
		/// Id passed through EmailGuidEncoding.
		/// </summary>
		public virtual IDictionary<string, string> GetTemplateParameters() {
			Dictionary<string, string> parameters = new Dictionary<string, string> {
			                                                                       	{"Notification-Id", Id.ToString()},
			                                                                       	{"My-DisplayName", To.DisplayName.ToString()},
			                                                                       	{"My-AccountId", To.Id.ToString()},
			                                                                       	{"From-DisplayName", CreatedBy.DisplayName.ToString()},
			                                                                       	{"From-AccountId", CreatedBy.Id.ToString()},
			                                                                       	{
			                                                                       		"Notification-Reference-Id",
			                                                                       		EmailGuidEncoding.FromGuid(Id)
			                                                                       		}
			                                                                       };

			return parameters;
		}

		/// <summary>
		/// True only for the listed types; any other value, including one not named here, falls to
		/// false.
		/// </summary>
		public Boolean UseEmailId {
			get {
				switch (NotificationType) {
					case NotificationType.CommentNotification:
					case NotificationType.LikeNotification:
					case NotificationType.SubscribeNotification:
					case NotificationType.TextPostNotification:
					case NotificationType.LinkPostNotification:
					case NotificationType.MentionNotification:
					case NotificationType.CommentMentionNotification:
					case NotificationType.AnswerNotification:
					case NotificationType.AnswerMentionNotification:
					case NotificationType.AskToAnswerNotification:
					case NotificationType.PageInviteNotification:
					case NotificationType.FilePostNotification:
					case NotificationType.ArticlePostNotification:
					case NotificationType.TaskAssignedNotification:
					case NotificationType.TaskAcceptedNotification:
					case NotificationType.TaskDeclinedNotification:
					case NotificationType.TaskCompletedNotification:
					case NotificationType.FeedSubscriptionNotification:
					case NotificationType.TaskFieldChangedNotification:
					case NotificationType.TaskCreatedNotification:
					case NotificationType.AccountInviteNotification:
					case NotificationType.ListInviteNotification:
					case NotificationType.TaskUnassignedNotification:
					case NotificationType.TaskReopenedNotification:
					case NotificationType.TaskReminderNotification:
					case NotificationType.TaskPostNotification:
					case NotificationType.ImagePostNotification:
					case NotificationType.QuestionNotification:
					case NotificationType.VideoPostNotification:
					case NotificationType.FileUpdatedNotification:
					case NotificationType.ShareNotification:
					case NotificationType.PageAccessRequestNotification:
						return true;
					default:
						return false;
				}
			}
		}
	}

	public class PageNotification : Notification {
		public Page ReferencedPage { get; set; }
		public Account ReferencedAccount { get; set; }

		public PageNotification(Guid id, Account to, NotificationType notificationType, Page referencedPage,
		                        Account referencedAccount, long sequence, DateTime createdUtc,
		                        Account createdBy, Boolean isRead)
			: base(id, to, notificationType, sequence, createdUtc, createdBy, isRead, null) {
			ReferencedPage = referencedPage;
			ReferencedAccount = referencedAccount;
			CreatedUtc = createdUtc;
		}

		/// <summary>
		/// Both ReferencedPage and ReferencedAccount must be non-null. Account-DisplayName and
		/// Account-Id here describe the referenced account, not the recipient.
		/// </summary>
		public override IDictionary<string, string> GetTemplateParameters() {
			IDictionary<string, string> parameters = base.GetTemplateParameters();

			parameters.Add("Page-Description", ReferencedPage.Description);
			parameters.Add("Page-Name", ReferencedPage.Name);
			parameters.Add("Page-Id", ReferencedPage.Id.ToString());
			parameters.Add("Account-DisplayName", ReferencedAccount.DisplayName);
			parameters.Add("Account-Id", ReferencedAccount.Id.ToString());

			return parameters;
		}
	}

	public class ActivityNotification : Notification {
		public Activity ReferencedActivity { get; set; }
		public Account ReferencedAccount { get; set; }

		public ActivityNotification(Guid id, Account to, NotificationType notificationType, Activity referencedActivity,
		                            Account referencedAccount, long sequence, DateTime createdUtc, Account createdBy,
		                            Boolean isRead)
			: base(id, to, notificationType, sequence, createdUtc, createdBy, isRead, null) {
			ReferencedActivity = referencedActivity;
			ReferencedAccount = referencedAccount;
			CreatedUtc = createdUtc;
		}

		/// <summary>
		/// Every key after the base set is added with Add, so each branch below must add only keys
		/// that no earlier branch added. ReferencedActivity, its To and its PostedBy must be
		/// non-null.
		/// </summary>
		public override IDictionary<string, string> GetTemplateParameters() {
			IDictionary<string, string> parameters = base.GetTemplateParameters();

			parameters.Add("Activity-Id", ReferencedActivity.Id.ToString());
			parameters.Add("Activity-Type", getActivityType(ReferencedActivity));
			parameters.Add("Text", ReferencedActivity.Text);
			parameters.Add("Author-DisplayName", ReferencedActivity.PostedBy.DisplayName);
			parameters.Add("Author-Id", ReferencedActivity.PostedBy.FeedId.ToString());

			if (ReferencedActivity is ShareImageActivity) {
				var imageId = ((ShareImageActivity) ReferencedActivity).ImageId;
				parameters.Add("Image-Id", ((ShareImageActivity) ReferencedActivity).ImageId.ToString());
			}

			// When the activity was posted to the recipient's own feed, To-DisplayName is the
			// localized "your" and "feed" joined by a space; otherwise it is the target feed's
			// name.
			if (ReferencedActivity.To.FeedId == To.FeedId) {
				parameters.Add("To-DisplayName",
				               PublicResourceStrings.GetString("your") + " " + PublicResourceStrings.GetString("feed"));
			}
			else {
				parameters.Add("To-DisplayName", ReferencedActivity.To.FeedName);
			}

			if (ReferencedActivity is ShareArticleActivity) {
				parameters.Add("Title", ((ShareArticleActivity) ReferencedActivity).Title);
				parameters.Add("Html", ((ShareArticleActivity) ReferencedActivity).Html);
			}

			if (ReferencedActivity is QuestionActivity) {
				parameters.Add("Title", ((QuestionActivity) ReferencedActivity).Text);
				parameters.Add("Html", ((QuestionActivity) ReferencedActivity).Html);
			}

			parameters.Add("To-StreamId", ReferencedActivity.To.FeedId.ToString());
			parameters.Add("To-FeedName", ReferencedActivity.To.FeedName);

			if (ReferencedActivity is ShareLinkActivity) {
				var share = (ShareLinkActivity) ReferencedActivity;
				parameters.Add("LinkUrl", share.LinkUrl);
				// An empty or whitespace title falls back to the URL, so a title of "  " gives
				// LinkTitle equal to LinkUrl.
				parameters.Add("LinkTitle", (string.IsNullOrWhiteSpace(share.Title)) ? share.LinkUrl : share.Title);
				parameters.Add("LinkDescription", share.Description);
			}

			if (ReferencedActivity is ShareFileActivity) {
				var share = (ShareFileActivity) ReferencedActivity;
				parameters.Add("FileId", share.FileId.ToString());
				parameters.Add("FileName", share.FileName);
				parameters.Add("FileContentType", share.ContentType);
			}

			// Assignee keys are written only when ReferencedAccount is set, and the cast to
			// UserAccount throws InvalidCastException for any other Account subtype.
			if (ReferencedActivity is HistoryActivity) {
				var history = (HistoryActivity) ReferencedActivity;
				parameters.Add("Activity-Text", history.Text);
				if (ReferencedAccount != null) {
					parameters.Add("TaskAssignee-DisplayName", ((UserAccount) ReferencedAccount).DisplayName);
					parameters.Add("TaskAssignee-Id", ((UserAccount) ReferencedAccount).Id.ToString());
				}
			}

			Activity parent = ReferencedActivity.Parent;
			if (parent != null) {
				// For a reply under an answer, Parent-Id skips to the answer's own parent, so
				// parent.Parent must be non-null; Parent-Activity-Type below still describes the
				// answer itself.
				if (ReferencedActivity.Parent is AnswerActivity) {
					parameters.Add("Parent-Id", parent.Parent.Id.ToString());
				}
				else {
					parameters.Add("Parent-Id", parent.Id.ToString());
				}

				parameters.Add("Parent-Activity-Type", getActivityType(parent));
				parameters.Add("Parent-Text", parent.Text);
				parameters.Add("Parent-Author-Id", parent.PostedBy.FeedId.ToString());

				parameters.Add("Parent-Author-DisplayName", parent.PostedBy.DisplayName);
				// Compares account ids rather than feed ids; a parent author named X yields "X's",
				// while the recipient's own post yields the localized "your".
				if (parent.PostedBy.Id == To.Id) {
					parameters.Add("Parent-Author-DisplayName-Possessive", PublicResourceStrings.GetString("your"));
				}
				else {
					parameters.Add("Parent-Author-DisplayName-Possessive", parent.PostedBy.DisplayName + "'s");
				}

				if (parent is ShareLinkActivity) {
					var share = (ShareLinkActivity) parent;
					parameters.Add("Parent-LinkUrl", share.LinkUrl);
					parameters.Add("Parent-LinkTitle", (string.IsNullOrWhiteSpace(share.Title)) ? share.LinkUrl : share.Title);
					parameters.Add("Parent-LinkDescription", share.Description);
				}

				if (parent is ShareFileActivity) {
					var share = (ShareFileActivity) parent;
					parameters.Add("Parent-FileId", share.FileId.ToString());
					parameters.Add("Parent-FileName", share.FileName);
					parameters.Add("Parent-FileContentType", share.ContentType);
				}

				// The indexer overwrites the existing Parent-Text without throwing, replacing the
				// task's text with its Title.
				if (parent is TaskActivity) {
					parameters["Parent-Text"] = ((TaskActivity) parent).Title;
				}
			}

			return parameters;
		}

		/// <summary>
		/// Tests question, answer, then task, and the first match wins; those three return fixed
		/// English words, while every other activity gets the localized "Post" string.
		/// </summary>
		private string getActivityType(Activity activity) {
			if (activity is QuestionActivity) {
				return "question";
			}
			if (activity is AnswerActivity) {
				return "answer";
			}
			if (activity is TaskActivity) {
				return "task";
			}
			return PublicResourceStrings.GetString("Post");
		}
	}

	public class AccountNotification : Notification {
		public AccountNotification(Guid id, Account to, NotificationType notificationType, Account referencedAccount,
		                           long sequence, DateTime createdUtc, Account createdBy,
		                           Boolean isRead)
			: base(id, to, notificationType, sequence, createdUtc, createdBy, isRead, null) {
			// CreatedUtc was already set by the base constructor; assigning it again here leaves
			// the same value.
			ReferencedAccount = referencedAccount;
			CreatedUtc = createdUtc;
		}

		public Account ReferencedAccount { get; set; }

		/// <summary>
		/// Account-DisplayName and Account-Id come from the recipient To, repeating the My- values,
		/// while the ReferencedAccount keys describe the other account, which must be non-null.
		/// </summary>
		public override IDictionary<string, string> GetTemplateParameters() {
			IDictionary<string, string> parameters = base.GetTemplateParameters();

			parameters.Add("Account-DisplayName", To.DisplayName);
			parameters.Add("Account-Id", To.Id.ToString());
			parameters.Add("ReferencedAccount-DisplayName", ReferencedAccount.DisplayName);
			parameters.Add("ReferencedAccount-Id", ReferencedAccount.Id.ToString());

			return parameters;
		}
	}

	public class ListNotification : Notification {
		public ListNotification(Guid id, Account to, NotificationType notificationType, ListDetail referencedList,
		                        long sequence, DateTime createdUtc, Account createdBy, Boolean isRead)
			: base(id, to, notificationType, sequence, createdUtc, createdBy, isRead, null) {
			ReferencedList = referencedList;
			CreatedUtc = createdUtc;
		}

		public ListDetail ReferencedList { get; set; }

		/// <summary>
		/// ReferencedList must be non-null; name, description and id are added after the common
		/// keys.
		/// </summary>
		public override IDictionary<string, string> GetTemplateParameters() {
			IDictionary<string, string> parameters = base.GetTemplateParameters();

			parameters.Add("List-Name", ReferencedList.Name);
			parameters.Add("List-Description", ReferencedList.Description);
			parameters.Add("List-Id", ReferencedList.Id.ToString());

			return parameters;
		}
	}
}
