using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Nordetra.Text;
using Pulse.Data;
using Pulse.Text;
using Microsoft.Win32;
using Nordetra.Scheduling.Data;
using System.Reflection;
using System.Xml;

namespace Pulse
{
    /// <summary>
    /// Represents a store that can be used to send/queue out notifications.
    /// </summary>
    public class NotificationStore
    {
        private Pulse.Data.IDatabase _database;
        private Nordetra.Scheduling.Data.ISchedulingDatabase _schedulingDatabase;
        private AccountStore _accountStore;
        private MailStore _mailStore;
        private SettingsStore _settingsStore;

        /// <summary>
        /// Create a new instance of the NotificationStore class.
        /// </summary>
        public NotificationStore(
                Pulse.Data.IDatabase database, 
                Nordetra.Scheduling.Data.ISchedulingDatabase schedulingDatabase,
                AccountStore accountStore,
                MailStore mailStore, 
                SettingsStore settingsStore)
        {
            _database = database;
            _schedulingDatabase = schedulingDatabase;
            _accountStore = accountStore;
            _mailStore = mailStore;
            _settingsStore = settingsStore;
        }

        /// <summary>
        /// Read once per process from the registry; when the value is absent or the folder does not
        /// exist, templates come from the embedded resources instead.
        /// </summary>
        private static readonly string _templateFolder = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Nordetra\\Pulse", "TemplateLocation", null);
        /// <summary>
        /// Sends a page notification to a recipient.
        /// </summary>
        /// <param name="to">The account that should receive the notification.</param>
        /// <param name="referencedPage">The page that is being referenced by the notification.</param>
        /// <param name="referencedAccount">The account that is being referenced by the notification.</param>
        public void SendPageNotification(NotificationType type, Account to, Page referencedPage, Account referencedAccount)
        {
            // The sender is always the account in the current security context, so calling this
            // outside a request with PulseContext set fails; the notification starts with a fresh
            // ID and a zero counter.
            this.notify(new PageNotification(System.Guid.NewGuid(), to, type, referencedPage, referencedAccount, 0, DateTime.UtcNow, PulseContext.Current.SecurityContext.Account, false));
        }

        /// <summary>
        /// Sends an activity notification to a recipient.
        /// </summary>
        /// <param name="to">The account that should receive the notification.</param>
        /// <param name="referencedActivity">The activity that is being referenced by the notification.</param>
        /// <param name="referencedAccount">The account that is being referenced by the notification.</param>
        public void SendActivityNotification(NotificationType type, Account to, Activity referencedActivity, Activity parentActivity = null, Account referencedAccount = null)
        {
            // Attaching the parent before notify lets the task lookup further down find a
            // TaskActivity parent and add its title and description to the mail.
            if (parentActivity != null)
            {
                referencedActivity.Parent = parentActivity;
            }

            this.notify(new ActivityNotification(System.Guid.NewGuid(), to, type, referencedActivity, referencedAccount, 0, DateTime.UtcNow, PulseContext.Current.SecurityContext.Account, false));
        }

        /// <summary>
        /// Sends a list notification to a recipient.
        /// </summary>
        /// <param name="to">The account that should receive the notification.</param>
        /// <param name="referencedList">The list detail that is being referenced by the notification.</param>
        public void SendListNotification(NotificationType type, Account to, ListDetail referencedList)
        {
            this.notify(new ListNotification(System.Guid.NewGuid(), to, type, referencedList, 0, DateTime.UtcNow, PulseContext.Current.SecurityContext.Account, false));
        }

        /// <summary>
        /// Sends an account notification to a recipient.
        /// </summary>
        /// <param name="to">The account that should receive the notification.</param>
        /// <param name="referencedAccount">The account that is being referenced by the notification.</param>
        public void SendAccountNotification(NotificationType type, Account to, Account referencedAccount)
        {
            this.notify(new AccountNotification(System.Guid.NewGuid(), to, type, referencedAccount, 0, DateTime.UtcNow, PulseContext.Current.SecurityContext.Account, false));
        }

        /// <summary>
        /// Sends a notification to the intended recipient.
        /// </summary>
        /// <param name="notification">The notification to send.</param>
        public void Send(Notification notification)
        {
            this.notify(notification);
        }

        /// <summary>
        /// Sends a notification to the intended recipient.
        /// </summary>
        /// <param name="notifications">The notifications to send.</param>
        public void Send(params Notification[] notifications)
        {
            foreach (var notification in notifications)
                this.notify(notification);
        }

