using System.Collections.Generic;

namespace Pulse
{
    /// <summary>
    /// Represents a specific paged subset of Activities
    /// </summary>
    public class ActivitySet
    {
        /// <summary>
        /// Constructor, inits the Activities from the given activities
        /// </summary>
        public ActivitySet(IEnumerable<Activity> activities, int page, bool isFullPage)
        {
            Page = page;
            // The flag is stored as given and is never checked against how many activities the set
            // holds.
            IsFullPage = isFullPage;
            // The activities are copied into a read-only collection, so changes to the source
            // sequence do not affect the set. A null sequence throws.
            Activities = new System.Collections.ObjectModel.ReadOnlyCollection<Activity>(new List<Activity>(activities));
        }

        /// <summary>
        /// List of activities in this set
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<Activity> Activities { get; private set; }

        /// <summary>
        /// Flag that indicates if this set contains a full page of items or if there are no more items.
        /// </summary>
        public bool IsFullPage { get; private set; }

        /// <summary>
        /// Page of the result set that was returned
        /// </summary>
        public int Page { get; private set; }
    }
}
