/*
 * Serves activities by id through an in-memory cache keyed by activity id. On a miss it loads the
 * activity from the activity store, together with its domain security provider and its destination
 * feed. Every read, hit or miss, rechecks viewer access for the current caller, so one cached
 * entry serves all users. The list and search methods get id lists from the store and resolve each
 * id through GetActivity, dropping the ids the caller may not see. Invalidation removes the local
 * entry and, when a queue is given, also publishes the id so other subscribers drop theirs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;
using Pulse.IO;

namespace Pulse {
	public class ActivityCache {
		ActivityStore _store;
		FeedStore _feedStore;
		AccountStore _accountStore;
		/// <summary>
		/// The indexer of this cache throws KeyNotFoundException on a miss, and GetActivity uses
		/// that exception as its load path.
		/// </summary>
		Cache<Guid, ActivityEntry> _cache = new Cache<Guid, ActivityEntry>();
		/// <summary>
		/// May be null; then no subscription is made and invalidation only touches the local cache.
		/// </summary>
		IQueue _queue;
		
		public ActivityCache(FeedStore feedStore, ActivityStore activityStore, AccountStore accountStore, IQueue queue) {
			_store = activityStore;
            _feedStore = feedStore;
            _accountStore = accountStore;
            _queue = queue;
            if (_queue != null) {
                // Messages on the invalidation topic carry an activity id as text, and ids that
                // fail to parse are ignored. Passing localOnly as true removes the entry without
                // publishing again, so a received message is not sent back onto the queue.
                _queue.Subscribe(PulseConfiguration.Current.QueueTopics.InvalidateActivityCache, s => {
                    Guid id;
                    if (Guid.TryParse(s, out id)) {
                        InvalidateActivity(id, true);
                    }
                });
            }
        }

        /// <summary>
        /// Returns the cached or freshly loaded activity, or null when the store has none. It
        /// throws AccessDeniedPulseException when the caller fails the viewer check or when a
        /// share's target is missing.
        /// </summary>
        public Activity GetActivity(Guid id) {
            ActivityEntry entry;
            try {
                entry = _cache[id];
            }
            catch (KeyNotFoundException) {
                // Logs the cache's hit and miss counters with each miss.
                Diag.Utility.Trace(TraceEventType.Verbose, 10006, null, null, "Activity not found in cache: {0} ({1}:{2})", id, _cache.Hits, _cache.Misses);
                Activity activity = _store.GetActivityFull(id);
                if (activity == null) {
                    // A missing activity is cached as an all-null entry with a 15-minute span, so
                    // repeated lookups of that id skip the store. With no DomainSecurity the
                    // access check below is skipped and null is returned.
                    _cache.Set(id, entry = new ActivityEntry { Activity = null, DomainSecurity = null, Feed = null },
                        TimeSpan.FromMinutes(15));
                }
                else {
                    _cache.Set(id, entry = new ActivityEntry
                                             {
                                                 Activity = activity,
                                                 DomainSecurity = _store.GetDomainSecurity(activity),
                                                 Feed = _feedStore.GetFeed((activity.To ?? activity.Parent.To ?? activity.Parent.Parent.To).FeedId)
                                             },
                        TimeSpan.FromMinutes(15));
                }
            }

            // The check is skipped when the entry has no security provider, when there is no
            // current context, or when the caller is an administrator. Otherwise Viewer access is
            // tested against the cached feed's url, external key and entity type.
            if (entry.DomainSecurity != null
                && PulseContext.Current != null
                && !PulseContext.Current.SecurityContext.IsAdministrator
                && !entry.DomainSecurity.CanAccess(AccessLevel.Viewer, PulseContext.Current.SecurityContext.Account, entry.Feed.Url, entry.Feed.ExternalKey, entry.Feed.EntityTypeId, _accountStore, _feedStore)) {
                throw new AccessDeniedPulseException();
            }

            // Internal activities do not send notifications to the recipient, but when shared they become standard activities,
            // which should be notified. In this framework, there's no way of notifying recipients of a shared activity, since
            // the original internal activity is stored.

            // It's possible to purge the cache entries whenever an activity is shared, to recompute the inbox for
            // the recipient, but the referenced shared activity will still be obsolete, since it is not cached.

            // The best approach is to disallow retrieving lone shared activities, because they might be obsolete. But allow listing activity feeds
            // containing shared activities, in which case they would always be up to date.

            // However, in this case it would not be feasible to cache the item for the reasons above.

            // So this code has the issue that it will work only when the shared activity is retrieved through a listing, but not when it's retrieved directly.
            // To solve this, the activity referenced by a freshly retrieved shared activity must be updated to reflect the latest changes.
            if (entry.Activity is ShareActivity && ((ShareActivity)entry.Activity).SharedActivity == null) {
                throw new AccessDeniedPulseException(); // It's possible the shared item has been deleted, or access to it has been lost
            }
            return entry.Activity;
        }

        /// <summary>
        /// Publishes the id on the invalidation topic unless localOnly is set or there is no queue,
        /// then removes the local entry. A KeyNotFoundException raised here, such as for an id that
        /// is not cached, is swallowed.
        /// </summary>
        public void InvalidateActivity(Guid id, bool localOnly = false) {
            try {
                Diag.Utility.Trace(TraceEventType.Verbose, 10006, null, null, "Invalidating activity cache: {0}", id);
                if (!localOnly && _queue != null) {
                    _queue.Publish(PulseConfiguration.Current.QueueTopics.InvalidateActivityCache, id.ToString());
                }
                _cache.Remove(id);
            }
            catch (KeyNotFoundException) {
                // Nothing to do
            }
        }

        /// <summary>
        /// Each list method follows the same pattern. It asks the store for one page of ids,
        /// resolves each through GetActivity and silently drops those that throw
        /// AccessDeniedPulseException, so a returned page can hold fewer items than the store
        /// returned.
        /// </summary>
        public ActivitySet ListActivitiesFromMentions(Account account, ActivityFilter activityFilter, TaskFilter taskFilter, int page = 0) {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetMentionActivityIds(account, page, activityFilter, taskFilter)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, page, false);
        }

        public ActivitySet ListActivitiesFromTopNews() {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetTopNewsActivityIds()) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            // Top news is not paged. The page is always 0, and the third ActivitySet argument is
            // true here, while every other list method passes false.
            return new ActivitySet(activities, 0, true);
        }
        
        public ActivitySet ListActivitiesFromFeedView(FeedView view, ActivityFilter activityFilter, TaskFilter taskFilter, int page = 0) {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetFeedViewActivityIds(view, page, activityFilter, taskFilter)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, page, false);
        }

        public ActivitySet ListMyActivitiesFromSubscriptions(ActivityFilter activityFilter, QuestionsActivityView questionFilter, TaskFilter taskFilter, int page = 0) {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetMyActivityIds(page, activityFilter, questionFilter, taskFilter)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, page, false);
        }

        /// <summary>
        /// Recent and My share one store query, which receives the view so it can tell them apart.
        /// Any view the switch does not handle returns an empty set.
        /// </summary>
        public ActivitySet ListQuestionActivities(int page = 0, QuestionsActivityView questionsActivityView = QuestionsActivityView.Recent) {
            List<Activity> activities = new List<Activity>();
            switch (questionsActivityView) {
                case QuestionsActivityView.Recent:
                case QuestionsActivityView.My:
                    foreach (Guid id in _store.GetQuestionActivityIds(page, questionsActivityView: questionsActivityView)) {
                        try {
                            activities.Add(GetActivity(id));
                        }
                        catch (AccessDeniedPulseException) {
                        }
                    }
                    break;
                case QuestionsActivityView.Unanswered:
                    foreach (Guid id in _store.GetUnansweredQuestionActivityIds(page)) {
                        try {
                            activities.Add(GetActivity(id));
                        }
                        catch (AccessDeniedPulseException) {
                        }
                    }
                    break;
                case QuestionsActivityView.Followed:
                    foreach (Guid id in _store.GetFollowedQuestionActivityIds(page)) {
                        try {
                            activities.Add(GetActivity(id));
                        }
                        catch (AccessDeniedPulseException) {
                        }
                    }
                    break;
                case QuestionsActivityView.Uncategorized:
                    foreach (Guid id in _store.GetUncategorizedQuestionActivityIds(page)) {
                        try {
                            activities.Add(GetActivity(id));
                        }
                        catch (AccessDeniedPulseException) {
                        }
                    }
                    break;
            }
            return new ActivitySet(activities, page, false);
        }


        /// <summary>
        /// The store search takes no page, so the result set is reported as page 0.
        /// </summary>
        public ActivitySet FindActivities(Account account, string word, Guid? feedFilterId = null) {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.FindActivities(account, word, feedFilterId)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, 0, false);
        }

        public ActivitySet FindSubscribedActivities(string word, Guid? feedFilterId = null, bool isMyFeed = true, string view = "") {
            List<Activity> activities = new List<Activity>();
            // Unlike GetActivity, this reads the account from PulseContext.Current without a null
            // check, so a current context must exist.
            foreach (Guid id in _store.FindSubscribedActivities(PulseContext.Current.SecurityContext.Account, word, isMyFeed,feedFilterId,view)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, 0, false);
        }

        public ActivitySet ListFeedActivities(IFeedFilter filter, ActivityFilter activityFilter, QuestionsActivityView questionFilter, TaskFilter taskFilter, int page = 0) {
            // Access to the feed filter as a whole is checked first and fails the entire call with
            // ForbiddenPulseException, before any per-activity filtering happens.
            if (!_feedStore.CanAccess(AccessLevel.Viewer, filter, null)) {
                throw new ForbiddenPulseException();
            }
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetFeedFilterActivityIds(filter.FeedFilterId, page, activityFilter, questionFilter, taskFilter)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, page, false);
        }

        public ActivitySet ListListActivities(ListSummary list, ActivityFilter activityFilter, QuestionsActivityView questionFilter, TaskFilter taskFilter, int page = 0) {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetListActivityIds(list, page, activityFilter, questionFilter, taskFilter)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, page, false);
        }

        public ActivitySet ListActivitiesByAuthor(Account account, ActivityFilter activityFilter, QuestionsActivityView questionFilter, TaskFilter taskFilter, int page = 0) {
            List<Activity> activities = new List<Activity>();
            foreach (Guid id in _store.GetAuthorActivityIds(account, activityFilter, questionFilter, page, taskFilter)) {
                try {
                    activities.Add(GetActivity(id));
                }
                catch (AccessDeniedPulseException) {
                }
            }
            return new ActivitySet(activities, page, false);
        }

        /// <summary>
        /// Keeps the activity together with the security provider and feed that the access check
        /// needs, so a cache hit makes no store calls to authorize the caller.
        /// </summary>
        private class ActivityEntry {
            public Activity Activity;
            public IFeed Feed;
            public DomainSecurityProvider DomainSecurity;
        }
	}
}