        /// <summary>
        /// Sends a notification to the intended recipient.
        /// </summary>
        /// <param name="notifications">The notifications to send.</param>
        public void Send(IEnumerable<Notification> notifications)
        {
            foreach (var notification in notifications)
                this.notify(notification);
        }

        /// <summary>
        /// Notifies a referenced objects subscribers or recipients.
        /// </summary>
        /// <param name="notification">The notification to send.</param>
        private void notify(Notification notification)
        {
            // Only user accounts get mail or a stored row; a notification addressed to any other
            // Account kind is silently dropped.
            if (notification.To is UserAccount)
            {
                var user = (UserAccount)notification.To;
                var settings = _settingsStore.GetSettings();

                IDictionary<string, string> templateParams = notification.GetTemplateParameters();

                // Shared-file notifications stop here before anything is saved, so a user without
                // viewer access to the target feed gets neither a mail nor a stored notification.
                if (notification is ActivityNotification && ((ActivityNotification)notification).ReferencedActivity is ShareActivity
                    && !Backend.Current.Feeds.CanAccess(AccessLevel.Viewer, ((ActivityNotification)notification).ReferencedActivity.To, user))
                    return;  // Don't send shared file notifications if user doesn't have access to the event feed

                // When mail is unavailable or the user disabled this type, the notification is
                // still saved; only the e-mail is skipped.
                if (_mailStore.CanSendNotificationEmail && !isNotificationTypeDisabled(user.Id, notification.NotificationType))
                {
                    // Add throws on a duplicate key, so GetTemplateParameters must not already
                    // supply Site-Url, Task-Text or Task-Description.
                    templateParams.Add("Site-Url", settings.SiteUrl);

                    if (notification is ActivityNotification && ((ActivityNotification)notification).ReferencedActivity is TaskActivity)
                    {
                        TaskActivity referencedTaskActivity = (TaskActivity)((ActivityNotification)notification).ReferencedActivity;

                        templateParams.Add("Task-Text", referencedTaskActivity.Title);
                        templateParams.Add("Task-Description", referencedTaskActivity.Text);
                        // Comment notifications keep their own Text so the mail shows the comment
                        // rather than the task title.
                        if(!notification.NotificationType.Equals(NotificationType.CommentNotification))
                        {
                            if (templateParams.Keys.Contains("Text"))
                                templateParams["Text"] = referencedTaskActivity.Title;
                            else
                                templateParams.Add("Text", referencedTaskActivity.Title);
                        }
                    }
                    else if (notification is ActivityNotification && ((ActivityNotification)notification).ReferencedActivity.Parent is TaskActivity)
                    {
                        TaskActivity parentTaskActivity = (TaskActivity)((ActivityNotification)notification).ReferencedActivity.Parent;

                        templateParams.Add("Task-Text", parentTaskActivity.Title);
                        templateParams.Add("Task-Description", parentTaskActivity.Text);

                    }

                    // Turns a mention into a profile or feed link; unknown object kinds fall back
                    // to the raw key. Names are HTML-encoded because they go straight into the
                    // HTML body.
                    Func<string, object, string> mentionFormat = delegate(string key, object o)
                    {
                        var res = key;
                        if (o is Account)
                        {
                            var acc2 = (Account)o;
                            res = string.Format("<a class='name' href='{0}' rel='{2}'>{3}</a>", settings.SiteUrl + "/streams/" + acc2.FeedId + "/activities", key, acc2.Id, WebUtility.HtmlEncode(acc2.DisplayName));
                        }
                        else if (o is Page)
                        {
                            var page = (Page)o;
                            res = string.Format("<a class='name' href='{0}' rel='{2}'>{3}</a>", settings.SiteUrl + "/streams/" + page.FeedId + "/activities", key, page.Id, WebUtility.HtmlEncode(page.Name));
                        }
                        else if (o is ShareFileActivity)
                        {
                            var file = (ShareFileActivity)o;
                            // For files the rel attribute holds the target feed ID, not the file
                            // ID, and the link points at the activity itself.
                            res = string.Format("<a class='name' href='{0}' rel='{2}'>{4}</a>", settings.SiteUrl + "/streams/" + file.To.FeedId + "/activities/" + file.Id, key, file.To.FeedId, file.Id, WebUtility.HtmlEncode(file.FileName));
                        }
                        return res;
                    };

                    // Values whose key ends in Text or Title, or is Task-Description, are run
                    // through Postify to link hashtags and mentions; keys ending in Html are
                    // passed through as markup.
                    string messageText = getBodyTemplate(notification.NotificationType).ApplyTemplate(templateParams,
                        val => Postify.Html(val, tag => string.Format("<a class='hash' href='{0}/search/words?p={1}'>#{1}</a>", settings.SiteUrl, tag), mentionFormat),
                        key => key.EndsWith("Text") || key.EndsWith("Title") || key == "Task-Description",
                        key => key.EndsWith("Html"));
                    string subject = getSubjectTemplate(notification.NotificationType).ApplyTemplate(templateParams);

                    // Saving happens before the account check below, so a disabled account or one
                    // without an e-mail address still gets a stored notification.
                    save(notification);

                    var account = _accountStore.GetAccount(user.Id, false);
                    if (user.EmailAddress != null && account != null && !account.Disabled)
                    {
                        var msg = new MailMessage(settings.NotificationEmailConfig.GetDefaultNotificationFromAddress(), new MailAddress(user.EmailAddress, user.DisplayName));
                        // With UseEmailId the reply address is specific to this notification ID,
                        // so replies can be matched back to it; otherwise replies go to the
                        // default sender.
                        msg.ReplyToList.Add(notification.UseEmailId ? settings.NotificationEmailConfig.GetNotificationAddress(notification.Id) : settings.NotificationEmailConfig.GetDefaultNotificationFromAddress());
                        msg.Subject = subject;
                        msg.Body = messageText;
                        msg.IsBodyHtml = true;
                        // Asks receiving mail servers not to send out-of-office or other automatic
                        // replies to the notification address.
                        msg.Headers["X-Auto-Response-Suppress"] = "All";

                        _mailStore.QueueMailMessage(msg);
                    }
                }
                else
                    save(notification);
            }
        }

