/*
 * Carries the current feed filter as MyFeed, fixed once constructed.
 */
namespace Pulse {
    public class FeedContext {

        public IFeedFilter MyFeed { get; private set; }

        public FeedContext(IFeedFilter myFeed) {
            MyFeed = myFeed;
        }
    }
}
