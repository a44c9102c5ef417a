using System;

namespace Pulse {
    /// <summary>
    /// Defines a subscription for a requesting account.
    /// </summary>
    public abstract class Subscription {
        #region Properties
        /// <summary>
        /// The id can only be set through the protected constructor, so the parameterless
        /// constructor leaves it as Guid.Empty.
        /// </summary>
        public Guid Id {
            get;
            private set;
        }

        public bool EnableNotifications {
            get;
            set;
        }
        #endregion //Properties

        #region Constructors

        protected Subscription() {
        }

        /// <summary>
        /// Base for every subscription kind; derived classes add only the target they point to.
        /// </summary>
        protected Subscription(Guid id, bool enableNotifications) {
            this.Id = id;
            this.EnableNotifications = enableNotifications;
        }

        #endregion //Constructors
    }

    /// <summary>
    /// Defines a subscription to a feed.
    /// </summary>
    public class FeedSubscription : Subscription {

        /// <summary>
        /// The target feed is fixed at construction, since the setter is private; it is stored
        /// without a null check.
        /// </summary>
        public FeedSubscription(Guid id, IFeed to, bool enableNotifications)
            : base(id, enableNotifications) {
            this.To = to;
        }

        /// <summary>
        /// Gets or sets to.
        /// </summary>
        /// <value>To.</value>
        public IFeed To {
            get;
            private set;
        }
    }

    /// <summary>
    /// Defines a subscription to a feed filter.
    /// </summary>
    public class FeedFilterSubscription : Subscription {

        /// <summary>
        /// Same shape as the feed subscription, but it points to a feed filter instead of a feed.
        /// </summary>
        public FeedFilterSubscription(Guid id, IFeedFilter to, bool enableNotifications)
            : base(id, enableNotifications) {
            this.To = to;
        }

        /// <summary>
        /// Gets or sets to.
        /// </summary>
        /// <value>To.</value>
        public IFeedFilter To {
            get;
            private set;
        }
    }
}