        /// <summary>
        /// Determines whether a notification type is disabled for a user.
        /// </summary>
        /// <param name="accountId">The ID of the user account.</param>
        /// <param name="type">The notification type.</param>
        private bool isNotificationTypeDisabled(Guid accountId, NotificationType type)
        {
            // Get notification settings by account ID if they exist, and
            // check for disabled settings for the notification type.

            var setting = _accountStore.GetNotificationSettingByAccountId(accountId);
            // No settings row means the user never opted out, so every type is sent.
            if (setting == null)
                return false;

            // The global switch overrides every per-type flag.
            if (setting.Disabled)
                return true;

            switch (type)
            {
                case NotificationType.AnswerNotification:
                    return setting.AnswerDisabled;
                case NotificationType.CommentNotification:
                    return setting.CommentDisabled;
                case NotificationType.LikeNotification:
                    return setting.LikeDisabled;
                case NotificationType.SubscribeNotification:
                    return setting.SubscribeDisabled;
                case NotificationType.ArticlePostNotification:
                case NotificationType.FilePostNotification:
                case NotificationType.ImagePostNotification:
                case NotificationType.LinkPostNotification:
                case NotificationType.QuestionNotification:
                case NotificationType.TextPostNotification:
                case NotificationType.VideoPostNotification:
                case NotificationType.FileUpdatedNotification:
                    return setting.PostDisabled;
                case NotificationType.MentionNotification:
                case NotificationType.CommentMentionNotification:
                case NotificationType.AnswerMentionNotification:
                    return setting.MentionDisabled;
                case NotificationType.AskToAnswerNotification:
                    return setting.AskDisabled;
                case NotificationType.ListInviteNotification:
                case NotificationType.PageInviteNotification:
                case NotificationType.AccountInviteNotification:
                    return setting.InviteDisabled;
                case NotificationType.TaskAssignedNotification:
                case NotificationType.TaskAcceptedNotification:
                case NotificationType.TaskDeclinedNotification:
                case NotificationType.TaskCompletedNotification:
                case NotificationType.TaskFieldChangedNotification:
                case NotificationType.TaskPostNotification:
                case NotificationType.TaskReminderNotification:
                case NotificationType.TaskReopenedNotification:
                case NotificationType.TaskCreatedNotification:
                case NotificationType.TaskUnassignedNotification:
                    return setting.TaskDisabled;
                // Types not listed here cannot be switched off by the user.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lists the unread notifications for clients.
        /// </summary>
        public IDictionary<Guid, int> ListUnreadNotificationsByClient()
        {
            return _database.ListUnreadNotificationsByClient();
        }

        /// <summary>
        /// Saves the notification in the database.
        /// </summary>
        /// <param name="notification">The notification to save.</param>
        private void save(Notification notification)
        {
            Pulse.Data.NotificationRow row;

            if (notification is ActivityNotification)
            {
                var n = (ActivityNotification)notification;
                // Each row fills only the reference column for its notification kind; read flag
                // false, both counters 0 and a fresh UTC timestamp rather than the notification's
                // own creation time.
                row = new NotificationRow(
                    n.Id, false, n.To.Id, n.NotificationType, n.ReferencedActivity.Id, null, null,
                    null, 0, 0, DateTime.UtcNow, n.CreatedBy.Id, notification.App != null ? notification.App.Id : (Guid?)null);
            }
            else if (notification is AccountNotification)
            {
                var n = (AccountNotification)notification;
                row = new NotificationRow(
                    n.Id, false, n.To.Id, n.NotificationType, null, n.ReferencedAccount.Id, null,
                    null, 0, 0, DateTime.UtcNow, n.CreatedBy.Id, notification.App != null ? notification.App.Id : (Guid?)null);
            }
            else if (notification is PageNotification)
            {
                var n = (PageNotification)notification;
                // Page rows store the referenced account too, so a page notification needs a
                // non-null ReferencedAccount.
                row = new NotificationRow(
                    n.Id, false, n.To.Id, n.NotificationType, null, n.ReferencedAccount.Id, n.ReferencedPage.Id,
                    null, 0, 0, DateTime.UtcNow, n.CreatedBy.Id, notification.App != null ? notification.App.Id : (Guid?)null);
            }
            else if (notification is ListNotification)
            {
                var n = (ListNotification)notification;
                row = new NotificationRow(
                    n.Id, false, n.To.Id, n.NotificationType, null, null, null, n.ReferencedList.Id,
                    0, 0, DateTime.UtcNow, n.CreatedBy.Id, notification.App != null ? notification.App.Id : (Guid?)null);
            }
            else
                throw new NotSupportedException();

            // Unknown notification subclasses throw before reaching the database, so nothing
            // partial is written.
            _database.CreateNotification(row);
        }

        /// <summary>
        /// Obtain a dynamic template section with template format and localized strings, 
        /// by specific template name, "for\to" alias and section name
        /// </summary>
        /// <param name="name">Template name</param>
        /// <param name="templateFor">Template view "for" attribute alias</param>
        /// <param name="section">Template section name</param>
        public static DynamicTemplate GetTemplateSection(string name, string templateFor, string section)
        {
            var xml = new XmlDocument();
            xml.PreserveWhitespace = true;

            // The template file on disk wins over the embedded resource, which lets templates be
            // overridden without rebuilding.
            if (_templateFolder != null && Directory.Exists(_templateFolder))
            {
                xml.Load(Path.Combine(_templateFolder, $"{name}.xml"));
            }
            else
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream($"Pulse.Templates.{name}.xml"))
                {
                    xml.Load(stream);
                }
            }

            // The view and section values are placed into the XPath unescaped, and a missing node
            // makes the next line throw a NullReferenceException.
            var node = xml.SelectSingleNode($"/template/view[@for='{templateFor}']/section[@name='{section}']");
            // The section is HTML-decoded because the template text is stored escaped inside the
            // XML; localized strings are looked up by key at render time.
            return new DynamicTemplate(WebUtility.HtmlDecode(node.InnerXml), getTemplateFormat(node), val => Pulse.Resources.Strings.ResourceManager.GetString(val));
        }

