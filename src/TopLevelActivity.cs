/*
 * Builds the in-memory activity objects for feeds. Top-level posts carry comments, likes, lists,
 * followers, read-later accounts and shares, and notification entries report events about pages,
 * lists, accounts and badges. Each concrete class passes a fixed or derived activity-type string
 * up through TopLevelActivity or NotificationActivity to Activity. Comments, likes and answers are
 * linked back through Parent during construction, and a share stores the activity it shares in
 * that same Parent slot. The current-account flags read PulseContext on every access, so they need
 * a current security context with an account whenever they are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Base class for activities which can appear at the top level of a feed.
    /// </summary>
    public abstract class TopLevelActivity : Activity
    {
        #region Constructors

        /// <summary>
        /// The constructor copies each sequence into a new list before wrapping it read-only, so
        /// later changes to the caller's collections do not show through, while the element objects
        /// themselves stay shared with the caller. A null sequence fails here, because both the
        /// List constructor and the LINQ query reject null.
        /// </summary>
        public TopLevelActivity(ActivityDestination to, string activityType, 
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, 
            IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            IEnumerable<ShareActivity> shares) : 
            base(activityType, id, to, text, postedUtc, sequence, postedBy, sourceId)
        {
            // Comments are stored in ascending Sequence order whatever the input order, so
            // comments with sequences 7, 3, 5 are kept as 3, 5, 7. The other collections keep the
            // order they arrive in.
            Comments = new ReadOnlyCollection<CommentActivity>(
                (from x in comments orderby x.Sequence select x).ToList());
            Likes = new ReadOnlyCollection<LikeActivity>(new List<LikeActivity>(likes));
            Lists = new ReadOnlyCollection<ListSummary>(new List<ListSummary>(lists));
            Followers = new ReadOnlyCollection<Account>(new List<Account>(followers));
            ReadLaterAccounts = new ReadOnlyCollection<Account>(new List<Account>(readLaterAccounts));
            Shares = new ReadOnlyCollection<ShareActivity>(new List<ShareActivity>(shares));

            // Wire up references to parents
            foreach (var comment in this.Comments)
                comment.Parent = this;
            // Only comments and likes get their Parent set here; lists, followers, read-later
            // accounts and shares are left untouched. Because the element objects are the caller's
            // own, any Parent they held before is overwritten with this activity.
            foreach (var like in this.Likes)
                like.Parent = this;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of comments.
        /// </summary>
        public int TotalComments
        {
            // Counts are read from the stored collections on each call rather than kept
            // separately, so they always match what was passed to the constructor.
            get { return Comments.Count; }
        }
        /// <summary>
        /// Gets a list of comments.
        /// </summary>
        public ReadOnlyCollection<CommentActivity> Comments { get; private set; }
        /// <summary>
        /// Gets the count of likes.
        /// </summary>
        public int TotalLikes
        {
            get { return Likes.Count; }
        }
        /// <summary>
        /// Gets a list of likes
        /// </summary>
        public ReadOnlyCollection<LikeActivity> Likes { get; private set; }
        /// <summary>
        /// Gets a list of followers
        /// </summary>
        public ReadOnlyCollection<Account> Followers { get; private set; }

        /// <summary>
        /// Signifies if the current account has saved this for later reading
        /// </summary>
        public bool ReadLater
        {
            // Matches on account Id, not object identity, so a different Account instance for the
            // same user still counts. The check runs on every read against PulseContext.Current
            // and yields false for an empty collection.
            get { return ReadLaterAccounts.Any(x => x.Id == PulseContext.Current.SecurityContext.Account.Id); }
        }
        /// <summary>
        /// Gets a list of accounts which have saved to read later
        /// </summary>
        public ReadOnlyCollection<Account> ReadLaterAccounts { get; private set; }

        /// <summary>
        /// Signifies if the current account has liked this
        /// </summary>
        public virtual bool LikedByCurrentAccount
        {
            // A like counts when its poster's Id equals the current account's Id, so an activity
            // with no likes always reports false.
            get { return Likes.Any(x => x.PostedBy.Id == PulseContext.Current.SecurityContext.Account.Id); }
        }
        /// <summary>
        /// Signifies if the current account is following
        /// </summary>
        public virtual bool FollowedByCurrentAccount
        {
            // Uses the same Id comparison as ReadLater, applied to the follower accounts.
            get { return Followers.Any(x => x.Id == PulseContext.Current.SecurityContext.Account.Id); }
        }

        public ReadOnlyCollection<ListSummary> Lists { get; private set; }

        /// <summary>
        /// Shares are kept as given and, unlike comments and likes, are not given this activity as
        /// their Parent.
        /// </summary>
        public ReadOnlyCollection<ShareActivity> Shares { get; private set; }
        public bool SharedByCurrentAccount
        {
            // True when any share in Shares was posted by the current account, comparing PostedBy
            // Id as LikedByCurrentAccount does.
            get{ return Shares.Any(x => x.PostedBy.Id == PulseContext.Current.SecurityContext.Account.Id); }
        }

        #endregion
    }

    /// <summary>
    /// Represents an activity which is a verb
    /// </summary>
    public class VerbActivity : TopLevelActivity
    {
        /// <summary>
        /// Syntax: subject verb direct-object
        /// </summary>
        public VerbActivity(
            Guid id, ActivityDestination to,
            IHasFeed subject, Verb verb, IHasFeed directObject,
            DateTime postedUtc, long sequence, Account postedBy, string sourceId,
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes,
            IEnumerable<ListSummary> lists, IEnumerable<Account> followers,
            IEnumerable<Account> readLaterAccounts,
            IEnumerable<ShareActivity> shares) :
            base(to, verb.Code, id, null, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
        {
            // The verb is stored here and its Code was already used as the activity type in the
            // base call, where text is always passed as null. A null verb therefore fails before
            // this body runs, since verb.Code is read in that call.
            this.Verb = verb;
            this.Subject = subject;
            this.DirectObject = directObject;
        }

        public Verb Verb { get; set; }

        /// <summary>
        /// Subject and DirectObject fill the subject and object slots of the syntax described at
        /// the constructor; both can be replaced after construction.
        /// </summary>
        public IHasFeed Subject { get; set; }

        public IHasFeed DirectObject { get; set; }
    }

    /// <summary>
    /// Base class for the activities which appear in the notification feed.
    /// </summary>
    public abstract class NotificationActivity : Activity
    {
        /// <summary>
        /// Constructors of notification activities.
        /// </summary>
        public NotificationActivity(string activityType, Guid id, ActivityDestination to, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId) :
            base(activityType, id, to , text, postedUtc, sequence, postedBy, sourceId)
        {
        }
    }

	/// <summary>
	/// Represents an activity related to a page.
	/// </summary>
	public class PageRelatedActivity : NotificationActivity
	{
        /// <summary>
        /// Constructs a page related acitivty
        /// </summary>
        public PageRelatedActivity(Guid id, ActivityDestination to, PageSummary referencedPage, PageRelatedActivities pageRelatedActivityType, DateTime postedUtc, long sequence, Account postedBy, string sourceId) :
			base("page", id, to, "", postedUtc, sequence, postedBy, sourceId)
		{
			// The base call gives every page activity the type "page" and empty text; the specific
			// kind of page event is held in PageRelatedActivityType instead.
			ReferencedPage = referencedPage;
			PageRelatedActivityType = pageRelatedActivityType;
		}

		/// <summary>
		/// Builds the destination from the row's three destination columns and converts the row's
		/// numeric activity type directly to PageRelatedActivities. The page is taken from the row
		/// as is, and the poster is mapped through Account.CreateFrom.
		/// </summary>
		public static PageRelatedActivity CreateFrom(MessageQueryPageRelatedActivityRow row)
		{
            ActivityDestination to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);

			return new PageRelatedActivity(
				row.Id,
				to,
                row.Page,
				(PageRelatedActivities)row.ActivityType,
				row.PostedUtc,
				row.Sequence,
				Account.CreateFrom(row.CreatedByAccount),
				row.SourceId
				);
		}

		public PageSummary ReferencedPage { get; set; }
		public PageRelatedActivities PageRelatedActivityType { get; set; }
	}

	/// <summary>
	/// Represents an activity related to a list
	/// </summary>
	public class ListRelatedActivity : NotificationActivity
	{
		/// <summary>
		/// Constructs a list related activity
		/// </summary>
		public ListRelatedActivity(Guid id, ActivityDestination to, ListSummary referencedList, ListRelatedActivities listRelatedActivityType, DateTime postedUtc, long sequence, Account postedBy, string sourceId) :
			base("tag", id, to, "", postedUtc, sequence, postedBy, sourceId)
		{
			// List activities use the activity type "tag" with empty text; the kind of list event
			// is held in ListRelatedActivityType.
			ReferencedList = referencedList;
			ListRelatedActivityType = listRelatedActivityType;
		}


		/// <summary>
		/// Uses the same mapping as PageRelatedActivity.CreateFrom, with the row's List used as the
		/// referenced list.
		/// </summary>
		public static ListRelatedActivity CreateFrom(MessageQueryListRelatedActivityRow row)
		{
            ActivityDestination to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);

			return new ListRelatedActivity(
				row.Id,
				to,
				row.List,
				(ListRelatedActivities)row.ActivityType,
				row.PostedUtc,
				row.Sequence,
				Account.CreateFrom(row.CreatedByAccount),
				row.SourceId
				);
		}

        public ListSummary ReferencedList { get; set; }
		public ListRelatedActivities ListRelatedActivityType { get; set; }
	}

	/// <summary>
	/// Represents an event relating to an account.
	/// </summary>
	public class AccountRelatedActivity : NotificationActivity
	{
		/// <summary>
		/// Constructs an account related activity
		/// </summary>
		public AccountRelatedActivity(Guid id, ActivityDestination to, Account referencedAccount, Guid? referencedFeedId, string referencedFeedName, AccountRelatedActivities accountRelatedActivityType, DateTime postedUtc, long sequence, Account postedBy, string sourceId) :
            base((referencedAccount is UserAccount) ? "user" : "system", id, to, "", postedUtc, sequence, postedBy, sourceId)
		{
			// The base type was chosen from the referenced account: a UserAccount gives "user" and
			// any other account gives "system". A null referenced account also gives "system",
			// because the is test is false for null.
			ReferencedAccount = referencedAccount;
            ReferencedFeedId = referencedFeedId;
            ReferencedFeedName = referencedFeedName;
            AccountRelatedActivityType = accountRelatedActivityType;
		}

		/// <summary>
		/// Both the referenced account and the poster are converted through Account.CreateFrom. The
		/// row's referenced feed filter id and name are passed as the referenced feed id and name.
		/// </summary>
		public static AccountRelatedActivity CreateFrom(MessageQueryAccountRelatedActivityRow row)
		{
            ActivityDestination to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);

			return new AccountRelatedActivity(
				row.Id,
				to,
				Account.CreateFrom(row.ReferencedAccount),
                row.ReferencedFeedFilterId,
                row.ReferencedFeedFilterName,
				(AccountRelatedActivities)row.ActivityType,
				row.PostedUtc,
				row.Sequence,
				Account.CreateFrom(row.CreatedByAccount),
				row.SourceId
				);
		}

		public Account ReferencedAccount { get; set; }
        public AccountRelatedActivities AccountRelatedActivityType { get; set; }
        /// <summary>
        /// Nullable, so an account event can carry no referenced feed; it is null whenever the
        /// row's referenced feed filter id is null.
        /// </summary>
        public Guid? ReferencedFeedId { get; set; }
        public string ReferencedFeedName { get; set; }
	}

	/// <summary>
	/// A notification about a badge, with type "badge", empty text, and the kind of badge event
	/// held in BadgeRelatedActivityType.
	/// </summary>
	public class BadgeRelatedActivity : NotificationActivity
	{
        public Badge Badge { get; set; }
        public BadgeRelatedActivities BadgeRelatedActivityType { get; set; }

        public BadgeRelatedActivity(Guid id, ActivityDestination to, Badge badge, BadgeRelatedActivities type, DateTime postedUtc, long sequence, Account postedBy, string sourceId)
            : base("badge", id, to, "", postedUtc, sequence, postedBy, sourceId)
        {
            this.Badge = badge;
            this.BadgeRelatedActivityType = type;
        }

        /// <summary>
        /// Uses the same row mapping as the other notification factories; the badge object is taken
        /// straight from the row.
        /// </summary>
        public static BadgeRelatedActivity CreateFrom(MessageQueryBadgeRelatedActivityRow row)
        {
            ActivityDestination to = new ActivityDestination(row.DestinationFeedId, row.DestinationFeedFilterId, row.DestinationFeedFilterName);

            return new BadgeRelatedActivity(
                row.Id,
                to,
                row.Badge,
                (BadgeRelatedActivities)row.ActivityType,
                row.PostedUtc,
                row.Sequence,
                Account.CreateFrom(row.CreatedByAccount),
                row.SourceId
                );
        }
	}

	/// <summary>
	/// Represents a share activity.
	/// </summary>
	public class ShareActivity : TopLevelActivity
	{
		/// <summary>
		/// Shares go through the same top-level base as other posts, with type "share", so a share
		/// can carry its own comments, likes and further shares.
		/// </summary>
		public ShareActivity(Guid id, ActivityDestination to, string text, Activity referencedActivity, DateTime postedUtc, long sequence, Account postedBy, string sourceId, IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts, IEnumerable<ShareActivity> shares) :
			base(to, "share", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
            // Set the referenced parent
            SharedActivity = referencedActivity;
		}

        /// <summary>
        /// The shared activity has no field of its own and lives in the inherited Parent slot. A
        /// share's Parent is therefore the activity being shared, not a containing post, and
        /// setting either property changes the other.
        /// </summary>
        public Activity SharedActivity
        {
            get { return this.Parent; }
            set { this.Parent = value; }
        }
	}

    /// <summary>
    /// Represents a status update
    /// </summary>
    public class StatusUpdateActivity : TopLevelActivity
    {
        /// <summary>
        /// A plain status update adds nothing to TopLevelActivity beyond fixing the type to
        /// "status".
        /// </summary>
        public StatusUpdateActivity(ActivityDestination to,
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            IEnumerable<ShareActivity> shares) :
            base(to,
                "status", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
        }
    }

    /// <summary>
    /// Represents a status update with a link
    /// </summary>
    public class ShareLinkActivity : TopLevelActivity
    {
        /// <summary>
        /// Link posts use type "link" and store the link details as given; ThumbnailId may be null.
        /// </summary>
        public ShareLinkActivity(ActivityDestination to,
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            string linkUrl, string title, string description, Guid? thumbnailId,
            IEnumerable<ShareActivity> shares) :
            base(to, 
                "link", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
            LinkUrl = linkUrl;
            Title = title;
            Description = description;
            ThumbnailId = thumbnailId;
        }

        public string LinkUrl { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Guid? ThumbnailId { get; set; }
    }

    /// <summary>
    /// Represents an activity to share an article
    /// </summary>
    public class ShareArticleActivity : TopLevelActivity
    {
        /// <summary>
        /// Article posts use type "article" and keep a title and HTML alongside the inherited Text.
        /// </summary>
        public ShareArticleActivity(ActivityDestination to,
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            string title, string html, 
            IEnumerable<ShareActivity> shares) :
            base(to,
                "article", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
            Title = title;
            Html = html;
        }

        public string Title { get; set; }
        public string Html { get; set; }
    }

    /// <summary>
    /// Represents a file share
    /// </summary>
    public class ShareFileActivity : TopLevelActivity
    {
        /// <summary>
        /// File shares keep only the file's id, name and content type, not its data, and use type
        /// "file".
        /// </summary>
        public ShareFileActivity(ActivityDestination to,
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            Guid fileId,  string fileName, string contentType,
            IEnumerable<ShareActivity> shares) :
            base(to,
                "file", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
            FileName = fileName;
            ContentType = contentType;
            FileId = fileId;
        }

        public Guid FileId { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Represents an share image activity
    /// </summary>
    public class ShareImageActivity : TopLevelActivity
    {
        /// <summary>
        /// Image shares keep only the image id and use type "image".
        /// </summary>
        public ShareImageActivity(ActivityDestination to,
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            Guid imageId, 
            IEnumerable<ShareActivity> shares) :
            base(to,
                "image", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
            ImageId = imageId;
        }

        public Guid ImageId { get; set; }
    }

    /// <summary>
    /// Represents a share video activity
    /// </summary>
    public class ShareVideoActivity : TopLevelActivity
    {
        /// <summary>
        /// Video shares keep the video id and file name and use type "video".
        /// </summary>
        public ShareVideoActivity(ActivityDestination to,
            Guid id, string text, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
            IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            Guid videoId, string fileName, 
            IEnumerable<ShareActivity> shares) :
            base(to,
                "video", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts, shares)
		{
            VideoId = videoId;
            FileName = fileName;
        }

        public Guid VideoId { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
	/// Represents a question.
	/// </summary>
	public class QuestionActivity : TopLevelActivity
	{
		/// <summary>
		/// Questions use type "question" and add HTML, a question id and a set of answers on top of
		/// the usual top-level collections.
		/// </summary>
		public QuestionActivity(ActivityDestination to, 
			Guid id, Guid questionId, string text, string html, DateTime postedUtc, long sequence, Account postedBy, string sourceId, 
			IEnumerable<CommentActivity> comments, IEnumerable<LikeActivity> likes, IEnumerable<ListSummary> lists, 
			IEnumerable<AnswerActivity> answers, IEnumerable<Account> followers, IEnumerable<Account> readLaterAccounts,
            IEnumerable<ShareActivity> shares) :
			base(to, 
			"question", id, text, postedUtc, sequence, postedBy, sourceId, comments, likes, lists, followers, readLaterAccounts,
            shares)
		{
			QuestionId = questionId;
			Html = html;
            // Answers are copied in the given order, not sorted by Sequence as comments are, and
            // each answer then gets this question as its Parent, replacing any earlier Parent.
            Answers = new ReadOnlyCollection<AnswerActivity>(new List<AnswerActivity>(answers));
            foreach (AnswerActivity activity in this.Answers)
                activity.Parent = this;
		}

		/// <summary>
		/// Gets the HTML for the question.
		/// </summary>
		public string Html { get; set; }
		/// <summary>
		/// Gets the associated question id.
		/// </summary>
		public Guid QuestionId { get; set; }
        /// <summary>
        /// Gets the total answers
        /// </summary>
        public int TotalAnswers { get { return Answers.Count; } }
        /// <summary>
        /// Gets the replies
        /// </summary>
        public ReadOnlyCollection<AnswerActivity> Answers { get; private set; }
	}
}
