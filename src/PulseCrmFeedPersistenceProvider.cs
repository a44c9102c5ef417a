/*
 * Saves and loads a feed source's channel state as plain text in a FeedStore, keyed by the feed
 * source id given to the constructor.
 */
using System;

namespace Pulse
{
    using Nordetra.ServiceModel.Channels;

    internal class PulseCrmFeedPersistenceProvider : ChannelPersistenceProvider
    {
        private FeedStore _feedStore;
        private Guid _feedSourceId;

        public PulseCrmFeedPersistenceProvider(FeedStore feedStore, Guid feedSourceId)
        {
            this._feedStore = feedStore;
            this._feedSourceId = feedSourceId;
        }

        public override void PersistState(object state)
        {
            // The state object is turned into text with Convert.ToString, so a null state is
            // stored as an empty string.
            _feedStore.SetFeedSourceState(_feedSourceId, Convert.ToString(state));
        }

        public override object RetrieveState()
        {
            // Whatever the store returns is handed back as a string.
            return Convert.ToString(_feedStore.GetFeedSourceState(_feedSourceId));
        }
    }
}
