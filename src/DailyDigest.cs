/*
 * Builds one HTML email for a user that gathers their digest notifications from a given date. The
 * constructor does all the work. It renders each notification with its type's DailyDigest
 * template, adding task details and links for hashtags and mentions. Then it puts the joined
 * result into the body template and fills the subject template. HasItems reports whether any
 * notification was found, so a caller can tell an empty digest apart.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using System.IO;
using IOFile = System.IO.File;
using Nordetra.Text;

namespace Pulse
	{
	public class DailyDigest
		{
		private DateTime _digestDate { get; set; }
		private UserAccount _to { get; set; }
		private Settings _settings { get; set; }
		
		public bool HasItems  { get; private set; }
		public MailMessage Message { get; private set; }

		/// <summary>
		/// The settings snapshot is taken before buildMailMessage runs, because the sender address,
		/// site URL and links all come from it.
		/// </summary>
		public DailyDigest(UserAccount to, DateTime digestDate)
			{
			this._digestDate = digestDate;
			this._to = to;
			_settings = Backend.Current.Settings.GetSettings();
			this.Message = null;
			this.HasItems = false;
			this.buildMailMessage();
			}

		private void buildMailMessage()
			{
			this.Message = new MailMessage(this._settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(),
				new MailAddress(this._to.EmailAddress, this._to.DisplayName));
			this.Message = new MailMessage(this._settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(),
				new MailAddress(this._to.EmailAddress, this._to.DisplayName));

			this.Message.IsBodyHtml = true;

			StringBuilder builder = new StringBuilder();

			NotificationSet notes = Backend.Current.Activities.ListDigestNotificationsFromDate(this._to.Id, this._digestDate);
			// HasItems stays false when the user has no digest notifications, but a message with
			// an empty notification list is still built.
			if (notes.Notifications.Count > 0) this.HasItems = true;
			foreach (Notification note in notes.Notifications)
				{
				IDictionary<string, string> notificationParameters = note.GetTemplateParameters();
				notificationParameters.Add("Site-Url", _settings.SiteUrl);
				// A notification about a task, or about an activity whose parent is a task, gets
				// that task's title and text as Task-Text and Task-Description. Other
				// notifications get neither key.
				if (note is ActivityNotification && ((ActivityNotification)note).ReferencedActivity is TaskActivity)
					{
					// task
					TaskActivity task = (TaskActivity)((ActivityNotification)note).ReferencedActivity;
					notificationParameters.Add("Task-Text", task.Title);
					notificationParameters.Add("Task-Description", task.Text);
					}
				else if (note is ActivityNotification && ((ActivityNotification)note).ReferencedActivity.Parent is TaskActivity)
					{
					// activity within a task
					TaskActivity task = (TaskActivity)((ActivityNotification)note).ReferencedActivity.Parent;
					notificationParameters.Add("Task-Text", task.Title);
					notificationParameters.Add("Task-Description", task.Text);
					}
				DynamicTemplate template = NotificationStore.GetTemplateSection("DailyDigest", "email", note.NotificationType.ToString());
				

				// Turns a mention into an anchor to the mentioned account's or page's activity
				// stream, or for a file to its activity under the target feed. Display names and
				// file names are HTML-encoded. Any other mentioned object is left as the key text.
				Func<string, object, string> mentionFormat = (string key, object o) =>
					{
					string linkText = key;
					if (o is Account)
						{
						// mention is an account
						Account account = (Account)o;
						linkText = string.Format("<a class='name' href='{0}' rel='{2}'>{3}</a>", _settings.SiteUrl + "/streams/" + account.FeedId + "/activities", key, account.Id, System.Net.WebUtility.HtmlEncode(account.DisplayName));
						}
					else if (o is Page)
						{
						// mention is a page
						Page page = (Page)o;
						linkText = string.Format("<a class='name' href='{0}' rel='{2}'>{3}</a>", _settings.SiteUrl + "/streams/" + page.FeedId + "/activities", key, page.Id, System.Net.WebUtility.HtmlEncode(page.Name));
						}
					else if (o is ShareFileActivity)
						{
						// mention is a file
						ShareFileActivity file = (ShareFileActivity)o;
						linkText = string.Format("<a class='name' href='{0}/{2}/activities/{3}' rel='{2}'>{4}</a>", _settings.SiteUrl + "/streams", key, file.To.FeedId, file.Id, System.Net.WebUtility.HtmlEncode(file.FileName));
						}

					return linkText;
					};

				// Values are formatted through Postify.Html, which links each hashtag to the
				// site's word search. The formatter is used under the first predicate, keys ending
				// in Text or Title, and the second predicate picks keys ending in Html.
				builder.Append(template
					.ApplyTemplate(notificationParameters, val =>
						{
						return Pulse.Text.Postify.Html(val, hash => string.Format("<a class='hash' href='{0}/search/words?p={1}'>#{1}</a>", _settings.SiteUrl, hash), mentionFormat, null);
						},
						key => key.EndsWith("Text") || key.EndsWith("Title"),
						key => key.EndsWith("Html")));
				}

			DynamicTemplate templateSection = NotificationStore.GetTemplateSection("DailyDigest", "email", "body");
			// The notifications are already rendered HTML, so they go in the second predicate's
			// position through the "Notifications" key.
			this.Message.Body = templateSection
				.ApplyTemplate(getBodyParameters(builder.ToString()), null, null, key => key == "Notifications");
			templateSection = NotificationStore.GetTemplateSection("DailyDigest", "email", "subject");
			this.Message.Subject = templateSection.ApplyTemplate(getSubjectParameters(), null, null, null);
			// Asks receiving mail servers not to send automatic replies such as out-of-office
			// notices. MailMessageRow keeps this header when the message is queued.
			Message.Headers["X-Auto-Response-Suppress"] = "All";
			}

		/// <summary>
		/// DigestDate uses the current culture's long date pattern ("D"). The possessive adds "'s"
		/// to the display name with no other changes.
		/// </summary>
		private Dictionary<string, string> getBodyParameters(string formattedNotifications)
			{
			return new Dictionary<string, string>() {
				{ "Site-Url", _settings.SiteUrl },
				{ "My-DisplayName", this._to.DisplayName },
				{ "My-DisplayName-Possessive", this._to.DisplayName + "'s" },
				{ "My-AccountId", _to.Id.ToString() },
				{ "DigestDate", this._digestDate.ToString("D") },
				{ "Notifications", formattedNotifications }
				};
			}
		private Dictionary<string, string> getSubjectParameters()
			{
			return new Dictionary<string, string>() {
				{ "My-DisplayName-Possessive", this._to.DisplayName + "'s" },
				{ "DigestDate", this._digestDate.ToString("D") },
				};
			}
		}
	}
