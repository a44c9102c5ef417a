/*
 * Tests sign-in through the configured authentication providers and account synchronization from
 * the directory held in LocalWindowsAccountProvider.Machine. PartnerValidator is a user name and
 * password check that accepts one fixed pair and is plugged in by assembly-qualified type name.
 * Machine and MSNPSharp.SingleSignOn.Accept are static, so each test clears the first on start and
 * resets the second on dispose. useProviders replaces the provider list in settings. runSync
 * performs a sync and records a completed AccountSync run, so a test can sync, change the
 * directory and sync again.
 */
using System;
using System.Linq;
using Nordetra.Identity.Synchronization;
using Nordetra.Scheduling.Data;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    /// <summary>
    /// A partner directory of the test's own, named in a custom provider description.
    /// </summary>
    public class PartnerValidator : IUserNamePasswordValidator
    {
        /// <summary>
        /// Only the one fixed pair is accepted, and it yields the partner's own user id. Any other
        /// pair leaves userId null and returns false.
        /// </summary>
        public bool IsValid(string userName, string password, out string userId)
        {
            userId = userName == "carl" && password == "pw" ? "partner-carl" : null;
            return userId != null;
        }
    }

    public class IdentityTests : IDisposable
    {
        /// <summary>
        /// This is the connection string returned by TestBackend.Start; runSync uses it to reach
        /// the scheduling store.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Clearing the static directory drops users and groups added by earlier tests.
        /// </summary>
        public IdentityTests() { _connectionString = TestBackend.Start(); LocalWindowsAccountProvider.Machine.Clear(); }
        /// <summary>
        /// Setting the static Accept back to null stops one test's sign-on rule from reaching the
        /// next test.
        /// </summary>
        public void Dispose() { TestBackend.Stop(); MSNPSharp.SingleSignOn.Accept = null; }

        /// <summary>
        /// Replaces the whole provider list and saves it, so any providers set earlier are dropped.
        /// </summary>
        private static void useProviders(params AuthenticationProviderDescription[] providers)
        {
            var settings = Backend.Current.Settings.GetSettings();
            settings.AuthenticationProviders = providers;
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
        }

        [Fact]
        public void SignInThroughTheConfiguredProviders()
        {
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann");
            useProviders(
                new CustomDirectAuthenticationProviderDescription { Id = Guid.NewGuid(), Name = "Partners", UserNamePasswordValidator = typeof(PartnerValidator).AssemblyQualifiedName, AccountProviderType = typeof(LocalWindowsAccountProvider).AssemblyQualifiedName },
                new CustomDirectAuthenticationProviderDescription { Id = Guid.NewGuid(), Name = "Messenger", UserNamePasswordValidator = typeof(Msn.MsnUsernamePasswordValidator).AssemblyQualifiedName, AccountProviderType = typeof(LocalWindowsAccountProvider).AssemblyQualifiedName },
                new OpenIdAuthenticationProviderDescription { Id = Guid.NewGuid(), Name = "OpenID" });
            // This validator is built from the saved settings, so it reflects the three providers
            // just set.
            var validator = Backend.Current.Settings.GetSettings().GetUserNamePasswordValidator(Backend.Current.Database);

            string userId;
            Assert.True(validator.IsValid("ann", "secret", out userId));
            // The built-in account is accepted, and the userId it returns leads back to that
            // account through the AccountProvider/Id link.
            Assert.Equal(ann.Id, Backend.Current.Accounts.GetLinkedAccount("AccountProvider/Id", userId, DatabaseConstants.AuthenticationProviders.Builtin).Id);
            Assert.True(validator.IsValid("carl", "pw", out userId));
            Assert.Equal("partner-carl", userId);
            // No provider accepts this pair until SingleSignOn.Accept is set to let that user
            // through; after that, the same credentials validate.
            Assert.False(validator.IsValid("dee", "pw", out userId));
            MSNPSharp.SingleSignOn.Accept = (user, password) => user == "dee";
            Assert.True(validator.IsValid("dee", "pw", out userId));
        }

        [Fact]
        public void SynchronizeAccountsGroupsManagersAndPhotos()
        {
            var accounts = Backend.Current.Accounts;
            var directory = LocalWindowsAccountProvider.Machine;
            // The directory holds a head with a 4×4 PNG photo, plus two users whose manager is
            // S-1. Staff holds all three users, and IT holds only the head.
            directory.AddUser(new UserInfo(null, "S-1", "ann", "ann@example.org", "Ann", "Lee", "Head", null, null, null, "Ann Lee", null), photo: png());
            directory.AddUser(new UserInfo(null, "S-2", "bob", "bob@example.org", "Bob", "Stone", null, null, null, null, "Bob Stone", null), managerId: "S-1");
            directory.AddUser(new UserInfo(null, "S-3", "cy", "cy@example.org", "Cy", "Moor", null, null, null, null, "Cy Moor", null), managerId: "S-1");
            directory.AddGroup(new GroupInfo("G-1", "Staff"), "S-1", "S-2", "S-3");
            directory.AddGroup(new GroupInfo("G-2", "IT"), "S-1");
            // With these settings, Staff members become employees and IT members become
            // administrators.
            useProviders(new LocalWindowsAuthenticationProviderDescription { Id = Guid.NewGuid(), Name = "Windows", EmployeeGroups = "Staff", AdministratorGroups = "IT" });
            // runSync looks up the single AccountSync task, so the sync task is enabled first.
            accounts.EnableSyncTask(true);

            runSync();
            var ann = accounts.GetAccountByEmail("ann@example.org");
            var bob = accounts.GetAccountByEmail("bob@example.org");
            Assert.True(accounts.IsInGroup(ann, accounts.GetGroup(DatabaseConstants.GroupIds.Administrators)));
            Assert.False(accounts.IsInGroup(bob, accounts.GetGroup(DatabaseConstants.GroupIds.Administrators)));
            Assert.True(accounts.IsInGroup(bob, accounts.GetGroup(DatabaseConstants.GroupIds.Employees)));
            Assert.Equal(new[] { ann.Id }, accounts.GetRelatedAccounts(RelationshipTypes.Manager, bob).Select(x => x.Id));
            // The chart for a report has the manager at the head and lists only that report under
            // the head, although S-3 reports to the same manager.
            var chart = accounts.GetOrgChart(bob);
            Assert.Equal(ann.Id, chart.Head.Account.Id);
            Assert.Equal(new[] { bob.Id }, chart.Head.DirectReports.Select(x => x.Account.Id));
            // The AccountSync run that runSync records is what makes this time non-null.
            Assert.NotNull(accounts.GetLastSyncCompletedTime());

            // The second sync sees one user removed and another user's title changed.
            directory.RemoveUser("S-3");
            directory.AddUser(new UserInfo(null, "S-2", "bob", "bob@example.org", "Bob", "Stone", "Engineer", null, null, null, "Bob Stone", null), managerId: "S-1");
            runSync();
            // The removed user's account is kept but disabled, so it is found only when disabled
            // accounts are asked for.
            Assert.True(accounts.GetAccountByEmail("cy@example.org", true).Disabled);
            Assert.Equal("Engineer", ((UserAccount)accounts.GetAccount(bob.Id)).Title);
        }

        [Fact]
        public void DisabledReportsLeaveTheOrgChartAndAReportingRingEndsIt()
        {
            var accounts = Backend.Current.Accounts;
            var directory = LocalWindowsAccountProvider.Machine;
            // Managers form a ring: S-1 reports to S-3, while S-2, S-3 and S-4 all report to S-1.
            directory.AddUser(new UserInfo(null, "S-1", "lena", "lena@example.org", "Lena", "Voss", null, null, null, null, "Lena Voss", null), managerId: "S-3");
            directory.AddUser(new UserInfo(null, "S-2", "nina", "nina@example.org", "Nina", "Berg", null, null, null, null, "Nina Berg", null), managerId: "S-1");
            directory.AddUser(new UserInfo(null, "S-3", "uwe", "uwe@example.org", "Uwe", "Roth", null, null, null, null, "Uwe Roth", null), managerId: "S-1");
            directory.AddUser(new UserInfo(null, "S-4", "sam", "sam@example.org", "Sam", "Kerr", null, null, null, null, "Sam Kerr", null), managerId: "S-1");
            directory.AddGroup(new GroupInfo("G-1", "Staff"), "S-1", "S-2", "S-3", "S-4");
            useProviders(new LocalWindowsAuthenticationProviderDescription { Id = Guid.NewGuid(), Name = "Windows", EmployeeGroups = "Staff" });
            accounts.EnableSyncTask(true);
            runSync();
            // After S-2 is removed and the directory is synced again, that account is disabled.
            directory.RemoveUser("S-2");
            runSync();

            var lena = accounts.GetAccountByEmail("lena@example.org");
            var sam = accounts.GetAccountByEmail("sam@example.org");
            // The disabled account no longer counts among its manager's direct reports.
            Assert.DoesNotContain(accounts.GetAccountByEmail("nina@example.org", true).Id, accounts.GetRelatedAccounts(RelationshipTypes.DirectReport, lena).Select(x => x.Id));
            // From S-4 the chain goes up to S-1 and then to S-3. The manager of S-3 is S-1, which
            // is already on the path, so the chart stops with S-3 at the head: S-3, then S-1, then
            // S-4.
            Assert.Equal(sam.Id, accounts.GetOrgChart(sam).Head.DirectReports.Single().DirectReports.Single().Account.Id);
        }

        /// <summary>
        /// Synchronizes with the providers that support it and records the run, as the worker does
        /// for the account sync task.
        /// </summary>
        private void runSync()
        {
            // The start time is taken before syncing, so the recorded run spans the whole
            // synchronization.
            var started = DateTime.UtcNow;
            // Only providers with SupportsAccountSync take part, and each one creates its own
            // account provider for SynchronizeWith.
            var providers = Backend.Current.Settings.GetSettings().AuthenticationProviders.Where(x => x.SupportsAccountSync).Select(x => x.CreateAccountProvider()).ToList();
            Backend.Current.Accounts.SynchronizeWith(providers, Backend.Current.Feeds);
            // Single throws unless exactly one AccountSync task exists. The run is then written as
            // both completed and succeeded.
            var task = Backend.Current.Scheduler.GetTasks((int)PulseTaskType.AccountSync).Single();
            DatabaseFactory.CreateScheduling(_connectionString).CreateTaskRun(new TaskRun { Id = Guid.NewGuid(), TaskId = task.Id, TimeStarted = started, TimeCompleted = DateTime.UtcNow, Succeeded = true });
        }

        /// <summary>
        /// Encodes a blank 4×4 bitmap as PNG bytes, used as a directory user's photo.
        /// </summary>
        private static byte[] png()
        {
            using (var bitmap = new System.Drawing.Bitmap(4, 4))
            using (var stream = new System.IO.MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
