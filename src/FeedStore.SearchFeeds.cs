using System;
using Nordetra;
using Nordetra.Data;
using Pulse.Data;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace Pulse
{
    /// <summary>
    /// Manages feeds, subscriptions, etc.
    /// </summary>
    public partial class FeedStore
    {
        /// <summary>
        /// Creates a new search feed and subscribes the current user.
        /// </summary>
        /// <param name="phrase">The search phrase.</param>
        public void CreateSearchFeed(string phrase)
        {
            // The words are parsed once up front. A new filter stores them, and the lookup in
            // DeleteSearchFeed uses words, not the raw phrase.
            string[] words = OptionsParser.ParseQuotedArgumentList(phrase).ToArray();

            Guid feedFilterId;

            // The existing filter is found by its words, as DeleteSearchFeed finds it.
            var searchFeed = _database.GetSearchFeedFilter(words);
            if(searchFeed == null)
            {
                // No search matching the identifier, so we will add it on demand for the current user.
                var container = _database.GetFeed(DatabaseConstants.FeedIds.Searches);
                // New search filters all hang off the shared Searches feed and take that feed's
                // security id.
                var filter = new FeedFilterRow(Guid.NewGuid(), DatabaseConstants.FeedIds.Searches, phrase, null, true, container.DomainSecurityId, 0);
                _database.CreateFeedFilter(filter);
                // The word list is stored against the filter id, so the filter row must be created
                // first.
                _database.CreateSearchFeedFilter(Guid.NewGuid(), filter.Id, words);
                feedFilterId = filter.Id;
            }
            else
            {
                feedFilterId = searchFeed.FeedFilterId;
            }

            // Create the subscription
            try
            {
                // The subscription is created before it is delivered, because delivery refers to
                // its id.
                var subscription = new FeedSubscriptionRow(Guid.NewGuid(), feedFilterId, PulseContext.Current.SecurityContext.Account.Id, false);
                _database.CreateFeedSubscription(subscription);
                _database.DeliverFeedSubscription(subscription.Id);
            }
            catch (DuplicateKeyException ex)
            {
                throw new DuplicateActionPulseException("The current account is already subscribed.", ex);
            }

            // Runs only when the subscription succeeded; a duplicate throws first and leaves the
            // stats unchanged.
            _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId, new AccountStatsRow(null, PulseContext.Current.SecurityContext.Account.Id, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0));
        }

        /// <summary>
        /// Removes the subscription to a search.
        /// </summary>
        /// <param name="phrase">The phrase to unsubscribe from.</param>
        public void DeleteSearchFeed(string phrase)
        {
            string[] words = OptionsParser.ParseQuotedArgumentList(phrase).ToArray();

            try
            {
                // The filter is looked up by parsed words, as creation looks it up.
                var searchFeedFilter = _database.GetSearchFeedFilter(words);
                var feedSubscription = _database.GetFeedFilterSubscription(PulseContext.Current.SecurityContext.Account.Id, searchFeedFilter.FeedFilterId);
                // Delivery is undone before the subscription row is removed, matching the reverse
                // of the create order.
                _database.UndeliverFeedSubscription(feedSubscription.Id);
                _database.DeleteSearchSubscriptionByWords(PulseContext.Current.SecurityContext.Account.Id, words);
            }
            catch (ItemNotFoundException ex)
            {
                throw new NoActionPulseException("The current account has no subscription.", ex);
            }

            // Like creation, the stats change is skipped when the lookup throws. The 1 sits in a
            // different column from the one CreateSearchFeed bumps.
            _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId, new AccountStatsRow(null, PulseContext.Current.SecurityContext.Account.Id, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0));
        }
    }
}
