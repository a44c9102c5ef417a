/*
 * Stores the position in a feed, its last item id and ETag, as one line of text in a FeedStore for
 * a given feed source, in the form LastId='x',LastEtag='y'. PersistState writes that text and
 * RetrieveState parses it back into a new FeedState.
 */
using System;

namespace Pulse
{
    using Nordetra.ServiceModel.Channels;
    using Nordetra.ServiceModel.Channels.Feed;

    internal class PulseSystemFeedPersistenceProvider : ChannelPersistenceProvider
    {
        private FeedStore _feedStore;
        private Guid _feedSourceId;

        public PulseSystemFeedPersistenceProvider(FeedStore feedStore, Guid feedSourceId)
        {
            this._feedStore = feedStore;
            this._feedSourceId = feedSourceId;
        }

        /// <summary>
        /// Captures each value between single quotes; a value may not itself contain a quote.
        /// </summary>
        private System.Text.RegularExpressions.Regex _regex = new System.Text.RegularExpressions.Regex("LastId=\\'(?<LastId>[^\\']*)\\',LastEtag=\\'(?<LastEtag>[^\\']*)\\'");

        private string serialize(FeedState state)
        {
            // For LastId "42" and LastEtag "abc" this yields LastId='42',LastEtag='abc'.
            return string.Format("LastId='{0}',LastEtag='{1}'", state.LastId, state.LastEtag);
        }
        private FeedState deserialize(string persistedState)
        {
            // Null, empty or whitespace text, as when nothing has been persisted yet, gives a
            // FeedState with its default values.
            if (string.IsNullOrWhiteSpace(persistedState))
            {
                return new FeedState();
            }

            // If the text does not match, both groups are empty, so the result is a FeedState with
            // empty LastId and LastEtag rather than an error.
            var match = _regex.Match(persistedState);
            return new FeedState()
            {
                LastId = match.Groups["LastId"].Value,
                LastEtag = match.Groups["LastEtag"].Value
            };
        }

        public override void PersistState(object state)
        {
            // Any other type, and null, is refused with NotSupportedException.
            if (state is FeedState)
            {
                _feedStore.SetFeedSourceState(_feedSourceId, serialize((FeedState)state));
            }
            else
            {
                throw new NotSupportedException("PulseSystemFeedPersistenceProvider.PersistState:  state must be of type FeedState.");
            }
        }

        public override object RetrieveState()
        {
            return deserialize(_feedStore.GetFeedSourceState(_feedSourceId));
        }
    }
}
