// The void SubscribeToFeedFilter(Guid) repeats the member of that name in
// FeedStore.PagesAndSubscriptions.cs, whose Subscription-returning form its callers need; this copy
// is kept here and left out of the build.
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;
using System.Transactions;
using System.Web;
using Nordetra.Data;
using Nordetra.Text;
using Pulse.Data;
using Pulse.Text;
using System.Data.SqlClient;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;

namespace Pulse
{
    public partial class FeedStore
    {
        public void SubscribeToFeedFilter(Guid feedFilterId)
        {
            Guid accountId = PulseContext.Current.SecurityContext.Account.Id;

            FeedFilterRow feed = _database.GetFeedFilter(feedFilterId);

            // The message here states that only Main feeds are supported for subscriptions.
            it.Check(feed.FeedType == DatabaseConstants.FeedType.Main, "CreateFeedSubscription only supports the Main feed for an entity at this time.");

            Guid? feedAccountId = null;

            Guid? rootEntityId = _database.GetEntity(feed.FeedId).Feed.RootEntityId;

            // Following stats are credited to the root entity only when that root is not the
            // current user's own feed. The id used is the root's primary feed filter id.
            if (rootEntityId != null && rootEntityId != PulseContext.Current.FeedContext.MyFeed.FeedId)
            {
                FeedFilterRow feedAccountFilter = _database.GetPrimaryFeedFilter(rootEntityId.Value);
                feedAccountId = feedAccountFilter.Id;
            }

            Guid? feedListId = null;

            // A list activity entry is written only when the followed feed belongs to a page and
            // the current context has a list.
            if (feed.Page != null && PulseContext.Current.FeedContext.MyList != null)
            {
                feedListId = PulseContext.Current.FeedContext.MyList.Id;
            }

            var subscription = new FeedSubscriptionRow(Guid.NewGuid(), feedFilterId, accountId, false);

            // Stays true only when the account has no existing Main-type subscription, which makes
            // this its first follow.
            var firstFollow = true;

            // The existing subscriptions are read before the transaction and before the new
            // subscription is inserted, so the new one is not counted in them.
            var followings = ListAccountSubscriptions(accountId);

            if (followings != null)
            {
                var secondLevelFollowingsCount = 0;

                foreach (var following in followings)
                {
                    if (following.FeedType == FeedType.Main)
                    {
                        firstFollow = false;

                        var followingEntity = GetEntity(following.FeedId, Access.AnonymousAccess);

                        if (followingEntity is Account)
                        {
                            secondLevelFollowingsCount++;
                        }

                        if (secondLevelFollowingsCount > 5)
                        {
                            break;
                        }
                        continue;
                    }
                }
            }

            Retry.SnapshotTransaction(() =>
            {
                try
                {
                    // A duplicate subscription throws before any stats change, so an account that
                    // is already subscribed never has its counts incremented again.
                    _database.CreateFeedSubscription(subscription);
                }
                catch (DuplicateKeyException ex)
                {
                    // A feed subscription already exists, wrap the DuplicateKeyException exception in a
                    // pulse exception and rethrow.
                    throw new DuplicateActionPulseException("The current account is already subscribed.", ex);
                }

                // Increment account stats
                _accountStore.IncrementStats(PulseContext.Current.FeedContext.MyFeed.FeedFilterId, new AccountStatsRow(null, accountId, 0, 0, 0, 0, firstFollow ? 1 : 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0));

                // Increment feed following
                if (feedAccountId != null)
                {
                    _accountStore.IncrementStats(feed.Id, new AccountStatsRow(null, feedAccountId.Value, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0));
                }

                // Add a log to the current list, if one exists
                if (feedListId != null)
                {
                    _database.CreateListRelatedActivity(new ListRelatedActivityRow(Guid.NewGuid(), feedListId.Value, 0, PulseContext.Current.SecurityContext.Account.Id, null), new Guid[] { PulseContext.Current.FeedContext.MyFeed.FeedFilterId });
                }

                // Mark the subscription as delivered.
                _database.DeliverFeedSubscription(subscription.Id);
            });
        }
    }
}