        /// <summary>
        /// Obtain a template instance for the subject section, for a certain locale.
        /// </summary>
        /// <param name="type">The type of template that is desired. This maps to the {NOTIFICATION_TYPE}.xml resource that is embedded in the executing assembly.</param>
        private static DynamicTemplate getSubjectTemplate(NotificationType type)
        {
            // The template name is the enum member name, so renaming a NotificationType member
            // requires renaming its XML file or resource.
            return GetTemplateSection(type.ToString(), "email", "subject");
        }

        /// <summary>
        /// Obtain a template instance for the body section, for a certain locale.
        /// </summary>
        /// <param name="type">The type of template that is desired. This maps to the {NOTIFICATION_TYPE}.xml resource that is embedded in the executing assembly.</param>
        private static DynamicTemplate getBodyTemplate(NotificationType type)
        {
            return GetTemplateSection(type.ToString(), "email", "body");
        }

        private static DynamicTemplateFormat getTemplateFormat(XmlNode node)
        {
            var format = node.Attributes["format"];
            DynamicTemplateFormat formatType;
            if (format != null && Enum.TryParse(format.Value, true, out formatType))
            {
                return formatType;
            }

            // A missing or unrecognised format attribute falls back to the enum's default member,
            // with no error.
            return default(DynamicTemplateFormat);
        }
    }
}
