// CreateSystemFeed builds its page from members that exist nowhere in this code (SystemAccount's
// Website and EmailAddress, Constants, FeedSource.Saver, IDatabase.AddSystemAccountInvitation and
// SystemAccountInvitationRow) and calls PageRow and FeedFilterRow with argument lists no constructor
// takes; nothing in the library calls it. It is kept here and left out of the build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Transactions;
using Nordetra.Scheduling;
using Nordetra.Data;
using Pulse;
using Pulse.Data;

namespace Pulse
{
    public partial class FeedStore
    {
        public Page CreateSystemFeed(SystemAccount systemAccount, string name, string description, FeedSource source)
        {
            // The caller must own the system account; the name and the source are checked before
            // any row is written, so invalid input creates nothing.
            if (!CanAccess(AccessLevel.Owner, (Account)systemAccount))
                throw new ForbiddenPulseException();

            if (string.IsNullOrWhiteSpace(name))
                throw new ValidationPulseException(PublicResourceStrings.GetString("NameIsRequired"));

            source.Validate();

            Page page = null;

            Retry.SnapshotTransaction(
                delegate()
                {
                    // The page row takes its name, website and email address from the system
                    // account; the name argument is used only for the feed filter.
                    page = Page.CreateFrom(_database.CreatePage(new PageRow(Guid.NewGuid(), systemAccount.Name, description, systemAccount.Website, true, systemAccount.EmailAddress, Constants.PageBrandIsAssetValue, true, systemAccount.Id, DateTime.UtcNow)));

                    var systemFeedFilter = _database.CreateFeedFilter(new FeedFilterRow(Guid.NewGuid(), page.Id, name, true, true, "{}"));

                    // Save must run before the Saver row is written; it fills source.Saver with
                    // the configuration stored next.
                    source.Save(_settingsStore.GetSettings());

                    _database.CreateFeedFilterSource(source.Saver);

                    _database.CreatePageRelatedActivity(new PageRelatedActivityRow(Guid.NewGuid(), page.Id, (int)ActivityType.Created, PulseContext.Current.SecurityContext.Account.Id, null), null);
                    var autoSubscriptions = _database.AddSystemAccountInvitation(new SystemAccountInvitationRow() { Email = systemAccount.EmailAddress, FeedId = systemFeedFilter.Id });
                    var accountId = new Guid();
                    // Only the first auto-subscription returned is used; with none, the
                    // subscription is made for an empty account id.
                    if (autoSubscriptions != null)
                        foreach (var autosubscription in autoSubscriptions)
                        {
                            accountId = autosubscription.FollowingAccountId ?? new Guid();
                            break;

                        }
                    var accountToSubscribe = GetFeed(systemAccount.FeedId);

                    _database.CreateFeedSubscription(new FeedSubscriptionRow(Guid.NewGuid(), systemFeedFilter.Id, accountId, false));

                });

            return page;
        }
    }
}
