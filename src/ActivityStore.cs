/*
 * Creates, reads, edits and deletes feed activities (status posts, articles, links, files, images,
 * videos, tasks, questions, answers, comments, likes, votes, shares, verb and custom posts) on top
 * of an IDatabase, and builds the Activity object graph from its rows. Most create methods follow
 * one pattern: check for restricted words, resolve the target feed filter (the signed-in account's
 * own feed by default), require an access level through FeedStore, and then, inside
 * Retry.SnapshotTransaction, write the row, apply list tags, subscribe the author, send
 * notifications through NotificationStore and bump counters through AccountStore. Single reads go
 * through the shared ActivityCache, and paths that change an activity's rows invalidate its cache
 * entry. The acting account and its feed come from PulseContext.Current, so nearly every method
 * needs that context to be set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Caching;
using System.Web.Security;
using Nordetra.Data;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;
using Pulse.Data;
using Pulse.IO;
using Pulse.Text;
using System.ServiceModel;
using Pulse.Web.Utilities;

namespace Pulse
{
    public class ActivityStore
    {
        #region Private Data
        /// <summary>
        /// Supplies feed filters, access checks (CanAccess, IsPublic), lists, pages and file
        /// processing status for the activities handled here.
        /// </summary>
        private FeedStore _feedStore;
        /// <summary>
        /// All persistence goes through this interface; many public methods below are thin
        /// pass-throughs to it.
        /// </summary>
        private IDatabase _database;
        /// <summary>
        /// Created only when a scheduling database is passed to the constructor; ShareText and
        /// UpdateFile use it to queue video encoding and CDN upload tasks.
        /// </summary>
        private Scheduler _scheduler;
		private ISchedulingDatabase _schedulingDatabase;
        private NotificationStore _notificationStore;
        private SettingsStore _settingsStore;
		private AccountStore _accountStore;
        /// <summary>
        /// Holds built activities by id. GetSingleActivity reads from it, and methods that change
        /// an activity's rows call InvalidateActivity on it so that the next read sees the change.
        /// </summary>
        private ActivityCache _cache;

        /// <summary>
        /// One parser instance is shared by every call to createTextMentions for the lifetime of
        /// the store.
        /// </summary>
        private TextMentionsParser _textMentionsParser = new TextMentionsParser();
        #endregion

        #region Constructors
        /// <summary>
        /// Keeps the passed stores and database, builds a Scheduler only when a scheduling database
        /// is given, and creates the ActivityCache with a reference back to this store;
        /// queueConnectionString is used only by the Scheduler.
        /// </summary>
        public ActivityStore(IDatabase database, ISchedulingDatabase schedulingDatabase, string queueConnectionString, IQueue queue, AccountStore accountStore, FeedStore feedStore, NotificationStore notificationStore, SettingsStore settingsStore)
        {
            _database = database;
			_schedulingDatabase = schedulingDatabase;
			
            if (_schedulingDatabase != null)
            {
                _scheduler = new Scheduler(_schedulingDatabase, queueConnectionString, PulseTaskInformation.Instance);
            }

            _notificationStore = notificationStore;
			_accountStore = accountStore;
            _settingsStore = settingsStore;
            _feedStore = feedStore;

            // The cache is constructed last because it receives the feed and account stores, which
            // must already be assigned to the fields above, along with this instance.
            _cache = new ActivityCache(_feedStore, this, _accountStore, queue);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Exposed so other components can read from or invalidate the same cache instance this
        /// store uses.
        /// </summary>
        public ActivityCache Cache
        {
            get { return _cache; }
        }

        #endregion

        #region Activity Delivery Methods
        /// <summary>
        /// Loads the delivery row and maps it to an ActivityDelivery whose destination carries the
        /// feed id, feed filter id and filter name from that row.
        /// </summary>
        public ActivityDelivery GetActivityDelivery(Guid activityDeliveryId)
        {
            ActivityDeliveryRow activityDelivery = _database.GetActivityDelivery(activityDeliveryId);
            ActivityDestination to = new ActivityDestination(activityDelivery.DestinationFeedId,
                activityDelivery.DestinationFeedFilterId,
                activityDelivery.DestinationFeedFilterName);

            ActivityDelivery returnValue = new ActivityDelivery {
                Id = activityDelivery.Id, 
                ActivityId = activityDelivery.ActivityId,
                To = to
            };

            return returnValue;
        }

        /// <summary>
        /// Delegates entirely to the database, which decides which pending deliveries are
        /// processed.
        /// </summary>
        public void DeliverPendingActivities()
        {
            _database.DeliverPendingActivities();
        }

        /// <summary>
        /// Only the delivery's Id is sent to the database, together with the new state.
        /// </summary>
        public void SetState(ActivityDelivery delivery, ActivityDeliveryState state)
        {
            _database.SetActivityDeliveryState(delivery.Id, state);
        }

        /// <summary>
        /// Propagates a new activity into lists that follow the target feed filter. For each
        /// follower row returned for targetFeedId, it records the activity as a member of that list
        /// (tag.Id) and delivers it to the primary feed filter of the list's own feed (tag.FeedId).
        /// Each create method calls this right after inserting the row, inside the same transaction
        /// delegate.
        /// </summary>
        private void applyTags(Guid activityId, Guid targetFeedId)
        {
            var activity = GetActivityFull(activityId);
            foreach (var tag in _database.ListListFollowersByFeedFilterId(targetFeedId))
            {
                // Each membership row gets a fresh id, so a second call for the same activity
                // sends another membership row with a different id.
                _database.AddListActivityMember(new ListActivityMemberRow(Guid.NewGuid(), tag.Id, activityId));
                _database.DeliverActivity(activityId, new Guid[] {_database.GetPrimaryFeedFilter(tag.FeedId).Id});
            }
        }
        #endregion

        #region Create Activities
        /// <summary>
        /// Creates a task post on a feed filter and returns its new id. Word validation and the
        /// Contributor check run before the transaction. The task row, tags, author subscription, a
        /// TaskCreated history entry, post and mention notifications and the stats update are all
        /// issued from the Retry.SnapshotTransaction delegate.
        /// </summary>
        public Guid ShareTask(string title, string description, Importance importance, DateTime? due, Guid? feedId = null, Guid? accountId = null, string sourceId = null)
        {
            // Title and description are checked as one string, so a restricted word in either one
            // throws ValidationPulseException before any lookup or write.
            validateWords(title + " " + description);
            // When accountId is given, it becomes the task's creator and the id used for the stats
            // row and the self-post check; otherwise the signed-in account is used.
            accountId = accountId ?? PulseContext.Current.SecurityContext.Account.Id;

            // Completion time and completer start as null; the trailing 0 sits in the position
            // that UpdateActivity fills with the task's Sequence.
            var task = new TaskRow(Guid.NewGuid(),
                title,
                description,
                due,
                (int)importance, 
                default(DateTime?),
                default(Guid?),
                accountId.Value,
                sourceId,
                DateTime.UtcNow,
                0);

            var parser = new WordParser();
            // Without a feedId, the task goes to the signed-in account's own feed filter.
            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            // The filter is fetched with AccessLevel.None; the Contributor requirement is enforced
            // separately by the check below.
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            // The public flag is stored with the task and also decides which mentioned accounts
            // may be notified.
            var isPublic = _feedStore.IsPublic(feed);

            // Posting needs Contributor rights on the target filter; without them the method
            // throws before anything is written.
            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            // The row, tags, subscription, history, notifications and stats are all issued from
            // this one delegate handed to Retry.SnapshotTransaction.
            Retry.SnapshotTransaction(() =>
            {
                string[] words;
                // Words are parsed inside the delegate from the same title and description text
                // that was validated. They are stored with the task for search, and their count
                // becomes TotalWords.
                words = parser.Parse(title + " " + description);

                _database.CreateTask(task, words, new Guid[] { targetFeedId }, isPublic);
                applyTags(task.Id, targetFeedId);

                // Only UserAccount authors are subscribed to their own task; other account types
                // post without a subscription.
                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(task.Id);
                }

                // Records a TaskCreatedNotification history entry with no referenced account and
                // empty text, delivered to the same target filter; createActivity later puts it in
                // the task's history list.
                _database.CreateActivityHistory(new ActivityHistoryRow(Guid.NewGuid(), task.Id, null, "", NotificationType.TaskCreatedNotification, accountId.Value,null), new string[0], new[] { targetFeedId }, true);

                // Read back through the cache so the notifications below get the fully built
                // activity with its resolved destination.
                var share = GetSingleActivity(task.Id);

                var destinationFeedRow = _database.GetFeed(share.To.FeedId);

                // Only posts that land on a user's personal feed notify that user, and only when
                // the feed owner is not the task's creator; posting to your own feed sends
                // nothing.
                if(destinationFeedRow.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
                    var userPostedTo = _accountStore.GetAccountByFeed(destinationFeedRow.Id);
                    var accountId2 = userPostedTo.Id;
                    if (accountId2 != accountId)
                    {
                        var type = NotificationType.TaskPostNotification;
                        _notificationStore.SendActivityNotification(type, userPostedTo, share);
                    }
                }

                // Mentions are taken from the combined title and description; createTextMentions
                // stores one mention row per occurrence and returns each mentioned user once.
                var mentionedAccounts = createTextMentions(task.Id, title + " " + description);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    // A mentioned account is notified when the feed is public or the account has
                    // Viewer access to the filter, and in both cases only if CanViewPublicContent
                    // also allows it.
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        if (_accountStore.CanViewPublicContent(mentionedAccount.Id))
                        {
                            _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                        }
                    }
                }

                // Stats are filed under the signed-in account's own feed filter, while AccountId
                // names the creator; one post and the parsed word count are added.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow {
                        AccountId = accountId.Value,
                        TotalPosts = 1, 
                        TotalWords = words.Length
                    });
            });

            return task.Id;
        }

        /// <summary>
        /// Creates an article (title, plain text and HTML body) on a feed filter and returns its
        /// id. The flow matches ShareTask, except that mentions come only from the text and the
        /// cache entry is dropped both inside and after the transaction.
        /// </summary>
        public Guid ShareArticle(string title, string text, string html, Guid? feedId = null, Guid? accountId = null, string sourceId = null)
        {
            validateWords(text + " " + title);
            // The HTML goes through HtmlCleaner before storage; the restricted-word check above
            // covers only the text and title, not the HTML.
            html = Pulse.Web.Utilities.HtmlCleaner.Clean(html);
            
            accountId = accountId ?? PulseContext.Current.SecurityContext.Account.Id;

            // Title, trimmed text and cleaned HTML fill the first slots, and the five Guid? slots
            // stay null; ShareLink uses the first two of these for the thumbnail and hyperlink
            // ids.
            var message = new MessageRow(Guid.NewGuid(),
                title,
                text.SafeTrim(),
                html,
                default(Guid?),
                default(Guid?),
                default(Guid?),
                default(Guid?),
                default(Guid?),
                accountId.Value,
                sourceId);

            var parser = new WordParser();
            var targetFeedId = feedId.HasValue ? feedId.Value : PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            Retry.SnapshotTransaction(() =>
            {
                string[] words;
                words = parser.Parse(text + " " + title);

                _database.CreateMessage(message, words, new Guid[] { targetFeedId }, isPublic);
                applyTags(message.Id, targetFeedId);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(message.Id);
                }
                // Drops any cache entry for the new id before reading it back, so
                // GetSingleActivity builds the article from the rows just written.
                this.Cache.InvalidateActivity(message.Id, false);
                var share = GetSingleActivity(message.Id);
                var destinationFeedRow = _database.GetFeed(share.To.FeedId);

                if (destinationFeedRow.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
                    var userPostedTo = _accountStore.GetAccountByFeed(destinationFeedRow.Id);
                    var accountId2 = userPostedTo.Id;
                    if (accountId2 != accountId)
                    {
                        var type = NotificationType.ArticlePostNotification;
                        _notificationStore.SendActivityNotification(type, userPostedTo, share);
                    }
                }

                // Unlike ShareTask, only the body text is scanned for mentions; a mention written
                // in the title is ignored.
                var mentionedAccounts = createTextMentions(message.Id, text);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        if (_accountStore.CanViewPublicContent(mentionedAccount.Id))
                        {
                            _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                        }
                    }
                }

                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = accountId.Value, TotalPosts = 1, TotalWords = words.Length });
            });
            // Invalidated again after the transaction delegate has finished, so readers do not
            // keep a version that was cached while the transaction was open.
            this.Cache.InvalidateActivity(message.Id, false);
            return message.Id;
        }

        /// <summary>
        /// Rejects text that contains any configured restricted word. Each parsed word is
        /// lower-cased and looked up in the settings' WordFilterWords, and the first hit throws
        /// ValidationPulseException quoting the word as written. For example, if the list holds
        /// "spam" and the parser yields "SPAM", the message names 'SPAM'. Only the parsed word is
        /// lower-cased, so an entry in the list matches only when it is stored in lower case.
        /// </summary>
        private void validateWords(string text)
        {
            var parser = new WordParser();
            string[] words;
            words = parser.Parse(text);

            var restrictedWords = _settingsStore.GetSettings().WordFilterWords;

            foreach (string word in words)
            {
                if (restrictedWords.Contains(word.ToLower()))
                {
                    throw new ValidationPulseException("You may not use the word '" + word + "'");
                }
            }
        }

        /// <summary>
        /// Reshares an existing top-level activity with optional comment text by creating a
        /// Share-type row whose ReferencedActivityId points at the original. Besides mention
        /// notifications, it sends a ShareNotification to the original's followers and to the owner
        /// of the destination feed. Afterwards it invalidates the original's cache entry.
        /// </summary>
        public Guid ShareActivity(TopLevelActivity activity, string text, Guid? feedId)
        {
            // The id is fixed before the transaction, so the row, tags, subscription and mentions
            // inside the delegate all refer to the same activity.
            var id = Guid.NewGuid();
            var parser = new WordParser();
            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            // Here the restricted-word check runs after the access check, so a caller without
            // Contributor rights gets ForbiddenPulseException even for filtered text.
            validateWords(text);

            Retry.SnapshotTransaction(() =>
            {
                string[] words;
                words = parser.Parse(text);

                _database.CreateActivity(new ActivityRow {
                    Id = id, 
                    CreatedBy = PulseContext.Current.SecurityContext.Account.Id, 
                    ToFeedFilterId = feedId, 
                    Text = text,
                    ReferencedActivityId = activity.Id, 
                    Type = (int)ActivityTypes.Share
                }, words, new Guid[] { targetFeedId });

                applyTags(id, targetFeedId);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(id);
                }

                // GetActivityFull reads straight from the database instead of the cache and loads
                // the original as Parent.
                var share = GetActivityFull(id);
                var mentionedAccounts = createTextMentions(id, text);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    // && binds tighter than ||, so this reads as (public feed and the account may
                    // view public content) or (the account has Viewer access to the filter).
                    if(isPublic && _accountStore.CanViewPublicContent(mentionedAccount) || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                    }
                }

                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow {
                        AccountId = PulseContext.Current.SecurityContext.Account.Id,
                        TotalPosts = 1, 
                        TotalWords = words.Length
                    });

                // Starts from the original activity's followers, with duplicates and the signed-in
                // account removed.
                var sharedAccounts = new List<Account>(getOtherInvolvedAccounts(activity));
                // Null when the destination feed does not belong to an account; in that case
                // nobody extra is added.
                var shareDestinationAccount = _accountStore.GetAccountByFeed(share.To.FeedId);

                if (shareDestinationAccount != null)
                {
                    // The destination owner is added only if it is neither the sharer nor already
                    // a follower, so each recipient gets at most one ShareNotification.
                    if (!shareDestinationAccount.Id.Equals(PulseContext.Current.SecurityContext.Account.Id)
                        && !sharedAccounts.Any(x => x.Id.Equals(shareDestinationAccount.Id)))
                        sharedAccounts.Add(shareDestinationAccount);
                }

                foreach (var account in sharedAccounts)
                {
                    _notificationStore.SendActivityNotification(NotificationType.ShareNotification, account, share, activity);
                }
            });

            // The original is invalidated because createActivity lists a row's Share children in
            // its shares collection, so the original's built form changes.
            this.Cache.InvalidateActivity(activity.Id, false);
            return id;
        }

        /// <summary>
        /// Records a subject–verb–object action as a Verb-type activity with no text and returns
        /// its id. Unlike the text posts, it sends no notifications and indexes no words.
        /// </summary>
        public Guid ShareAction(IHasFeed subject, Verb action, IHasFeed directObject, Guid? feedId = null, Guid? accountId = null, string sourceId = null)
        {
            accountId = accountId ?? PulseContext.Current.SecurityContext.Account.Id;
            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var parser = new WordParser();
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            var activity = new ActivityRow();
            activity.Id = Guid.NewGuid();
            activity.CreatedBy = accountId.Value;
            activity.ToFeedFilterId = targetFeedId;
            // The verb, subject and direct object are stored by id; createActivity later resolves
            // them back through GetVerb and GetStreamByFeed.
            activity.VerbId = action.Id;
            activity.SubjectEntityId = subject.FeedId;
            // The direct object is optional; a null one is stored as a null entity id.
            activity.DirectObjectEntityId = directObject == null ? (Guid?)null : directObject.FeedId;
            activity.Type = (int)ActivityTypes.Verb;


            Retry.SnapshotTransaction(() =>
            {
                // An empty word array is indexed, since a verb activity carries no text.
                _database.CreateActivity(activity, new string[0], new Guid[] { targetFeedId });
                applyTags(activity.Id, targetFeedId);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(activity.Id);
                }

                // Only TotalPosts is incremented; TotalWords is left at its default.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow {AccountId = accountId.Value, TotalPosts = 1});
            });

            return activity.Id;
        }

        /// <summary>
        /// Posts a status update, optionally with an image, file or video attachment, and returns
        /// the message id. Inside the transaction it chooses the post-notification type from the
        /// attachment. For videos or files it may queue a background encoding or CDN upload task
        /// before notifying mentioned accounts and updating stats.
        /// </summary>
        public Guid ShareText(string text, Guid? feedId = null, Guid? accountId = null, Guid? imageId = null, Guid? fileId = null, Guid? videoId = null, string sourceId = null, Guid? shareActivityId = null)
        {
            accountId = accountId ?? PulseContext.Current.SecurityContext.Account.Id;
            var message = new MessageRow(Guid.NewGuid(),
                null,
                text.SafeTrim(),
                null,
                default(Guid?),
                default(Guid?),
                default(Guid?),
                default(Guid?),
                default(Guid?),
                accountId.Value,
                sourceId);

            // Attachment ids are set on the row after construction rather than through the
            // constructor's Guid? slots.
            message.ImageId = imageId;
            message.FileId = fileId;
            message.VideoId = videoId;

            var parser = new WordParser();
            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            // The word check runs after the access check here, as in ShareActivity.
            validateWords(text);

            Retry.SnapshotTransaction(() =>
            {
                string[] words;
                words = parser.Parse(text);

                _database.CreateMessage(message, words, new Guid[] { targetFeedId }, isPublic);
                applyTags(message.Id, targetFeedId);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(message.Id);
                }

                var share = GetSingleActivity(message.Id);
                var destinationFeedRow = _database.GetFeed(share.To.FeedId);

                if(destinationFeedRow.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
                    var userPostedTo = _accountStore.GetAccountByFeed(destinationFeedRow.Id);
                    var accountId2 = userPostedTo.Id;
                    if (accountId2 != accountId)
                    {
                        var type = NotificationType.TextPostNotification;
                        // The notification type follows the first attachment present, in the order
                        // image, file, video. For example, a post with both an image and a file
                        // sends ImagePostNotification, and a post with no attachment sends
                        // TextPostNotification.
                        if (imageId != null)
                        {
                            type = NotificationType.ImagePostNotification;
                        }
                        else if (fileId != null)
                        {
                            type = NotificationType.FilePostNotification;
                        }
                        else if (videoId != null)
                        {
                            type = NotificationType.VideoPostNotification;
                        }                   

                        // The recipient is fetched again by id before the notification is sent.
                        var user = _accountStore.GetAccount(accountId2);
                        _notificationStore.SendActivityNotification(type, user, share);
                    }
                }

                // Video encoding takes precedence: when the setting is on and a video is attached,
                // an encoding task is queued and the CDN branch below is not considered.
                if (videoId != null && _settingsStore.GetSettings().EnableVideoEncoding)
                {
                    // The task is typed as EncodeVideo and starts at the current UTC time with a
                    // zero interval; it carries the new activity and its poster as extension ids.
                    var scheduleTask = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Encode Video", (int)PulseTaskType.EncodeVideo, DateTime.UtcNow, 
                        TimeSpan.Zero, true);
                    scheduleTask.ExtensionIds.Add("ActivityId", share.Id);
                    scheduleTask.ExtensionIds.Add("UserId", share.PostedBy.Id);

                    _scheduler.Schedule(scheduleTask);
                    // The video's processing status is set to Encoding_In_Progress, with null
                    // passed for the version id.
                    _feedStore.UpdateFileProcessingStatus(videoId.Value, null, FileProcessingStatusType.Encoding_In_Progress);
                }
                else if (_settingsStore.GetCdnConfigs().FirstOrDefault(x => x.ForDocument && !x.Disabled) != null
                    && fileId != null 
                    || _settingsStore.GetCdnConfigs().FirstOrDefault(x => x.ForVideo && !x.Disabled) != null
                    && videoId != null)
                {
                    // Reached when the encoding branch is skipped. Because && binds tighter than
                    // ||, an upload is queued when an enabled document CDN config exists and a
                    // file is attached, or when an enabled video CDN config exists and a video is
                    // attached. For example, a video with encoding turned off and an enabled video
                    // CDN config takes this branch; an image-only post never does.
                    var scheduleTask = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Upload Data to CDN",
                        (int)PulseTaskType.UploadDataToCdn,
                        DateTime.UtcNow,
                        TimeSpan.Zero, true);

                    scheduleTask.ExtensionIds.Add("ActivityId", share.Id);
                    _scheduler.Schedule(scheduleTask);

                    // When both a file and a video are attached, the file id is the one marked
                    // CDN_Upload_In_Progress.
                    var fileIdForCdn = fileId != null ? fileId.Value : videoId.Value;
                    _feedStore.UpdateFileProcessingStatus(fileIdForCdn, null, FileProcessingStatusType.CDN_Upload_In_Progress);
                }

                var mentionedAccounts = createTextMentions(message.Id, text);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    // Same grouping as in ShareActivity: (public feed and allowed to view public
                    // content) or (Viewer access on the filter).
                    if (isPublic && _accountStore.CanViewPublicContent(mentionedAccount) || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                    }
                }

                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow {
                        AccountId = accountId.Value,
                        TotalPosts = 1, 
                        TotalWords = words.Length
                    });
            });

            return message.Id;
        }

        /// <summary>
        /// Posts free-form text as a Custom activity, always authored by the signed-in account and
        /// optionally pointing at another account, and returns its id.
        /// </summary>
        public Guid ShareCustomActivity(string text, Guid? feedId = null, Guid? referencedAccountId = null, string sourceId = null)
        {
			validateWords(text);
			var createdById = PulseContext.Current.SecurityContext.Account.Id;
            // referencedAccountId is stored on the row; createActivity resolves it to an account
            // when it builds the CustomActivity.
            var message = new CustomActivityRow(Guid.NewGuid(),
                text.SafeTrim(),
                createdById,
                referencedAccountId,
                sourceId);

            var parser = new WordParser();
            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            Retry.SnapshotTransaction(() =>
            {
                string[] words;
                words = parser.Parse(text);

                _database.CreateCustomActivity(message, words, new Guid[] { targetFeedId }, isPublic);
                applyTags(message.Id, targetFeedId);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(message.Id);
                }

                var share = GetSingleActivity(message.Id);
                var destinationFeedRow = _database.GetFeed(share.To.FeedId);
                // The feed's owner is looked up before checking whether the destination is a user
                // feed, but it is only used inside that check.
                var userPostedTo = _accountStore.GetAccountByFeed(destinationFeedRow.Id);

                if (destinationFeedRow.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
					var accountId = userPostedTo.Id;

					// No TextPostNotification is sent when the author posts onto their own feed.
					if (accountId != createdById)
                    {
                        _notificationStore.SendActivityNotification(NotificationType.TextPostNotification, userPostedTo, share);
                    }
                }

                var mentionedAccounts = createTextMentions(message.Id, text);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        if (_accountStore.CanViewPublicContent(mentionedAccount.Id))
                        {
                            _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                        }
                    }
                }

                    // The counters of the signed-in author are credited on their own feed filter
                    // with one post and the parsed word count.
                    _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId, 
                        new AccountStatsRow { AccountId = createdById, TotalPosts = 1, TotalWords = words.Length });
            });

            return message.Id;
        }

        /// <summary>
        /// Extracts user mentions from text, resolving each one through
        /// TextMentionsParser.GetUserAccount. It stores an AccountMentionRow against activityId for
        /// every occurrence and returns the distinct accounts. A user mentioned twice in the same
        /// text gets two mention rows but appears once in the result, so callers notify them once.
        /// </summary>
        private List<Account> createTextMentions(Guid activityId, string text)
        {
            var notifyTo = new List<Account>();

            foreach (UserAccount mentionedUser in _textMentionsParser.GetMentions<UserAccount>(text, 
                x => TextMentionsParser.GetUserAccount(x, _accountStore, false)))
            {
                _database.CreateAccountMention(new AccountMentionRow(Guid.NewGuid(), mentionedUser.Id, activityId));

                // SingleOrDefault is enough here because the list never holds two entries with the
                // same id; each user is added only the first time they are seen.
                if (notifyTo.SingleOrDefault(x => ((UserAccount)x).Id == mentionedUser.Id) == null)
                    notifyTo.Add(mentionedUser);
            }

            return notifyTo;
        }

        /// <summary>
        /// Posts text with a hyperlink and an optional chosen thumbnail and returns the message id.
        /// The URL is indexed before the transaction, and the thumbnail is matched by its source
        /// URL.
        /// </summary>
        public Guid ShareLink(string text, string hyperlinkUrl, string thumbnailUrl, Guid? feedId = null, string sourceId = null)
        {
            validateWords(text);
            var accountId = PulseContext.Current.SecurityContext.Account.Id;
            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            // The database returns an id for the URL. That id goes into the message row, and
            // createActivity later uses it to load the link's URL, title and description.
            var hyperlinkId = _database.IndexHyperlink(hyperlinkUrl);
            Guid? hyperlinkThumbnailId = null;
            if (thumbnailUrl != null)
            {
                // Among the thumbnails stored for this hyperlink, the one whose SourceUrl exactly
                // equals thumbnailUrl is selected.
                var thumbnails = _database.ListHyperlinkThumbnails(hyperlinkId);
                hyperlinkThumbnailId = thumbnails.Where(x => x.SourceUrl == thumbnailUrl).Select(y => y.Id).FirstOrDefault();

                //FirstOrDefault yields Guid.Empty when no thumbnail matches; the id must be null in that case.
                if (hyperlinkThumbnailId == Guid.Empty)
                {
                    hyperlinkThumbnailId = null;
                }
            }

            // The thumbnail and hyperlink ids fill the fifth and sixth arguments, which
            // ShareArticle and ShareText leave null.
            var message = new MessageRow(Guid.NewGuid(),
                null,
                text.SafeTrim(),
                null,
                hyperlinkThumbnailId,
                hyperlinkId,
                default(Guid?),
                default(Guid?),
                default(Guid?),
                accountId,
                sourceId);

            var parser = new WordParser();

            Retry.SnapshotTransaction(() =>
            {
                string[] words;
                words = parser.Parse(text);

                _database.CreateMessage(message, words, new[] { targetFeedId }, isPublic);
                applyTags(message.Id, targetFeedId);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(message.Id);
                }

                var share = GetSingleActivity(message.Id);
                var destinationFeedRow = _database.GetFeed(share.To.FeedId);

                if(destinationFeedRow.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
                    var userPostedTo = _accountStore.GetAccountByFeed(destinationFeedRow.Id);
                    var accountId2 = userPostedTo.Id;
                    // accountId here is the signed-in account, so no LinkPostNotification is sent
                    // when posting onto one's own feed.
                    if (accountId2 != accountId)
                    {
                        var type = NotificationType.LinkPostNotification;
                        _notificationStore.SendActivityNotification(type, _accountStore.GetAccount(accountId2), share);
                    }
                }

                var mentionedAccounts = createTextMentions(message.Id, text);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        if (_accountStore.CanViewPublicContent(mentionedAccount.Id))
                        {
                            _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                        }
                    }
                }

                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow
                    {
                        AccountId = accountId,
                        TotalPosts = 1,
                        TotalWords = words.Length
                    });
            });
            return message.Id;
        }

        /// <summary>
        /// Returns the accounts that follow an activity, each one once and without the signed-in
        /// account. For example, followers A, B, A and the current user yield A and B. Comment,
        /// answer, share and task-change notifications use this list as their main audience.
        /// </summary>
        private IEnumerable<Account> getOtherInvolvedAccounts(TopLevelActivity activity)
        {
            var returnValue = new List<Account>();

            foreach (var follower in _feedStore.ListUserFollowersForActivity(activity.Id))
            {
                // Keeps the first occurrence of each follower id.
                if (returnValue.FirstOrDefault(x => x.Id == follower.Id) == null)
                    returnValue.Add(follower);
            }

            // The acting account is removed so that nobody is notified about their own action.
            returnValue.RemoveAll(x => x.Id == PulseContext.Current.SecurityContext.Account.Id);

            return returnValue;
        }
        #endregion

        #region Comments
        /// <summary>
        /// Adds a comment to an existing activity and returns the comment id. The parent must still
        /// be resolvable, and the caller needs Commenter access. Followers of a top-level parent
        /// get CommentNotification, remaining mentioned accounts get CommentMentionNotification,
        /// the commenter is subscribed, and the cache entries of the parent and its own parent are
        /// dropped.
        /// </summary>
        public Guid AddComment(Guid activityId, string text, string sourceId = null)
        {
			validateWords(text);
            var currentAccount = PulseContext.Current.SecurityContext.Account;
            // Loaded through the cache; a null result means the activity no longer exists and is
            // reported as NotFoundPulseException.
            var activity = GetSingleActivity(activityId);

            if (activity == null)
            {
                throw new NotFoundPulseException("Unable to share comment.  The post you are commenting on can no longer be found.");
            }

            // The comment lives on the parent's destination filter, so access and publicity are
            // taken from that filter.
            var feed = _feedStore.GetFeedFilter(activity.To.FeedFilterId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);

            if (!_feedStore.CanAccess(AccessLevel.Commenter, feed))
                throw new ForbiddenPulseException();

            // The author's primary feed filter is resolved before the transaction, because the
            // author's TotalCommented counter is filed there.
            var authorFeed = _feedStore.GetPrimaryAccountFeedFilter(activity.PostedBy);
            var comment = new ActivityCommentRow(Guid.NewGuid(), activityId, text.SafeTrim(), currentAccount.Id, sourceId);
            var parser = new WordParser();
            var words = parser.Parse(comment.Text);
            // The comment is also built in memory, with the parent's destination, the current time
            // and long.MinValue as its sequence, so notifications can be sent without reading it
            // back.
            var commentActivity = new CommentActivity(comment.Id,
                activity.To,
                comment.Text,
                DateTime.UtcNow,
                long.MinValue, currentAccount, comment.SourceId);

            commentActivity.Parent = activity;

            Retry.SnapshotTransaction(() =>
            {
                _database.CreateActivityComment(comment, words, new Guid[] { activity.To.FeedFilterId }, isPublic);

                // Mentions are stored against the comment's id, not the parent's.
                var notifyTo = createTextMentions(comment.Id, text);

                // A commenter who mentions themselves gets no notification.
                notifyTo.RemoveAll(x => x.Id == currentAccount.Id);

                // Only top-level parents have their followers notified. Each follower gets
                // CommentNotification and is removed from the mention list, so nobody gets both a
                // comment and a mention notification for the same comment.
                if (activity is TopLevelActivity)
                {
                    foreach (var account in getOtherInvolvedAccounts((TopLevelActivity)activity))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.CommentNotification, account, commentActivity);
                        notifyTo.RemoveAll(x => x.Id == account.Id);
                    }
                }

                foreach (var account in notifyTo)
                {
                    // Remaining mentioned accounts are notified only on public feeds or when they
                    // can view the filter.
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, account))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.CommentMentionNotification, account, commentActivity);
                    }
                }


                // The commenter gets one post and one comment; the parent's author gets one
                // TotalCommented on their own feed filter.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = currentAccount.Id, TotalPosts = 1, TotalComments = 1 });

                _accountStore.IncrementStats(authorFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = activity.PostedBy.Id, TotalCommented = 1 });

                // Subscribes the commenter to the parent. DuplicateActionPulseException from an
                // existing subscription is ignored, so repeat commenters do not fail.
                try
                {
                    SubscribeToActivity(activity.Id);
                }
                catch (DuplicateActionPulseException)
                {
                }
            });

            // Invalidation runs after the transaction delegate so the next cached read includes
            // the new comment; when the commented activity has a parent, that parent's entry is
            // dropped too.
            if (activity.Parent != null)
                _cache.InvalidateActivity(activity.Parent.Id, false);

            _cache.InvalidateActivity(activityId, false);

            return comment.Id;
        }
        #endregion
        #region Read Later

        /// <summary>
        /// Adds an activity to, or removes it from, the signed-in account's read-later feed filter,
        /// then drops the activity's cache entry. The filter is found by FeedType.ReadItLater among
        /// the account's feed filters; First throws InvalidOperationException if the account has
        /// none.
        /// </summary>
        public void ReadLater(Guid activityId, bool inReadLaterList)
        {
            var feedFilters = _database.ListFeedFilters(PulseContext.Current.SecurityContext.Account.FeedId);

            if (inReadLaterList)
            {
                _database.DeliverActivity(activityId, 
                    new [] {feedFilters.First(x => x.FeedType == (int)FeedType.ReadItLater).Id }); 
            }
            else
            {
                _database.UndeliverActivity(activityId,
                    new[] { feedFilters.First(x => x.FeedType == (int)FeedType.ReadItLater).Id }); 
            }
            
            _cache.InvalidateActivity(activityId, false);
        }
        #endregion
        #region Likes
        /// <summary>
        /// Records a like by the signed-in account and returns its id. The liked activity must
        /// exist, the caller needs Commenter access, and the account must not already like it. The
        /// like is delivered to the post's filter and, for public posts on another feed, to the
        /// liker's own feed. The author is notified unless they are liking their own post.
        /// </summary>
        public Guid CreateLike(Guid activityId, string sourceId = null)
        {
            var id = Guid.NewGuid();
            var account = PulseContext.Current.SecurityContext.Account;
            var activity = GetSingleActivity(activityId);

            if (activity == null)
            {
                throw new NotFoundPulseException(PublicResourceStrings.GetString("UnableToShareThePostNoLongExists"));
            }

            var feed = _feedStore.GetFeedFilter(activity.To.FeedFilterId, AccessLevel.None);

            if (!_feedStore.CanAccess(AccessLevel.Commenter, feed))
            {
                throw new ForbiddenPulseException();
            }

            // The duplicate check happens before the transaction and throws
            // DuplicateActionPulseException with a localized message.
            if (_database.AccountLikesActivity(account.Id, activityId))
            {
                throw new DuplicateActionPulseException(PublicResourceStrings.GetString("CurrentAccountAlreadyLikes"));
            }

            var authorFeed = _feedStore.GetPrimaryAccountFeedFilter(activity.PostedBy);
            var like = new ActivityLikeRow(id, activityId, account.Id, sourceId);

            Retry.SnapshotTransaction(() =>
            {
                // The destinations always include the liked activity's filter; the liker's own
                // feed filter is added when it differs and the feed is public. For example, liking
                // a public post on another feed delivers to two filters, while liking a post on
                // one's own feed or on a private feed delivers to one.
                var destinations = new List<Guid> { activity.To.FeedFilterId };

                if (activity.To.FeedFilterId != PulseContext.Current.FeedContext.MyFeed.FeedFilterId 
                    && _feedStore.IsPublic(feed))
                {
                    destinations.Add(PulseContext.Current.FeedContext.MyFeed.FeedFilterId);
                }

                _database.CreateActivityLike(like, destinations.ToArray());

                try
                {
                    // Only UserAccount likers are subscribed, and an existing subscription is
                    // ignored.
                    if (PulseContext.Current.SecurityContext.Account is UserAccount)
                    {
                        SubscribeToActivity(activity.Id);
                    }
                }
                catch (DuplicateActionPulseException)
                {
                }

                // Built in memory with null text, the current time and long.MinValue as its
                // sequence, so the notification carries the like without reading it back.
                var likeActivity = new LikeActivity(like.Id, activity.To,null,
                    DateTime.UtcNow,
                    long.MinValue, account, like.SourceId, activityId);

                likeActivity.Parent = activity;

                // Liking one's own post sends no LikeNotification.
                if (likeActivity.PostedBy.Id != activity.PostedBy.Id)
                {
                    _notificationStore.SendActivityNotification(NotificationType.LikeNotification, activity.PostedBy, likeActivity);
                }

                // The liker gets one post and one like; the author gets one TotalLiked on their
                // own feed filter.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = account.Id, TotalPosts = 1, TotalLikes = 1 });

                _accountStore.IncrementStats(authorFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = activity.PostedBy.Id, TotalLiked = 1 });

                // The parent's cache entry is dropped inside the delegate, and the liked
                // activity's own entry after it.
                if (activity.Parent != null)
                    _cache.InvalidateActivity(activity.Parent.Id, false);
            });

            _cache.InvalidateActivity(activityId, false);

            return id;
        }
        #endregion

        #region Questions & Answers
        /// <summary>
        /// Creates a question with optional HTML on a feed filter and returns its id. Mentioned
        /// accounts get MentionNotification, and the owner of a user feed posted onto gets
        /// QuestionNotification.
        /// </summary>
        public Guid CreateQuestion(string text, string html, Guid? feedId = null, string sourceId = null)
        {
            // Restricted words are checked before emptiness, so whitespace-only text passes this
            // call and then fails on the next check.
            validateWords(text);

            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ValidationPulseException("Question text is required.");
            }

            var targetFeedId = feedId ?? PulseContext.Current.FeedContext.MyFeed.FeedFilterId;
            var currentAccount = PulseContext.Current.SecurityContext.Account;
            // The text is trimmed before storage and word parsing, while validation and mention
            // extraction use the untrimmed text.
            var question = new QuestionRow(Guid.NewGuid(), text.SafeTrim(), currentAccount.Id, html, sourceId);
            var parser = new WordParser();
            var words = parser.Parse(question.Text);

            var feed = _feedStore.GetFeedFilter(targetFeedId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);
            if (!_feedStore.CanAccess(AccessLevel.Contributor, feed))
            {
                throw new ForbiddenPulseException();
            }

            Retry.SnapshotTransaction(() =>
            {
                _database.CreateQuestion(question, words, new[] { targetFeedId }, isPublic);

                if (PulseContext.Current.SecurityContext.Account is UserAccount)
                {
                    SubscribeToActivity(question.Id);
                }
                // Tags are applied after the subscription here, the reverse of the other create
                // methods; both happen inside the same delegate.
                applyTags(question.Id, targetFeedId);

                var share = GetSingleActivity(question.Id);
                var mentionedAccounts = createTextMentions(question.Id, text);

                foreach (var mentionedAccount in mentionedAccounts)
                {
                    // Mention notifications here require only a public feed or Viewer access;
                    // CanViewPublicContent is not consulted.
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, mentionedAccount))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.MentionNotification, mentionedAccount, share);
                    }
                }

                var destinationFeedRow = _database.GetFeed(share.To.FeedId);
                if (destinationFeedRow.EntityTypeId == DatabaseConstants.EntityTypes.User)
                {
                    var userAccount = _accountStore.GetAccountByFeed(destinationFeedRow.Id);
                    var accountId = userAccount.Id;
                    if (accountId != currentAccount.Id)
                    {
                        _notificationStore.SendActivityNotification(NotificationType.QuestionNotification,
                            _accountStore.GetAccount(accountId), share);
                    }
                }

                // One post and one question are added to the signed-in account's counters.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = currentAccount.Id, TotalPosts = 1, TotalQuestions = 1 });
            });

            return question.Id;
        }

        /// <summary>
        /// Adds an answer to an existing question and returns its id. Followers of the question get
        /// AnswerNotification, other mentioned accounts get AnswerMentionNotification when they can
        /// see the feed, and the question's cache entry is dropped afterwards.
        /// </summary>
        public Guid CreateAnswer(Guid questionId, string text, string sourceId = null)
        {
            validateWords(text);

            // The as cast turns both a missing activity and a non-question into null, and both
            // cases are reported as NotFoundPulseException.
            var question = GetSingleActivity(questionId) as QuestionActivity;
            if (question == null)
            {
                throw new NotFoundPulseException("Unable to share answer.  The question you are answering on can no longer be found.");
            }
            var feed = _feedStore.GetFeedFilter(question.To.FeedFilterId, AccessLevel.None);
            var isPublic = _feedStore.IsPublic(feed);
            // Answering needs Commenter rights on the question's filter, the same level as
            // commenting.
            if (!_feedStore.CanAccess(AccessLevel.Commenter, feed))
            {
                throw new ForbiddenPulseException();
            }

            // Empty or whitespace-only text is rejected only after the access check.
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ValidationPulseException("Answer text is required.");
            }

            var currentAccount = PulseContext.Current.SecurityContext.Account;
            var answer = new AnswerRow(Guid.NewGuid(), question.QuestionId, text.SafeTrim(), currentAccount.Id, sourceId);
            var parser = new WordParser();
            var words = parser.Parse(answer.Text);

            Retry.SnapshotTransaction(() =>
            {
                _database.CreateAnswer(answer, words, new[] { question.To.FeedFilterId }, isPublic);

                var notifyTo = createTextMentions(answer.Id, text);

                notifyTo.RemoveAll(x => x.Id == currentAccount.Id);

                // The answer is built in memory with empty comment, like, list, vote and share
                // collections; its followers and read-later accounts are fetched for the new
                // answer id from inside the transaction.
                var answerActivity = new AnswerActivity(answer.Id,
                    question.To,
                    answer.Text,
                    DateTime.UtcNow,
                    long.MinValue, 
                    currentAccount,
                    answer.SourceId,
                    new List<CommentActivity>(),
                    new List<LikeActivity>(),
                    new List<ListSummary>(),
                    getFollowerAccounts(answer.Id),
                    getReadLaterAccounts(answer.Id),
                    new List<VoteActivity>(),
                    new List<ShareActivity>());

                answerActivity.Parent = question;

                // Each question follower gets AnswerNotification and is removed from the mention
                // list, so no one receives both kinds.
                foreach (var account in getOtherInvolvedAccounts(question))
                {
                    _notificationStore.SendActivityNotification(NotificationType.AnswerNotification, account, answerActivity);
                    notifyTo.RemoveAll(x => x.Id == account.Id);
                }

                foreach (var account in notifyTo)
                {
                    if (isPublic || _feedStore.CanAccess(AccessLevel.Viewer, feed, account))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.AnswerMentionNotification, account, answerActivity);
                    }
                }

                // The answerer gets one post and one answer; the question's author gets no counter
                // here.
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
                    new AccountStatsRow { AccountId = currentAccount.Id, TotalPosts = 1, TotalAnswers = 1 });
            });

            _cache.InvalidateActivity(questionId, false);

            return answer.Id;
        }
        #endregion

		#region Votes
		/// <summary>
		/// Records an up or down vote by the signed-in account on an activity and returns the vote
		/// id. The vote is stored as +1 or -1, and the same value is added to the author's
		/// TotalVoted, so a down vote lowers it by one. The activity and its parent are invalidated
		/// afterwards.
		/// </summary>
		public Guid CreateActivityVote(Guid activityId, bool isUp, string sourceId = null)
		{
		    var accountId = PulseContext.Current.SecurityContext.Account.Id;
		    var activity = GetSingleActivity(activityId);
		    var vote = isUp ? 1 : -1;

		    if (activity == null)
		    {
		        throw new NotFoundPulseException("Unable to share vote.  The activity you are voting on can no longer be found.");
		    }

		    // The duplicate check is made for the requested direction; an existing vote in that
		    // direction throws DuplicateActionPulseException naming "up" or "down".
		    if (_database.AccountVotedOnActivity(accountId, activityId, isUp))
			{
                throw new DuplicateActionPulseException(String.Format("The current account has already voted {0} this activity.", (isUp ? "up" : "down")));
			}

			var voteRow = new ActivityVoteRow(Guid.NewGuid(), activityId, accountId, vote, sourceId);
            var authorFeed = _feedStore.GetPrimaryAccountFeedFilter(activity.PostedBy);

			// The vote row and both counter updates are issued in one delegate; the voter gets one
			// post and one vote.
			Retry.SnapshotTransaction(() => 
			{
				//Do on the activity record
                _database.CreateActivityVote(voteRow, new[] { activity.To.FeedFilterId });

				//Do for the account counters
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId,
					new AccountStatsRow {AccountId = accountId, TotalPosts = 1, TotalVotes = 1});

                //Do for the author's counters
                _accountStore.IncrementStats(authorFeed.FeedFilterId,
					new AccountStatsRow {AccountId = activity.PostedBy.Id, TotalVoted = vote});
			});

            _cache.InvalidateActivity(activityId, false);
            if (activity.Parent != null)
                _cache.InvalidateActivity(activity.Parent.Id, false);

            return voteRow.Id;
		}
		#endregion
	
        #region Assignments  
        /// <summary>
        /// Assigns a task to each listed account that is not already assigned, writing an
        /// assignment row and a TaskAssignedNotification history entry for each new assignee. After
        /// reading the task again, it notifies each involved account once per new assignment,
        /// naming the assignee taken from that history entry. When the signed-in account assigns
        /// itself, the assignment is accepted immediately.
        /// </summary>
        public void CreateActivityAssignments(TaskActivity taskActivity, Account assignedBy, DateTime assignedUtc, List<Account> assignments)
        {
            // History ids are collected across the loop so each new entry can be found again in
            // the task that is read back.
            var historyIds = new List<Guid>();
          
            Retry.SnapshotTransaction(() =>
            {
                foreach (var account in assignments)
                {
                    // Existing assignees are detected from the taskActivity passed in, not from a
                    // fresh read; accounts already present are skipped.
                    if (!taskActivity.ActivityAssignments.Any(x => x.AssignedToAccount.Id == account.Id))
                    {
                        _database.CreateActivityAssignment(Guid.NewGuid(), taskActivity.Id, assignedBy.Id, assignedUtc, account.Id);

                        var historyId = Guid.NewGuid();
                        	
                        // The history text is the task's title, two spaces and its text; the
                        // assignee is the referenced account.
                        _database.CreateActivityHistory(
                            new ActivityHistoryRow(historyId, taskActivity.Id, account.Id, taskActivity.Title + "  " + taskActivity.Text, NotificationType.TaskAssignedNotification, PulseContext.Current.SecurityContext.Account.Id, null), 
                            new string[] { }, new[] { taskActivity.To.FeedFilterId }, true);
                        
                        
                        historyIds.Add(historyId);

                        if (account.Id == PulseContext.Current.SecurityContext.Account.Id)
                        {
                            // Calls the three-argument UpdateActivityAssignment, which writes a
                            // TaskAccepted entry, notifies involved accounts and marks the
                            // assignment accepted.
                            UpdateActivityAssignment(taskActivity.Id, account.Id, true);
                        }
                    }
                }

                // The cache entry must be dropped before reading the task back, because Single
                // below needs the new history rows to be present in share.History.
                Cache.InvalidateActivity(taskActivity.Id, false);
                var share = (TaskActivity)GetSingleActivity(taskActivity.Id);
                
                
                foreach (var account in this.getOtherInvolvedAccounts(share))
                {
                    foreach (var historyId in historyIds)
                    {
                        // Single throws when no history entry, or more than one, has the id; the
                        // assignee account is loaded from that entry's ReferencedAccountId.
                        _notificationStore.SendActivityNotification(NotificationType.TaskAssignedNotification, account, share.History.Single(x=>x.Id == historyId),taskActivity, _accountStore.GetAccount(share.History.Single(x=>x.Id == historyId).ReferencedAccountId.Value));
                    }
                }
            });

            Cache.InvalidateActivity(taskActivity.Id, false);
        }

        /// <summary>
        /// Removes an assignment. It writes a TaskUnassigned history entry referencing the former
        /// assignee, reads the task back, notifies that assignee, and only then deletes the
        /// assignment row by its id.
        /// </summary>
        public void DeleteActivityAssignment(Guid id, Guid activityId, Account assignedTo)
        {
            Retry.SnapshotTransaction(() =>
            {
                var historyId = Guid.NewGuid();
                _database.CreateActivityHistory(
                    new ActivityHistoryRow(historyId, activityId, assignedTo.Id, "", NotificationType.TaskUnassignedNotification, PulseContext.Current.SecurityContext.Account.Id, null),
                    new string[] { }, new[] { GetSingleActivity(activityId).To.FeedFilterId }, true);

                Cache.InvalidateActivity(activityId, false);
                var share = GetSingleActivity(activityId);
                // The notification is built from the freshly read history entry, which is why the
                // cache is invalidated just before; the former assignee is both the recipient and
                // the referenced account.
                _notificationStore.SendActivityNotification(NotificationType.TaskUnassignedNotification, assignedTo, ((TaskActivity)share).History.Single(x => x.Id == historyId), share, assignedTo);
                
                _database.DeleteActivityAssignment(id);
            });

            Cache.InvalidateActivity(activityId, false);
        }

        /// <summary>
        /// Overwrites the assigner, assignment time and assignee of the assignment identified by
        /// id.
        /// </summary>
        public void UpdateActivityAssignment(Guid activityId, Guid id, Guid assignedByAccountId, DateTime assignedUtc, Guid assignedToAccountId) 
        {
            _database.UpdateActivityAssignment(id, assignedByAccountId, assignedUtc, assignedToAccountId);
        }

        /// <summary>
        /// Returns the raw assignment rows for an activity; getAssignments wraps the same call into
        /// summaries with resolved accounts.
        /// </summary>
        public List<ActivityAssignmentRow> ListActivityAssignments(Guid activityId)
		{
			return _database.ListActivityAssignments(activityId);
		}

        /// <summary>
        /// Sets the signed-in account's acceptance flag on its assignment for the activity, without
        /// history or notifications.
        /// </summary>
        public void UpdateActivityAssignment(Guid activityId, bool accepted)
        {
            _database.UpdateActivityAssignment(activityId, PulseContext.Current.SecurityContext.Account.Id, accepted);
        }

        /// <summary>
        /// Accepts or declines a task assignment for accountId, with history and notifications.
        /// Nothing happens when the signed-in account already holds an accepted assignment on the
        /// task. Otherwise a TaskAccepted or TaskDeclined entry is written, involved accounts are
        /// notified with the history entry read back, and the assignment flag is updated.
        /// </summary>
        public void UpdateActivityAssignment(Guid activityId, Guid accountId, bool accepted)
        {
            var account = _accountStore.GetAccount(accountId);
            // origActivity supplies the destination filter and the follower list; newActivity is
            // read only to test the current assignments.
            var origActivity = GetSingleActivity(activityId);
            var newActivity = (TaskActivity)GetSingleActivity(activityId);

            if (!newActivity.ActivityAssignments.Any(x => x.AssignedToAccount.Id == PulseContext.Current.SecurityContext.Account.Id && x.Accepted == true))
            {
                var historyId=Guid.NewGuid();
                if (accepted)
                {
                    _database.CreateActivityHistory(
                                new ActivityHistoryRow(historyId, activityId, null, "", NotificationType.TaskAcceptedNotification, accountId, null),
                                new string[] { }, new[] { origActivity.To.FeedFilterId }, true);

                    // Invalidated before reading the task back, so that Single finds the new
                    // history entry.
                    Cache.InvalidateActivity(activityId, false);
                    var share = (TaskActivity)GetSingleActivity(activityId);

                    foreach (var otherAccount in getOtherInvolvedAccounts((TaskActivity)origActivity))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.TaskAcceptedNotification, otherAccount, share.History.Single(x=>x.Id == historyId), share);
                    }
                }
                else
                {
                    _database.CreateActivityHistory(
                                new ActivityHistoryRow(historyId, activityId, null, "", NotificationType.TaskDeclinedNotification, accountId, null),
                                new string[] { }, new[] { origActivity.To.FeedFilterId }, true);

                    Cache.InvalidateActivity(activityId, false);
                    var share = (TaskActivity)GetSingleActivity(activityId);

                    foreach (var otherAccount in getOtherInvolvedAccounts((TaskActivity)origActivity))
                    {
                        _notificationStore.SendActivityNotification(NotificationType.TaskDeclinedNotification, otherAccount, share.History.Single(x=>x.Id == historyId), share);
                    }
                }

                // The acceptance flag is written after the notifications, and the cache is dropped
                // again so readers see the new flag.
                _database.UpdateActivityAssignment(activityId, accountId, accepted);

                Cache.InvalidateActivity(activityId, false);
            }
        }

        /// <summary>
        /// Marks a task completed or reopened on behalf of accountId. It writes the matching
        /// history entry, accepts the signed-in account's assignment if it has one, notifies
        /// involved accounts, and then stores the new completion state, all in one transaction
        /// delegate.
        /// </summary>
        public void UpdateActivityTask(Guid activityId, Guid accountId, bool completed)
        {
            var account = _accountStore.GetAccount(accountId);
            // Read before the delegate; this pre-change instance supplies the destination filter,
            // the follower list and the activity attached to each notification.
            var activity = GetSingleActivity(activityId);

            Retry.SnapshotTransaction(() =>
            {
                var historyId = Guid.NewGuid();
                if (completed)
                {
                    _database.CreateActivityHistory(
                        new ActivityHistoryRow(historyId, activityId, null, "", NotificationType.TaskCompletedNotification, accountId, null),
                        new string[] { }, new[] { activity.To.FeedFilterId }, true);
                }
                else
                {
                    _database.CreateActivityHistory(
                        new ActivityHistoryRow(historyId, activityId, null, "", NotificationType.TaskReopenedNotification, accountId, null),
                        new string[] { }, new[] { activity.To.FeedFilterId }, true);
                }

                // Dropped before reading the task back, so that share.History contains the new
                // entry.
                Cache.InvalidateActivity(activityId, false);
                var share = (TaskActivity)GetSingleActivity(activityId);

                //If the current account has an assignment for the activity, mark it as accepted.
                if (share.ActivityAssignments.Any(x => x.AssignedToAccount.Id == PulseContext.Current.SecurityContext.Account.Id))
                    UpdateActivityAssignment(activityId, true);

                // The notification type mirrors the history entry written above: TaskCompleted
                // when completed is true, TaskReopened otherwise.
                foreach (var otherAccount in getOtherInvolvedAccounts((TaskActivity)activity))
                {
                    if (completed)
                    {
                        _notificationStore.SendActivityNotification(NotificationType.TaskCompletedNotification, otherAccount, share.History.Single(x=>x.Id==historyId), activity);
                    }
                    else
                    {
                        _notificationStore.SendActivityNotification(NotificationType.TaskReopenedNotification, otherAccount, share.History.Single(x=>x.Id==historyId), activity);
                    }
                }

                // The task's completion state is written last, after history and notifications,
                // and the cache is dropped again once the delegate returns.
                _database.UpdateActivityTask(activityId, accountId, completed);
            });

            _cache.InvalidateActivity(activityId, false);
        }
        #endregion

        #region Delete & Update Stuff
        /// <summary>
        /// Removes the signed-in account's vote from an activity. A missing activity surfaces as
        /// NotFoundPulseException and a missing vote as NoActionPulseException. The activity and
        /// its parent are invalidated afterwards; no counters are adjusted.
        /// </summary>
        public void DeleteActivityVote(Guid activityId)
        {
            var accountId = PulseContext.Current.SecurityContext.Account.Id;
            var activity = GetSingleActivity(activityId);

            if (activity == null)
            {
                throw new NotFoundPulseException("Unable to delete vote.  The activity you are voting on can no longer be found.");
            }

            var authorFeed = _feedStore.GetPrimaryAccountFeedFilter(activity.PostedBy);

            try
            {
                _database.DeleteActivityVote(activityId, accountId);
            }
            catch (ItemNotFoundException e)
            {
                throw new NoActionPulseException("This account has no vote on the activity.", e);
            }

            _cache.InvalidateActivity(activityId, false);
            if (activity.Parent != null)
                _cache.InvalidateActivity(activity.Parent.Id, false);
        }

		/// <summary>
		/// Saves edits to an activity already built in memory. Tasks need Contributor access on
		/// their destination, while other types may be edited only by their author. Articles and
		/// questions then update their message text and HTML, and tasks are validated, compared
		/// with the stored version and rewritten. Any other type throws ForbiddenPulseException
		/// after passing the author check.
		/// </summary>
		public void UpdateActivity(Activity a)
		{
			if (a is TaskActivity)
			{
                if (!_feedStore.CanAccess(AccessLevel.Contributor, a.To))
                    throw new AccessDeniedPulseException("You do not have permission to edit this task.");
			} 
			else if (a.PostedBy.Id != PulseContext.Current.SecurityContext.Account.Id)
                throw new AccessDeniedPulseException("Activity may only be edited by their authors");

			// Articles take their title, text and HTML from the edited object; no word validation
			// or history entry is written for them.
			if (a is ShareArticleActivity)
			{
				var activity = (ShareArticleActivity) a;
                _database.SetMessageText(a.Id, activity.Title, activity.Text, activity.Html);
				_cache.InvalidateActivity(a.Id, false);
				return;
			}
			if (a is QuestionActivity)
			{
				var activity = (QuestionActivity)a;
				// Questions pass a null title, so only their text and HTML change.
				_database.SetMessageText(a.Id, null, activity.Text, activity.Html);
				_cache.InvalidateActivity(a.Id, false);
				return;
			}
			if (a is TaskActivity)
			{
				var activity = (TaskActivity) a;
				var parser = new WordParser();
				string[] words;
				// Words come from the title and text joined with a space, the same combination
				// that ShareTask indexes.
				words = parser.Parse(activity.Title + " " + activity.Text);

				validateWords(activity.Title + " " + activity.Text);

				// The stored version is read before any write so the comparison reflects the
				// previous values.
				var origActivity = (TaskActivity)GetSingleActivity(activity.Id);
				var updatedField=GetUpdatedTaskActivityFields(origActivity, activity.Title, activity.Text, activity.DueUtc, activity.Importance);

				Retry.SnapshotTransaction(()=>{
					// History and TaskFieldChanged notifications are written only when at least
					// one field differs; for example, a changed title and importance produce the
					// text "Name, Importance.".
					if (updatedField.Length>0)
					{
                        var historyId = Guid.NewGuid();
                        _database.CreateActivityHistory(
                            new ActivityHistoryRow(historyId, a.Id, null, updatedField, NotificationType.TaskFieldChangedNotification, PulseContext.Current.SecurityContext.Account.Id, null),
                            new string[] { }, new[] { a.To.FeedFilterId }, true);

                        Cache.InvalidateActivity(a.Id, false);
                        var share = (TaskActivity)GetSingleActivity(a.Id);
                    
                        foreach (var account in getOtherInvolvedAccounts(activity))
                        {
                            _notificationStore.SendActivityNotification(NotificationType.TaskFieldChangedNotification, account, share.History.Single(x=>x.Id == historyId), activity);
                        }
					}

                    // The row is rebuilt from the edited object, keeping the completion state,
                    // author, source, posting time and sequence as they are on that object.
                    _database.UpdateTask(new TaskRow(activity.Id, 
                        activity.Title, 
                        activity.Text, 
                        activity.DueUtc, 
                        (int)activity.Importance,
                        activity.CompletedUtc, 
                        activity.CompletedBy == null ? (Guid?)null : activity.CompletedBy.Id,
                        activity.PostedBy.Id, 
                        activity.SourceId, 
                        activity.PostedUtc,
                        activity.Sequence), 
                    words);
				});
                
				_cache.InvalidateActivity(a.Id, false);
				return;
			}

			throw new ForbiddenPulseException("Only articles may be edited");
		}

		/// <summary>
		/// Builds a comma-separated, period-terminated list of the task fields that differ, in the
		/// order Name, Description, Due Date, Importance, or returns an empty string when none
		/// differ. The parameter named text is the new title, and description is the new text. For
		/// example, a changed due date and importance give "Due Date, Importance."; a change to
		/// importance alone gives "Importance.", which createActivity replaces with a localized
		/// word when rendering history.
		/// </summary>
		private string GetUpdatedTaskActivityFields(TaskActivity ta, string text, string description, DateTime? DueDate, Importance importance)
		{
			StringBuilder UpdatedFieldNames = new StringBuilder("");
			if(!ta.Title.ToString().Equals(text))			
				UpdatedFieldNames.Append("Name");
			// A null or empty stored text counts as an empty string, while the new value is
			// compared as given. An empty new description therefore matches a null stored one, but
			// a null new description does not.
			if(!(string.IsNullOrEmpty(ta.Text) ? "" : ta.Text).Equals(description))
			{
				if (UpdatedFieldNames.Length > 0)
					UpdatedFieldNames.Append(", Description");
				else
					UpdatedFieldNames.Append("Description");
			}
			// Nullable DateTime equality: two nulls are equal, and a null compared with a value
			// counts as a change.
			if(!ta.DueUtc.Equals(DueDate))			
			{
				if (UpdatedFieldNames.Length > 0)
					UpdatedFieldNames.Append(", Due Date");
				else
					UpdatedFieldNames.Append("Due Date");
			}
			if (!ta.Importance.Equals(importance))
			{
				if (UpdatedFieldNames.Length > 0)
					UpdatedFieldNames.Append(", Importance");
				else
					UpdatedFieldNames.Append("Importance");
			}
			if (UpdatedFieldNames.Length > 0)
			{
				UpdatedFieldNames.Append(".");
			}

			return UpdatedFieldNames.ToString();
		}
        #endregion

        #region Get Stuff

        /// <summary>
        /// Resolves an activity from one of its web URLs relative to the configured SiteUrl. The
        /// plain activity template is tried first, then the one nested under a feed. A stream id of
        /// "external" (in any case) means the activity id is a source id; otherwise the activity id
        /// must parse as a Guid. A path such as /streams/external/activities/abc looks up source id
        /// abc, and anything that matches neither template or holds no valid Guid returns null.
        /// </summary>
        public Activity GetActivityByUrl(Uri uri)
        {
            Uri baseUri = new Uri(_settingsStore.GetSettings().SiteUrl);
            //default activity url
            var template = new UriTemplate("/streams/{stream-id}/activities/{activity-id}");
            var match = template.Match(baseUri, uri);

            if (match == null)
            {
                //default list activity url
                var listTemplate = new UriTemplate("/streams/{stream-id}/feeds/{feed-id}/activities/{activity-id}");
                match = listTemplate.Match(baseUri, uri);
            }

            if (match != null)
            {
                if (string.Equals(match.BoundVariables["stream-id"], "external", StringComparison.InvariantCultureIgnoreCase)) {
                    return GetSingleActivityBySourceId(match.BoundVariables["activity-id"]);
                }
                else
                {
                    Guid activityId;

                    if (Guid.TryParse(match.BoundVariables["activity-id"], out activityId))
                    {
                        return GetSingleActivity(activityId);
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Reads through the activity cache by id; the create, comment, like and vote paths use it
        /// to fetch the built activity.
        /// </summary>
        public Activity GetSingleActivity(Guid activityId, bool getTopActivity = false, bool? ignoreDeleted = null)
        {
            return _cache.GetActivity(activityId);
        }

        /// <summary>
        /// Maps an external source id to an activity id and then reads through the cache; returns
        /// null when no activity carries that source id.
        /// </summary>
        public Activity GetSingleActivityBySourceId(string sourceId)
        {
            var activityId = _database.GetActivityIdBySourceId(sourceId);

            if (!activityId.HasValue)
                return null;

            return GetSingleActivity(activityId.Value);
        }

        /// <summary>
        /// Comparison for answers: higher TotalVotes first, and among equal votes the newer
        /// PostedUtc first. For example, x with 3 votes and y with 5 gives a positive result, which
        /// places y ahead.
        /// </summary>
        private int answerSort(AnswerActivity x, AnswerActivity y)
        {
            if (x.TotalVotes != y.TotalVotes)
            {
                return y.TotalVotes.CompareTo(x.TotalVotes);
            }
            return y.PostedUtc.CompareTo(x.PostedUtc);
        }

        /// <summary>
        /// Returns the highest sequence among a top-level activity, its likes, its comments and,
        /// for questions, its answers; non-top-level activities return their own sequence. Empty
        /// child lists contribute long.MinValue. For example, with own sequence 10, likes up to 15,
        /// no comments and not a question: Max(Max(Max(15, long.MinValue), 0), 10) = 15.
        /// </summary>
        private long getMostRecentSequence(Activity activity)
        {
            if (activity is TopLevelActivity)
            {
                var topLevelActivity = (TopLevelActivity) activity;

                var maxLikeSequence = topLevelActivity.Likes.Count > 0
                    ? topLevelActivity.Likes.Max(a => a.Sequence)
                    : long.MinValue;

                var maxCommentSequence = topLevelActivity.Comments.Count > 0
                    ? topLevelActivity.Comments.Max(a => a.Sequence)
                    : long.MinValue;

                // Starts at 0 for non-questions, so 0 also takes part in the maximum.
                long maxAnswerSequence = 0;

                if (activity is QuestionActivity)
                {
                    var questionActivity = (QuestionActivity) activity;
                   maxAnswerSequence = questionActivity.Answers.Count > 0
                        ? questionActivity.Answers.Max(a => a.Sequence)
                        : long.MinValue;
                }

                return Math.Max(Math.Max(Math.Max(maxLikeSequence, maxCommentSequence), maxAnswerSequence), activity.Sequence);
            }

            return activity.Sequence;
        }

        /// <summary>
        /// Counts result rows by kind into an ActivityStats. Messages, questions, answers and
        /// custom activities are counted only above afterSequence when it is given, while comments,
        /// likes and the created, followed, unfollowed and awarded entries are counted over the
        /// whole result. For example, messages with sequences 4, 7 and 9 and an afterSequence of 5
        /// count as 2.
        /// </summary>
        private ActivityStats getActivityCount(MessageQueryResults results, long? afterSequence)
        {
            var activityCount = afterSequence.HasValue ? results.Messages.Where(x => x.Sequence > afterSequence).Count() : results.Messages.Count;
            var questionCount = afterSequence.HasValue ? results.Questions.Where(x => x.Sequence > afterSequence).Count() : results.Questions.Count;
            var answerCount = afterSequence.HasValue ? results.Answers.Where(x => x.Sequence > afterSequence).Count() : results.Answers.Count;
            var customActivitiesCount =
                afterSequence.HasValue ? results.CustomActivities.Where(x => x.Sequence > afterSequence).Count() : results.CustomActivities.Count;

		    // Each related-activity collection is split by casting ActivityType to its enum and
		    // comparing it with Created, Followed, Unfollowed or Awarded.
		    var accountCreated = results.AccountActivities.Count(x => AccountRelatedActivities.Created.Equals((AccountRelatedActivities)x.ActivityType));
            var listCreated = results.ListActivities.Count(x => ListRelatedActivities.Created.Equals((ListRelatedActivities)x.ActivityType));
            var pageCreated = results.PageActivities.Count(x => PageRelatedActivities.Created.Equals((PageRelatedActivities)x.ActivityType));

            var accountFollowed = results.AccountActivities.Count(x => AccountRelatedActivities.Followed.Equals((AccountRelatedActivities)x.ActivityType));
            var listFollowed = results.ListActivities.Count(x => ListRelatedActivities.Followed.Equals((ListRelatedActivities)x.ActivityType));
            var pageFollowed = results.PageActivities.Count(x => PageRelatedActivities.Followed.Equals((PageRelatedActivities)x.ActivityType));

            var accountUnfollowed = results.AccountActivities.Count(x => AccountRelatedActivities.Unfollowed.Equals((AccountRelatedActivities)x.ActivityType));
            var listUnfollowed = results.ListActivities.Count(x => ListRelatedActivities.Unfollowed.Equals((ListRelatedActivities)x.ActivityType));
            var pageUnfollowed = results.PageActivities.Count(x => PageRelatedActivities.Unfollowed.Equals((PageRelatedActivities)x.ActivityType));

            var badgeAwarded = results.BadgeActivities.Count(x => BadgeRelatedActivities.Awarded.Equals((BadgeRelatedActivities)x.ActivityType));

            return new ActivityStats(
                messages: activityCount,
                questions: questionCount,
                answers: answerCount,
                comments: results.Comments.Count,
                likes: results.Likes.Count,
                accountCreated: accountCreated,
                pageCreated: pageCreated,
                listCreated: listCreated,
                accountFollowed: accountFollowed,
                pageFollowed: pageFollowed,
                listFollowed: listFollowed,
                accountUnfollowed: accountUnfollowed,
                pageUnfollowed: pageUnfollowed,
                listUnfollowed: listUnfollowed,
                badgeAwarded: badgeAwarded,
                customActivities: customActivitiesCount);
        }

        /// <summary>
        /// Searches activity ids by the parsed words of the search string, limited to one page of
        /// 25. A null account is sent as a null id, and feedFilterId optionally narrows the search.
        /// </summary>
        public List<Guid> FindActivities(Account account, string word, Guid? feedFilterId = null)
        {
            WordParser parser = new WordParser();

            return _database.GetActivityIdsByWords(account == null ? (Guid?)null : account.Id, getPageSize(),
                parser.Parse(word), feedFilterId);
        }

        /// <summary>
        /// Gets the subscribed activities based on search criteria
        /// </summary>
        /// <param name="account">The account to get the subscribed activities for.</param>
        /// <param name="word">The words to search for.</param>
        /// <param name="isMyFeed">if set to <c>true</c> then the account is the logged in user and the activities will ignore access control.</param>
        /// <param name="feedFilterId">The feed filter to get the activities for.</param>
        /// <param name="view">The view the activities need to be displayed as.</param>
        /// <returns></returns>
        public List<Guid> FindSubscribedActivities(Account account, string word, bool isMyFeed = true, Guid? feedFilterId = null, string view = "")
        {
            WordParser parser = new WordParser();

            // The timeline view uses the general word search for the account; any other view uses
            // the subscribed-activity query, which receives the account id a second time only when
            // isMyFeed is true.
            if (view == "timeline")
            {
                return _database.GetActivityIdsByWords(account.Id, getPageSize(),
                    parser.Parse(word), feedFilterId);
            }
            else
            {
                //Instead of getting the activities for things the user is subscribe to get the activities they are subscribed to
                return _database.GetSubscribedActivityIdsByWords(account.Id,  isMyFeed ? account.Id : (Guid?)null, getPageSize(),
                    parser.Parse(word), feedFilterId);
            }
        }

        public Guid? GetAccountMostRecentActivityId(Guid accountId)
        {
            return _database.GetTopActivityIdForAccount(accountId);
        }

        public List<Guid> GetMentionActivityIds(Account account, int page = 0, ActivityFilter filter = ActivityFilter.All,
            TaskFilter taskFilter= TaskFilter.MyTasks, string tagIds="", ActivityOrder order = ActivityOrder.None)
        {
            // Pages are zero-based with a fixed size of 25, so page 2 asks for 25 ids starting at
            // offset 50. The signed-in account is passed alongside the mentioned account, and the
            // filter is mapped through getFeedView.
            var activityIds = _database.ListMessageIdsForMentions(account.Id, PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
                (page*getPageSize()), getFeedView(filter), taskFilter, tagIds, order);
            return activityIds;
        }

        public List<Guid> GetTopNewsActivityIds()
        {
            return _database.ListMessageIdsForTopNews(PulseContext.Current.SecurityContext.Account.Id);
        }

        public List<Guid> GetFeedViewActivityIds(FeedView view, int page = 0, ActivityFilter filter = ActivityFilter.All, TaskFilter taskFilter = TaskFilter.MyTasks, string tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            // Same paging and filter mapping as the mention query, keyed by the feed view's id.
            var activityIds = _database.ListMessageIdsForFeedView(view.Id, PulseContext.Current.SecurityContext.Account.Id, getPageSize(), 
                (page * getPageSize()), getFeedView(filter), taskFilter, tagIds, order);
            return activityIds;
        }

        public List<Guid> GetListActivityIds(ListSummary list, int page = 0, ActivityFilter filter = ActivityFilter.All,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.MyTasks, string tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            // Keyed by the list's id; the question view, task filter, tag ids and order are passed
            // through unchanged.
            var activityIds = _database.ListMessageIdsForList(list.Id, PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
                (page * getPageSize()), getFeedView(filter), questionFilter, taskFilter, tagIds, order);

            return activityIds;
        }

        public List<Guid> GetFeedFilterActivityIds(Guid feedFilterId, int page = 0, ActivityFilter filter = ActivityFilter.All,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter = TaskFilter.MyTasks, string tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            // Same as the list query but keyed by a feed filter id.
            var activityIds = _database.ListMessageIdsForFeedFilter(feedFilterId, PulseContext.Current.SecurityContext.Account.Id,
                getPageSize(), (page * getPageSize()), getFeedView(filter), questionFilter, taskFilter, tagIds, order);

            return activityIds;
        }

        internal IEnumerable<Guid> GetAuthorActivityIds(Account account, ActivityFilter filter,
			QuestionsActivityView questionFilter = QuestionsActivityView.Recent, int page = 0, TaskFilter taskFilter = TaskFilter.MyTasks, string tagIds = "", ActivityOrder order = ActivityOrder.None)
		{
			// Activities authored by account, paged like the other id queries, with the signed-in
			// account passed as the viewer.
			var activityIds = _database.ListActivityIdsByAuthor(account.Id, PulseContext.Current.SecurityContext.Account.Id,
				getPageSize(), (page * getPageSize()), getFeedView(filter), questionFilter, taskFilter, tagIds, order);

			return activityIds;
		}

        public List<Guid> GetMyActivityIds(int page = 0, ActivityFilter filter = ActivityFilter.All,
            QuestionsActivityView questionFilter = QuestionsActivityView.Recent, TaskFilter taskFilter= TaskFilter.MyTasks, string tagIds = "", ActivityOrder order = ActivityOrder.None)
        {
            // The signed-in account is passed both as the subscriber and as the viewer.
            var activityIds = _database.ListSubscribedMessageIdsForAccount(
                PulseContext.Current.SecurityContext.Account.Id, PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
                (page * getPageSize()), getFeedView(filter), questionFilter, taskFilter, tagIds, order);

            return activityIds;
        }

		public List<Guid> GetQuestionActivityIds(int page = 0, ActivityOrder order = ActivityOrder.None, QuestionsActivityView questionsActivityView = QuestionsActivityView.Recent)
		{
			var activityIds = _database.ListMessageIdsForQuestion(
			   PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
			   (page * getPageSize()), order, questionsActivityView);

            // Distinct drops ids the query returned more than once, so a page may hold fewer than
            // 25 entries.
            return activityIds.Distinct().ToList();
		}

        public List<Guid> GetUnansweredQuestionActivityIds(int page = 0)
        {
            var activityIds = _database.ListMessageIdsForQuestionUnanswered(
               PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
               (page * getPageSize()));

            // Repeated ids are dropped here as well, so a page can be shorter than the page size.
            return activityIds.Distinct().ToList();
        }

        public List<Guid> GetFollowedQuestionActivityIds(int page = 0)
        {
            var activityIds = _database.ListMessageIdsForQuestionFollowed(
               PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
               (page * getPageSize()));

            return activityIds.Distinct().ToList();
        }

        public List<Guid> GetUncategorizedQuestionActivityIds(int page = 0)
        {
            var activityIds = _database.ListMessageIdsForQuestionUncategorized(
               PulseContext.Current.SecurityContext.Account.Id, getPageSize(),
               (page * getPageSize()));

            return activityIds.Distinct().ToList();
        }

        public int GetUnreadNotificationCount()
        {
            return _database.GetUnreadNotificationCount(PulseContext.Current.SecurityContext.Account.Id);
        }

        /// <summary>
        /// Fetches the notifications of the owner for the calendar day of date, from its midnight
        /// to 23:59:59, with both bounds converted to UTC. DateTime.ToUniversalTime treats an
        /// Unspecified kind as local time and leaves a Utc value unchanged.
        /// </summary>
        public NotificationSet ListDigestNotificationsFromDate(Guid ownerAccountId, DateTime date)
        {
            DateTime startTimeUtc = date.Date.ToUniversalTime();   //dateTime should be user profile's current time normalized with time 0
            DateTime endTimeUtc = date.Date.Add(new TimeSpan(23, 59, 59)).ToUniversalTime(); //dateTime should be user profile's current time normalized with time 23:59:59
            var results = _database.ListNotificationsByOwnerIdInTimeRange(ownerAccountId, endTimeUtc, startTimeUtc);

            return getNotificationSet(results);
        }

        public NotificationSet ListRecentUnreadNotifications(NotificationFilter filter, string since = null, int pageSize = 20)
        {
            // since is a sequence number in string form. Null or empty means no bound; otherwise
            // Convert.ToInt64 parses it and throws FormatException on non-numeric text. The false
            // argument is the only difference from ListRecentNotifications, which passes null in
            // that position.
            var results = _database.ListRecentNotificationsByOwnerId(PulseContext.Current.SecurityContext.Account.Id, filter, pageSize, false,
                string.IsNullOrEmpty(since) ? (long?)null : Convert.ToInt64(since));

            return getNotificationSet(results);
        }

		public NotificationSet ListPreviousUnreadNotifications(NotificationFilter filter, string since = null, int pageSize = 20)
        {
			// Same argument handling as ListRecentUnreadNotifications, but through the
			// ListPrevious query.
			var results = _database.ListPreviousNotificationsByOwnerId(PulseContext.Current.SecurityContext.Account.Id, filter, pageSize, false,
				 string.IsNullOrEmpty(since) ? (long?)null : Convert.ToInt64(since));

            return getNotificationSet(results);
        }

		public bool HasNewNotifications(string since)
		{
            // Uses the same since parsing as the listing methods: null or empty sends no sequence.
            return _database.HasNewNotificationsByOwnerId(PulseContext.Current.SecurityContext.Account.Id, 
				string.IsNullOrEmpty(since) ? (long?)null : Convert.ToInt64(since));
		}

        public NotificationSet ListRecentNotifications(NotificationFilter filter, string since = null, int pageSize = 20)
        {
            var results = _database.ListRecentNotificationsByOwnerId(PulseContext.Current.SecurityContext.Account.Id, filter, pageSize, null,
                string.IsNullOrEmpty(since) ? (long?)null : Convert.ToInt64(since));

            return getNotificationSet(results);
        }

        public NotificationSet ListPreviousNotifications(NotificationFilter filter, string since = null, int pageSize = 20)
        {
            var results = _database.ListPreviousNotificationsByOwnerId(PulseContext.Current.SecurityContext.Account.Id, filter, pageSize, null,
                string.IsNullOrEmpty(since) ? (long?)null : Convert.ToInt64(since));

            return getNotificationSet(results);
        }

        public Notification GetNotification(Guid id)
        {
            // A null row from the database maps to a null notification.
            return getNotificationFromRow(_database.GetNotification(id));
        }

        /// <summary>
        /// Turns a notification row into the matching Notification subtype. Referenced items are
        /// checked in the order page, activity, account, list, and only the first non-null
        /// reference is used. It returns null for a null row, when the referenced item cannot be
        /// loaded, or when loading throws ForbiddenPulseException or AccessDeniedPulseException, so
        /// callers drop notifications the viewer can no longer see.
        /// </summary>
        private Notification getNotificationFromRow(NotificationRow notification)
        {
            if (notification != null)
            {
                try
                {
                    if (notification.ReferencedPageId != null)
                    {
                        var page = _feedStore.GetPage(notification.ReferencedPageId.Value, true);
                        // Page notifications also need the referenced account; both must load for
                        // a PageNotification to be produced.
                        var account = _accountStore.GetAccount(notification.ReferencedAccountId.Value, true);

                        if(page != null && account != null)
                        {
                            return new PageNotification(
                                notification.Id,
                                _accountStore.GetAccount(notification.OwnerAccountId, true),
                                notification.NotificationType,
                                page,
                                account,
                                notification.Sequence,
                                notification.CreatedUtc,
                                _accountStore.GetAccount(notification.CreatedByAccountId, true),
                                notification.IsRead);
                        }
                    }
                    else if (notification.ReferencedActivityId != null)
                    {
                        // Read through the cache; for history entries, the assignee named in the
                        // entry is loaded as the referenced account.
                        var activity = GetSingleActivity(notification.ReferencedActivityId.Value, false, true);
                        Account referencedAccount = null;

                        if (activity is HistoryActivity)
                        {
							if(((HistoryActivity)activity).ReferencedAccountId != null) 
                                referencedAccount = _accountStore.GetAccount(((HistoryActivity)activity).ReferencedAccountId.Value);
                        }

                        if(activity != null)
                        {
                            return new ActivityNotification(
                                notification.Id,
                                _accountStore.GetAccount(notification.OwnerAccountId, true),
                                notification.NotificationType,
                                activity,
                                referencedAccount,
                                notification.Sequence,
                                notification.CreatedUtc,
                                _accountStore.GetAccount(notification.CreatedByAccountId, true),
								notification.IsRead);
                        }
                    }
                    else if (notification.ReferencedAccountId != null)
                    {
                        var account = _accountStore.GetAccount(notification.ReferencedAccountId.Value, true);

                        if(account != null)
                        {
                            return new AccountNotification(
                                notification.Id,
                                _accountStore.GetAccount(notification.OwnerAccountId, true),
                                notification.NotificationType,
                                account,
                                notification.Sequence,
                                notification.CreatedUtc,
                                _accountStore.GetAccount(notification.CreatedByAccountId, true),
                                notification.IsRead);
                        }
                        
                    }
                    else if (notification.ReferencedListId != null)
                    {
                        var list = _feedStore.GetList(notification.ReferencedListId.Value);

                        if (list != null)
                        {
                            return new ListNotification(
                                notification.Id,
                                _accountStore.GetAccount(notification.OwnerAccountId, true),
                                notification.NotificationType,
                                list,
                                notification.Sequence,
                                notification.CreatedUtc,
                                _accountStore.GetAccount(notification.CreatedByAccountId, true),
                                notification.IsRead);
                        }
                    }

                }
                catch (ForbiddenPulseException) { }
                catch (AccessDeniedPulseException) { }
            }

            return null;
        }

        /// <summary>
        /// Converts rows to notifications, drops those that map to null, and sorts the rest by
        /// sequence, highest first. The highest sequence becomes the next cursor and the lowest
        /// becomes the previous cursor, both as strings; with no notifications, both are null. For
        /// example, sequences 5, 9 and 7 sort to 9, 7, 5, giving next "9" and previous "5".
        /// IsFullPage is copied from the query even when rows were dropped.
        /// </summary>
        private NotificationSet getNotificationSet(NotificationQueryResults results)
        {
            var notifications = new List<Notification>();
            long? previousSequence = null;
            long? nextSequence = null;

            foreach (var notification in results.Notifications)
            {

                Notification not = getNotificationFromRow(notification);
                if(not!=null)
                {
                    notifications.Add(not);
                }
            }

            if (notifications.Count > 0)
            {
                notifications.Sort((x, y) => y.Sequence.CompareTo(x.Sequence));

                nextSequence = notifications.First().Sequence;
                previousSequence = notifications.Last().Sequence;
            }

            return new NotificationSet(notifications, previousSequence.HasValue ? previousSequence.ToString() : null,
                nextSequence.HasValue ? nextSequence.ToString() : null, results.IsFullPage);
        }

        public void ClearNotifications(bool clear=true)
        {
            _database.ClearNotificationsByUser(PulseContext.Current.SecurityContext.Account.Id, clear);
        }

        /// <summary>
        /// Clears or unclears one of the signed-in account's notifications; a missing notification
        /// surfaces as NotFoundPulseException.
        /// </summary>
        public void ClearNotification(Guid id, bool clear = true)
        {
            try
            {
                _database.ClearNotification(PulseContext.Current.SecurityContext.Account.Id, id, clear);
            }
            catch (ItemNotFoundException e)
            {
                throw new NotFoundPulseException("Notification not found.", e);
            }
        }

        public Guid? GetFeedMostRecentActivityId(Guid feedId)
        {
            // Returns the id of the feed filter's top activity as chosen by the database, or null
            // when there is none.
            return _database.GetTopActivityIdForFeedFilter(feedId);
        }

        public ActivitySet ListDueTasks(DateTime date)
        {
            var tasks = _database.ListDueTasks(date);

            // Each due task id is built through GetActivityFull, which bypasses the cache; ids
            // whose row is missing or deleted come back as null entries.
            return new ActivitySet(tasks.Select(x => GetActivityFull(x)), 0, true);
        }

        /// <summary>
        /// Looks up file activity ids matching searchText for the signed-in account and loads each
        /// one from the cache, skipping any that throw AccessDeniedPulseException. rowsTotal is set
        /// to the number of files returned.
        /// </summary>
        public List<ShareFileActivity> FindFiles(string searchText, Account account, out int rowsTotal, int pagingSize, int currentPage)
        {
            var files = new List<ShareFileActivity>();
            var fileActivityIds = _database.FindFilesByPhrase(PulseContext.Current.SecurityContext.Account.Id, searchText);

            foreach (var fileActivityId in fileActivityIds)
            {

                try
                {
                    // Each id is cast to ShareFileActivity as it is loaded from the cache.
                    files.Add((ShareFileActivity)Cache.GetActivity(fileActivityId));
                }
                catch (AccessDeniedPulseException)
                {

                }
            }

            rowsTotal = files.Count;
            return files;
        }

        public List<QuestionActivitySummary> FindQuestions(string searchText)
        {
            var questions = new List<QuestionActivitySummary>();
            var questionRow = _database.FindQuestionsByPhrase(PulseContext.Current.SecurityContext.Account.Id, searchText);

            foreach (var row in questionRow)
            {
                questions.Add(QuestionActivitySummary.CreateFrom(row));
            }

            return questions;
        }

        /// <summary>
        /// Deletes an activity when the signed-in account is its author or a member of the
        /// Administrators group. It then drops the cache entries of the activity and of its parent,
        /// whose child lists contained it.
        /// </summary>
        public void DeleteActivity(Guid id)
        {
            var a = GetSingleActivity(id);

            if (a == null)
            {
                throw new NotFoundPulseException("Unable to delete activity.  The activity you are deleting can no longer be found.");
            }

            if (a.PostedBy.Id != PulseContext.Current.SecurityContext.Account.Id
                && !_accountStore.IsInGroup(PulseContext.Current.SecurityContext.Account, _accountStore.GetGroup(DatabaseConstants.GroupIds.Administrators)))
            {
                throw new ForbiddenPulseException();
            }

            _database.DeleteActivity(id);

            if (a.Parent != null)
                _cache.InvalidateActivity(a.Parent.Id, false);
            
            _cache.InvalidateActivity(id, false);
        }

        /// <summary>
        /// Removes accountId's like from an activity after checking that the activity exists and
        /// that the signed-in account has Commenter access; a missing like surfaces as
        /// NoActionPulseException.
        /// </summary>
        public void DeleteLike(Guid activityId, Guid accountId)
        {
            var activity = GetSingleActivity(activityId);
            if (activity == null)
            {
                throw new NotFoundPulseException("Unable to unlike.  The post you are unliking can no longer be found.");
            }

            var feed = _feedStore.GetFeedFilter(activity.To.FeedFilterId, AccessLevel.None);
            if (!_feedStore.CanAccess(AccessLevel.Commenter, feed))
            {
                throw new ForbiddenPulseException();
            }
            
            try
            {
                _database.DeleteLike(activityId, accountId);
                _cache.InvalidateActivity(activityId, false);
            }
            catch (ItemNotFoundException e)
            {
                throw new NoActionPulseException("This account does not like the activity.", e);
            }

        }
        #endregion
        #region Timeline
        /// <summary>
        /// Builds one TimelineDay per calendar day from startDate up to, but not including,
        /// endDate. Days returned by the database carry their post total and that day's highlighted
        /// posts, and gaps before, between and after them are filled with empty days. Highlights
        /// are loaded in full once and assigned to a day when PostedUtc falls in [date, date + 1
        /// day).
        /// </summary>
        public Timeline GetTimeline(DateTime startDate, DateTime endDate)
        {
            var rows = _database.ListTimeline(startDate, endDate, PulseContext.Current.SecurityContext.Account.Id);
            var returnValue = new Timeline();
            var highlights = rows.HighlightedPosts.Select(x => GetActivityFull(x)).ToList();
            // The day before the start, so that stepping a day fills the start day first.
            DateTime curDate = startDate.AddDays(-1);

            // Day rows must arrive in ascending order. For example, with start S and a single row
            // for S + 2, curDate moves from S - 1 to S, empty days S and S + 1 are added, then S +
            // 2 with its total, and after the loop empty days follow from S + 3 until endDate.
            foreach (var day in rows.Days)
            {
                // Day holds the day of the year, so day 32 becomes 31 days after the first day of
                // that year.
                var date = new DateTime(day.Year, 1, 1).AddDays(day.Day - 1);
                curDate = curDate.AddDays(1);

                while (curDate < date)
                {
                    returnValue.Days.Add(new TimelineDay(curDate, 0, new Activity[] { }));
                    curDate = curDate.AddDays(1);
                }

                var tomorrow = date.AddDays(1);
                returnValue.Days.Add(new TimelineDay(date, day.Total, highlights.Where(x => x.PostedUtc >= date && x.PostedUtc < tomorrow)));

                // curDate is reset to the row's date so that the next iteration starts from the
                // day after it.
                curDate = date;
            }

            // Fills the remaining days, stopping before endDate.
            curDate = curDate.AddDays(1);
            while (curDate < endDate)
            {
                returnValue.Days.Add(new TimelineDay(curDate, 0, new Activity[] { }));
                curDate = curDate.AddDays(1);
            }

            return returnValue;
        }
        #endregion
        /// <summary>
        /// Sends the maximum age as whole seconds; TimeSpan.FromDays(30), for instance, becomes
        /// 2592000.
        /// </summary>
        public void RunArchive(TimeSpan maxMessageAge)
        {
            _database.RunArchive((int)maxMessageAge.TotalSeconds);
        }

        /// <summary>
        /// Maps each ActivityFilter to the FeedViewFilter with the same name; any other value falls
        /// back to All.
        /// </summary>
        private FeedViewFilter getFeedView(ActivityFilter view)
        {
            switch (view)
            {
				case ActivityFilter.All:
					return FeedViewFilter.All;				
				case ActivityFilter.Documents:
                    return FeedViewFilter.Documents;
                case ActivityFilter.Images:
                    return FeedViewFilter.Images;
                case ActivityFilter.Links:
                    return FeedViewFilter.Links;
                case ActivityFilter.Questions:
                    return FeedViewFilter.Questions;
                case ActivityFilter.Articles:
                    return FeedViewFilter.Articles;
                case ActivityFilter.Tasks:
                    return FeedViewFilter.Tasks;
                case ActivityFilter.Videos:
                    return FeedViewFilter.Videos;
                default:
                    return FeedViewFilter.All;
            }
        }


		public int GetTaskCompletionPercentage(Guid currentAccountId, Guid? accountId = null, Guid? listId = null, Guid? feedFilterId = null, string taskFilter="", string tagIds="")
        {
			return _database.GetTaskCompletionPercentage(currentAccountId, accountId, listId, feedFilterId, taskFilter, tagIds);
		}

        /// <summary>
        /// Fixed page size for every paged id query in this class; offsets are the page number
        /// times this value.
        /// </summary>
        private int getPageSize()
        {
            return 25;
        }

        /// <summary>
        /// Convert.ToInt64 turns a null since into 0 and throws FormatException on non-numeric
        /// text; the other CountNew methods parse since the same way.
        /// </summary>
        public long CountNewAccountActivitiesFromAllFeeds(Guid accountId, string since)
        {
            long sequence = Convert.ToInt64(since);

            // Passes the account's FeedId rather than a feed filter id.
            return _database.CountNewMessagesForFeed(PulseContext.Current.SecurityContext.Account.Id,
                _accountStore.GetAccount(accountId).FeedId, sequence);
        }

        public long CountNewActivitiesForStream(Account stream, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            // An account stream is counted on the account's primary feed filter.
            return _database.CountNewMessagesForFeedFilter(PulseContext.Current.SecurityContext.Account.Id,
                _feedStore.GetPrimaryAccountFeedFilter(stream).FeedFilterId, sequence, filter);
        }

        public long CountNewActivitiesForStream(Account stream, string since, Guid feedFilterId, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            // The caller supplies the feed filter directly instead of having it derived from the
            // account.
            return _database.CountNewMessagesForFeedFilter(PulseContext.Current.SecurityContext.Account.Id, 
                feedFilterId, sequence, filter);
        }

        public long CountNewActivitiesForStream(Page stream, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            // A page's stream is the primary feed filter of the page's feed.
            return _database.CountNewMessagesForFeedFilter(PulseContext.Current.SecurityContext.Account.Id,
                _feedStore.GetPrimaryFeedFilter(_feedStore.GetFeed(stream.FeedId)).FeedFilterId, sequence, filter);
        }

        public long CountNewActivitiesForStream(ListSummary stream, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            // Lists are counted by list id, the same for the summary and detail overloads.
            return _database.CountNewMessagesForList( PulseContext.Current.SecurityContext.Account.Id, 
                stream.Id, sequence, filter);
        }

        public long CountNewActivitiesForStream(ListDetail stream, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            return _database.CountNewMessagesForList(PulseContext.Current.SecurityContext.Account.Id, 
                stream.Id, sequence, filter);
        }

        public long CountNewActivitiesFromSubscriptions(Account account, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            // Counts new activities from what the given account subscribes to, with the signed-in
            // account passed as the viewer.
            return _database.CountNewMessagesForSubscriptions(PulseContext.Current.SecurityContext.Account.Id,
                account.Id, sequence, filter);
        }
        
        public long CountNewAccountActivitiesFromMentions(Guid streamId, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            return 0;
        }

        public long CountNewActivitiesFromFeedView(Guid feedViewId, string since, ActivityFilter filter = ActivityFilter.All)
        {
            long sequence = Convert.ToInt64(since);

            // Counts by feed view id with the same sequence and filter arguments as the other
            // counters.
            return _database.CountNewMessagesForFeedView(PulseContext.Current.SecurityContext.Account.Id, feedViewId, 
                sequence, filter);
        }

        /// <summary>
        /// Builds an activity straight from the database, bypassing the cache; missing or deleted
        /// rows give null. When the row references another activity, such as the original of a
        /// share, that activity is loaded the same way as Parent, recursively up the chain. An
        /// activity without its own destination inherits the parent's.
        /// </summary>
        public Activity GetActivityFull(Guid activityId)
        {
            var row = _database.GetActivityFull(activityId);

            if (row == null || row.Deleted)
                return null;

            var returnValue = createActivity(row);

            if (row.ReferencedActivityId != null)
            {
                returnValue.Parent = GetActivityFull(row.ReferencedActivityId.Value);

                if (returnValue.To == null && returnValue.Parent != null)
                    returnValue.To = returnValue.Parent.To;
            }

            return returnValue;
        }

        public long CountNewActivitiesForFeedFilter(IFeedFilter primaryFeed, string since, ActivityFilter filter = ActivityFilter.All)
        {
            var sequence = Convert.ToInt64(since);

            // Counts on the feed filter that the caller has already resolved.
            return _database.CountNewMessagesForFeedFilter(PulseContext.Current.SecurityContext.Account.Id,
                primaryFeed.FeedFilterId, sequence, filter);
        }

        /// <summary>
        /// Turns an activity row and its child rows into the matching Activity subtype. A row with
        /// its own destination filter resolves it here; otherwise the destination passed in by the
        /// caller is kept, which lets children inherit their parent's. Non-deleted children are
        /// built recursively and sorted into comment, like, history, answer and vote lists, and
        /// Share children go into the share list. Accounts, lists, followers and read-later
        /// accounts are loaded for each activity.
        /// </summary>
        private Activity createActivity(ActivityRow row, ActivityDestination to = null, bool skipParent = false)
        {
            var commentActivities = new List<CommentActivity>();
            var likeActivities = new List<LikeActivity>();
            var assignmentSummaries = new List<ActivityAssignmentSummary>();
            var answerActivities = new List<AnswerActivity>();
            var voteActivities = new List<VoteActivity>();
            var history = new List<HistoryActivity>();
            var shareActivities = new List<ShareActivity>();

            if (row.ToFeedFilterId != null)
            {
                var toRow = _database.GetFeedFilter(row.ToFeedFilterId.Value);
                to = new ActivityDestination(toRow.FeedId, toRow.Id, toRow.Name);
            }

            // Deleted children are skipped entirely.
            foreach (var childRow in row.ChildActivities)
            {
				if(!childRow.Deleted) 
				{
                    if (childRow.Type != (int)ActivityTypes.Share)
                    {
                        var childActivity = createActivity(childRow, to);

                        if (childActivity is CommentActivity)
                            commentActivities.Add((CommentActivity)childActivity);

                        if (childActivity is LikeActivity)
                            likeActivities.Add((LikeActivity)childActivity);

                        if (childActivity is HistoryActivity)
                            history.Add((HistoryActivity)childActivity);

                        if (childActivity is AnswerActivity)
                            answerActivities.Add((AnswerActivity)childActivity);

                        if (childActivity is VoteActivity)
                            voteActivities.Add((VoteActivity)childActivity);
                    }
                    else
                    {
                        // Share children are built with skipParent, so they do not load their
                        // referenced activity, which is the one being built here; this stops the
                        // recursion from re-entering this row.
                        shareActivities.Add((ShareActivity)createActivity(childRow, to, true));
                    }
				}
            }

            // An unknown creator aborts the build with InvalidOperationException naming the id.
            var postedBy = _accountStore.GetAccount(row.CreatedBy, true);
            if (postedBy == null) throw new InvalidOperationException("Unknown user: " + row.CreatedBy);

            // The row's Type integer picks the subtype; an unlisted value throws
            // NotSupportedException.
            switch ((ActivityTypes)row.Type)
            {
                case ActivityTypes.Verb:
                    return new VerbActivity(
                        row.Id,
                        to,
                        _feedStore.GetStreamByFeed(row.SubjectEntityId.Value),
                        Verb.CreateFrom(_database.GetVerb(row.VerbId.Value)),
                        row.DirectObjectEntityId == null ? null : _feedStore.GetStreamByFeed(row.DirectObjectEntityId.Value),
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        commentActivities,
                        likeActivities,
                        getLists(row.Id),
                        getFollowerAccounts(row.Id),
                        getReadLaterAccounts(row.Id),
                        shareActivities);

                case ActivityTypes.Share:
                    return new ShareActivity(row.Id,
                        to,
                        row.Text,
                        skipParent ? null : GetActivityFull(row.ReferencedActivityId.Value),
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        commentActivities,
                        likeActivities,
                        getLists(row.Id),
                        getFollowerAccounts(row.Id),
                        getReadLaterAccounts(row.Id),
                        shareActivities);

                // Message rows are told apart by the first field set in the order FileId,
                // HyperlinkId, VideoId, ImageId, Title; a row with none of them set becomes a
                // StatusUpdateActivity. For example, a row from ShareArticle has only Title set
                // and becomes a ShareArticleActivity, and a ShareText post with an image becomes a
                // ShareImageActivity.
                case ActivityTypes.Message:
                    if (row.FileId != null)
                    {
                        // File name and content type come from the file summary.
                        var fileSummary = _database.GetFileSummary(row.FileId.Value);

                        return new ShareFileActivity(to,
                            row.Id,
                            row.Text,
                            row.PostedUtc,
                            row.Sequence,
                            postedBy, 
                            row.Source,
                            commentActivities,
                            likeActivities,
                            getLists(row.Id),
                            getFollowerAccounts(row.Id),
                            getReadLaterAccounts(row.Id),
                            row.FileId.Value, 
                            fileSummary.FileName, fileSummary.ContentType,
                            shareActivities);
                    }
                    else if (row.HyperlinkId != null)
                    {
                        // URL, title and description come from the hyperlink row; the thumbnail id
                        // is passed through as stored.
                        var hyperlink = _database.GetHyperlink(row.HyperlinkId.Value);
                        return new ShareLinkActivity(to,
                            row.Id,
                            row.Text,
                            row.PostedUtc,
                            row.Sequence,
                            postedBy,
                            row.Source,
                            commentActivities,
                            likeActivities,
                            getLists(row.Id),
                            getFollowerAccounts(row.Id),
                            getReadLaterAccounts(row.Id),
                            hyperlink.LinkUrl, 
                            hyperlink.Title, hyperlink.Description,
                            row.HyperlinkThumbnailId,
                            shareActivities);
                    }
                    else if (row.VideoId != null)
                    {
                        return new ShareVideoActivity(to,
                           row.Id,
                           row.Text,
                           row.PostedUtc,
                           row.Sequence,
                           postedBy,
                           row.Source,
                           commentActivities,
                           likeActivities,
                           getLists(row.Id),
                           getFollowerAccounts(row.Id),
                           getReadLaterAccounts(row.Id),
                           row.VideoId.Value,
                           "",
                           shareActivities);
                    }
                    else if (row.ImageId != null)
                    {
                        return new ShareImageActivity(to,
                           row.Id,
                           row.Text,
                           row.PostedUtc,
                           row.Sequence,
                           postedBy,
                           row.Source,
                           commentActivities,
                           likeActivities,
                           getLists(row.Id),
                           getFollowerAccounts(row.Id),
                           getReadLaterAccounts(row.Id),
                           row.ImageId.Value,
                           shareActivities);
                    }
                    else if (row.Title != null)
                    {
                        return new ShareArticleActivity(to,
                           row.Id,
                           row.Text,
                           row.PostedUtc,
                           row.Sequence,
                           postedBy,
                           row.Source,
                           commentActivities,
                           likeActivities,
                           getLists(row.Id),
                           getFollowerAccounts(row.Id),
                           getReadLaterAccounts(row.Id),
                           row.Title,
                           row.Html,
                           shareActivities);
                    }
                    else
                    {
                        return new StatusUpdateActivity(to,
                           row.Id,
                           row.Text,
                           row.PostedUtc,
                           row.Sequence,
                           postedBy,
                           row.Source,
                           commentActivities,
                           likeActivities,
                           getLists(row.Id),
                           getFollowerAccounts(row.Id),
                           getReadLaterAccounts(row.Id),
                           shareActivities);
                    }

                case ActivityTypes.Task:
                    // Importance is cast from the row's stored integer, and completion is resolved
                    // to an account only when CompletedBy is set.
                    return new TaskActivity(row.Id,
                        to,
                        row.Title,
                        row.Text,
						row.CompletedBy == null ? null : _accountStore.GetAccount(row.CompletedBy.Value, true),
                        row.CompletedUtc,
                        (Importance)row.Importance.Value,
                        row.DueUtc,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        history,
                        commentActivities,
                        likeActivities,
                        getLists(row.Id),
                        getAssignments(row.Id),
                        getFollowerAccounts(row.Id),
                        getReadLaterAccounts(row.Id),
                        shareActivities);

                case ActivityTypes.AccountRelatedActivity:
                    return new AccountRelatedActivity(row.Id, 
                        to, 
                        _accountStore.GetAccount(row.ReferencedAccountId.Value, true),
                        null,
                        null,
                        (AccountRelatedActivities)row.SubType.Value, 
                        row.PostedUtc, 
                        row.Sequence, 
                        postedBy, 
                        row.Source);

                case ActivityTypes.Answer:
                    // Answers get an empty list collection along with their own vote and share
                    // children.
                    var answerActivity = new AnswerActivity(row.Id,
                        to,
                        row.Text,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        commentActivities,
                        likeActivities,
                        new List<ListSummary>(),
                        getFollowerAccounts(row.Id),
                        getReadLaterAccounts(row.Id),
                        voteActivities,
                        shareActivities);
                    
                    return answerActivity;

                case ActivityTypes.BadgeRelatedActivity:
                    return new BadgeRelatedActivity(row.Id,
                        to,
                        Badge.CreateFrom(_database.GetBadge(row.ReferencedBadgeId.Value)),
                        (BadgeRelatedActivities)row.SubType.Value,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source);

                case ActivityTypes.Comment:
                    return new CommentActivity(row.Id, 
                        to,
                        row.Text, 
                        row.PostedUtc, 
                        row.Sequence,
                        postedBy,
                        row.Source);
                case ActivityTypes.Custom:
                    return new CustomActivity(
                        to,
                        row.Id,
                        row.Text,
                        row.ReferencedAccountId != null ? _accountStore.GetAccount(row.ReferencedAccountId.Value, true) : null,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        commentActivities,
                        likeActivities,
                        getLists(row.Id),
                        getFollowerAccounts(row.Id),
                        getReadLaterAccounts(row.Id),
                        shareActivities);
                // History rows store the NotificationType in SubType and the changed-field text in
                // Text; WebText is rendered from the "web"/"history" template section named after
                // that type.
                case ActivityTypes.History:

                    var historyActivity = new HistoryActivity(row.Id,
                        to,
                        row.Text,
                        (NotificationType)row.SubType.Value,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        row.ReferencedAccountId);

                    // The exact text "Importance." (what GetUpdatedTaskActivityFields produces
                    // when only importance changed) is replaced by the localized Importance string
                    // plus a period; any other text is used as stored.
                    var templateValues = new Dictionary<string, string>
                                           {
                                               { "Activity-Text", historyActivity.Text == "Importance."
                                                    ? PublicResourceStrings.GetString("Importance")+"."
                                                    : historyActivity.Text}
                                           };
                    // For assignment entries, the assignee's display name and id are added as
                    // template values.
                    if (historyActivity.ReferencedAccountId != null)
                    {
                        var account = _accountStore.GetAccount(historyActivity.ReferencedAccountId.Value);
                        templateValues.Add("TaskAssignee-DisplayName", account.DisplayName);
                        templateValues.Add("TaskAssignee-Id", account.Id.ToString());
                    }
                    historyActivity.WebText = NotificationStore.GetTemplateSection(historyActivity.SubType.ToString(), "web", "history")
                        .ApplyTemplate(templateValues).Trim();
                    return historyActivity;
                case ActivityTypes.Like:
                    return new LikeActivity(row.Id,
                        to,
                        row.Text,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        row.ReferencedActivityId.Value);
                case ActivityTypes.PageRelatedActivity:
                    return new PageRelatedActivity(row.Id, 
                        to, 
                        _feedStore.GetPageSummary(row.ReferencedPageId.Value),
                        (PageRelatedActivities)row.SubType.Value, 
                        row.PostedUtc,
                        row.Sequence, 
                        postedBy, 
                        row.Source);
                // row.Id is passed both as the activity id and in the following position.
                case ActivityTypes.Question:
                    return new QuestionActivity(to,
                        row.Id,
                        row.Id,
                        row.Text,
                        row.Html,
                        row.PostedUtc,
                        row.Sequence,
                        postedBy,
                        row.Source,
                        commentActivities,
                        likeActivities,
                        getLists(row.Id),
                        answerActivities,
                        getFollowerAccounts(row.Id),
                        getReadLaterAccounts(row.Id),
                        shareActivities);
                case ActivityTypes.Vote:
                    return new VoteActivity(row.Id,
                        to, 
                        row.Vote.Value, 
                        row.PostedUtc,
                        row.Sequence,
                        postedBy, 
                        row.Source);
                case ActivityTypes.ListRelatedActivity:
                    return new ListRelatedActivity(row.Id,
                        to, 
                        _feedStore.GetListSummary(row.ReferencedListId.Value),
                        (ListRelatedActivities)row.SubType.Value, 
                        row.PostedUtc,
                        row.Sequence, 
                        postedBy, 
                        row.Source);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The database call runs when this method is called, but Select is deferred, so the rows
        /// are converted again on each enumeration of the result.
        /// </summary>
        private IEnumerable<ListSummary> getLists(Guid activityId)
        {
            return _database.ListListsByActivityId(activityId).Select(x => ListSummary.CreateFrom(x));
        }

        /// <summary>
        /// Both accounts are cast to UserAccount; the lookups run lazily when the summaries are
        /// enumerated.
        /// </summary>
        private IEnumerable<ActivityAssignmentSummary> getAssignments(Guid activityId)
        {
            return _database.ListActivityAssignments(activityId).Select(x => ActivityAssignmentSummary.CreateFrom(
				x,
                (UserAccount)_accountStore.GetAccount(x.AssignedToAccountId, true),
                (UserAccount)_accountStore.GetAccount(x.AssignedByAccountId, true)));
        }
        /// <summary>
        /// Rows that Account.CreateFrom turns into null are dropped.
        /// </summary>
        public IEnumerable<Account> getReadLaterAccounts(Guid activityId)
        {
            return _database.ListReadLaterAccounts(activityId).Select(x => Account.CreateFrom(x)).Where(x=>x!=null);
        }

        /// <summary>
        /// Accounts are looked up per subscription each time the sequence is enumerated, and
        /// unknown ones are dropped.
        /// </summary>
        public IEnumerable<Account> getFollowerAccounts(Guid activityId)
        {
            return _database.ListActivitySubscriptions(activityId).Select(x =>
                            _accountStore.GetAccount(x.AccountId)).Where(x => x != null);
        }

        /// <summary>
        /// Finds the domain security record of the activity's destination feed. When that record
        /// names a provider, it creates the provider from the configured list; otherwise it returns
        /// null.
        /// </summary>
        public DomainSecurityProvider GetDomainSecurity(Activity topActivity)
        {
            var topRow = _database.GetFeed(topActivity.To.FeedId);
            var domainSecurity = _feedStore.GetDomainSecurity(topRow.DomainSecurityId);

            if (domainSecurity.DomainSecurityProviderId != null)
            {
                var domainSecurityProviders = _settingsStore.GetSettings().DomainSecurityProviders;

                return domainSecurityProviders.FirstOrDefault(
                    x => x.Id == domainSecurity.DomainSecurityProviderId).CreateDomainSecurityProvider();
            }

            return null;
        }
        #region Activity Subscriptions

        /// <summary>
        /// Subscribes an account, the signed-in one by default, to an activity and returns the
        /// subscription id. The cache entry is dropped first because followers are part of the
        /// built activity. An existing subscription raises DuplicateActionPulseException, which
        /// AddComment and CreateLike catch and ignore.
        /// </summary>
        public Guid SubscribeToActivity(Guid activityId, Guid? accountId = null)
        {
            _cache.InvalidateActivity(activityId, false);

            if (accountId == null)
                accountId = PulseContext.Current.SecurityContext.Account.Id;

            var row = new ActivitySubscriptionRow(Guid.NewGuid(), activityId, accountId.Value);

            try
            {
                _database.CreateActivitySubscription(row);
            }
            catch (DuplicateKeyException e)
            {
                throw new DuplicateActionPulseException("The current account is already subscribed.", e);
            }

            return row.Id;
        }

        /// <summary>
        /// Removes an account's subscription, the signed-in account by default, after dropping the
        /// activity's cache entry; a missing subscription surfaces as NoActionPulseException.
        /// </summary>
        public void UnsubscribeFromActivity(Guid activityId, Guid? accountId = null)
        {
            _cache.InvalidateActivity(activityId, false);

            if (accountId == null)
                accountId = PulseContext.Current.SecurityContext.Account.Id;

            try
            {
                _database.DeleteActivitySubscription(accountId.Value, activityId);
            }
            catch (ItemNotFoundException e)
            {
                throw new NoActionPulseException("The current account has no subscription.", e);
            }
        }

        #endregion

        /// <summary>
        /// Stores new content for a file as a new version and drops the owning activity's cache
        /// entry. The stream is copied to memory in 1024-byte chunks until Read returns 0, so the
        /// whole upload is held in memory, and the method does not dispose data. If an enabled
        /// document CDN config exists, an upload task is queued and the new version is marked
        /// CDN_Upload_In_Progress.
        /// </summary>
        public void UpdateFile(Guid fileId, Guid activityId, string fileName, string contentType, Stream data)
        {
            var newVersionId = Guid.NewGuid();

            using (var ms = new MemoryStream())
            {
                byte[] buffer = new byte[1024];
                int count;

                while ((count = data.Read(buffer, 0, buffer.Length)) != 0)
                {
                    ms.Write(buffer, 0, count);
                }

                _database.UpdateFile(fileId, newVersionId, fileName, contentType, ms.ToArray(), 
                    PulseContext.Current.SecurityContext.Account.Id);
            }

            _cache.InvalidateActivity(activityId, false);


            if (_settingsStore.GetCdnConfigs().FirstOrDefault(x => x.ForDocument && !x.Disabled) != null)
            {
                var scheduleTask = new Nordetra.Scheduling.Data.Task(Guid.NewGuid(), "Upload Data to CDN",
                    (int)PulseTaskType.UploadDataToCdn, DateTime.UtcNow, TimeSpan.Zero, true);

                scheduleTask.ExtensionIds.Add("ActivityId", activityId);
                _scheduler.Schedule(scheduleTask);
                // Here the version id is set and the file id is null, the reverse of the call in
                // ShareText.
                _feedStore.UpdateFileProcessingStatus(null, newVersionId, FileProcessingStatusType.CDN_Upload_In_Progress);
            }
        }

        /// <summary>
        /// Replaces the set of lists (tags) an activity belongs to with the given names. If the
        /// sets are unchanged, it returns early. Otherwise new names are created or joined and the
        /// activity is delivered to their feeds, names no longer wanted are removed and
        /// undelivered, and finally the activity is redelivered and its cache entry dropped. Lists
        /// the caller has no Contributor access to are collected and reported in one
        /// ValidationPulseException.
        /// </summary>
        public void SetActivityLists(Activity activity, string[] lists)
        {
            var currentLists = _database.ListListsByActivityId(activity.Id);

            // Equality ignores case: every current name must appear among the requested ones, and
            // every requested name among the current ones. For example, current [Design] and
            // requested [design] return here, while requested [design, ops] does not.
            if (currentLists.Count(x => lists.Any(y => String.Compare(y, x.Name, StringComparison.InvariantCultureIgnoreCase) == 0)) == currentLists.Count
                && lists.Count(x => currentLists.Any(y => String.Compare(y.Name, x, StringComparison.InvariantCultureIgnoreCase) == 0)) == lists.Count())
                return; //lists are the same; no need to continue.

            Retry.SnapshotTransaction(() =>
            {
                var cantAccess = new List<string>();
                ListDetail curList;
                ListSummary newList;

                foreach (var list in lists.Distinct(StringComparer.InvariantCultureIgnoreCase))
                {
                    // This existence check compares names with case, unlike the early-return test,
                    // so a name that differs from an existing list only in case goes through
                    // GetListByName and CreateOrGetList.
                    if (currentLists.Any(x => String.Compare(x.Name, list) == 0) == false)
                    {
                        curList = _feedStore.GetListByName(list);

                        // An existing list without Contributor access is recorded and skipped; a
                        // list that does not exist yet is created by CreateOrGetList.
                        if (curList != null && _feedStore.CanAccess(AccessLevel.Contributor, curList) == false)
                            cantAccess.Add(list); //can't touch it.
                        else
                        {
                            newList = _feedStore.CreateOrGetList(list);
                            _database.AddListActivityMember(new ListActivityMemberRow(Guid.NewGuid(), newList.Id, activity.Id));
                            // The activity is delivered to the primary feed filter of the list's
                            // feed, so it appears in that list's stream.
                            _database.DeliverActivity(activity.Id, new[] { _feedStore.GetPrimaryFeedFilter(_feedStore.GetFeedByStream(newList)).FeedFilterId });
                        }
                    }
                }

                foreach (var list in currentLists)
                {
                    // Current lists not named in the request, compared with case, are removed when
                    // the caller may contribute to them.
                    if (lists.Any(x => String.Compare(list.Name, x) == 0) == false)
                    {
                        curList = _feedStore.GetList(list.Id);

                        if (_feedStore.CanAccess(AccessLevel.Contributor, curList) == false)
                            cantAccess.Add(curList.Name); //can't touch it.
                        else
                        {
                            _database.DeleteListActivityMember(new ListActivityMemberRow(Guid.NewGuid(), list.Id, activity.Id));
                            _database.UndeliverActivity(activity.Id, new[] { _feedStore.GetPrimaryFeedFilter(_feedStore.GetFeedByStream(curList)).FeedFilterId });
                        }
                    }
                }

                // Inaccessible names are reported together after both loops, for example as
                // "...access: [Finance] [HR] ". The exception is thrown from inside the
                // transaction delegate, before RedeliverActivity and the cache invalidation.
                if (cantAccess.Count > 0)
                {
                    StringBuilder error = new StringBuilder("The following tags are marked private and you do not have access: ");

                    foreach (string list in cantAccess)
                        error.Append("[" + list + "] ");

                    throw new ValidationPulseException(error.ToString());
                }

                _database.RedeliverActivity(activity.Id);
                _cache.InvalidateActivity(activity.Id, false);
            });
        }

        /// <summary>
        /// Adds an activity to one list the caller may contribute to, delivers it to the list's
        /// primary feed filter and drops the activity's cache entry.
        /// </summary>
        public void AddToList(Activity activity, ListSummary listSummary)
        {
            if (!_feedStore.CanAccess(AccessLevel.Contributor, listSummary))
                throw new AccessDeniedPulseException(); 

            _database.AddListActivityMember(new ListActivityMemberRow(Guid.NewGuid(), listSummary.Id, activity.Id));
            _database.DeliverActivity(activity.Id, new[] { _feedStore.GetPrimaryFeedFilter(_feedStore.GetFeedByStream(listSummary)).FeedFilterId });
            _cache.InvalidateActivity(activity.Id, false);
        }
    }
}
