/*
 * Exercises the account service reached through Backend.Current.Accounts, with some feed and
 * database calls, on a back end that TestBackend starts for each test and stops in Dispose. Users
 * are made and signed in through TestBackend, because many calls act as the signed-in account and
 * check its rights. The tests cover logins and passwords, lookups, listing and paging, groups and
 * administrators, system accounts with certificates, per-user settings, external links, entity
 * types, file sources, verbs, and statistics with badges.
 */
using System;
using System.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this constructor and Dispose bracket each
        /// test with its own back end, and nothing one test creates is seen by another.
        /// </summary>
        public AccountTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void CreateAUserWithALoginChangeThePasswordAndValidateIt()
        {
            var accounts = Backend.Current.Accounts;
            // The login is created in lower case and validated as "ANN", so the test expects login
            // names to match without regard to case while the password must match exactly.
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann", "first");
            Assert.Equal(ann.Id, accounts.ValidateInternalLogin("ANN", "first").Id);

            // After the change the old password fails and the new one passes, so the update
            // replaces the stored secret rather than adding a second one.
            accounts.UpdateInternalLogin("ann", "second");
            Assert.Null(accounts.ValidateInternalLogin("ann", "first"));
            Assert.Equal(ann.Id, accounts.ValidateInternalLogin("ann", "second").Id);

            string userId;
            // The validator reads the database directly. On success its out value is an id that
            // GetLinkedAccount resolves, under the built-in provider and the key
            // "AccountProvider/Id", to Ann's account. On failure the out value is null.
            var validator = new InternalUserNamePasswordValidator(Backend.Current.Database);
            Assert.True(validator.IsValid("ann", "second", out userId));
            Assert.Equal(ann.Id, accounts.GetLinkedAccount("AccountProvider/Id", userId, DatabaseConstants.AuthenticationProviders.Builtin).Id);
            Assert.False(validator.IsValid("ann", "wrong", out userId));
            Assert.Null(userId);
            // The stored hash is no password.
            Assert.False(validator.IsValid("ann", PasswordUtility.OneWayEncrypt("second"), out userId));

            // A disabled account fails login even with the right password.
            accounts.DisableAccount(ann.Id);
            Assert.Null(accounts.ValidateInternalLogin("ann", "second"));
        }

        [Fact]
        public void LookUpFindListUpdateDisableAndDeleteAccounts()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann");
            // The pause gives Bob a later creation time than Ann, so the EntityListViewType.New
            // order below, newest first, is Bob then Ann and cannot tie.
            System.Threading.Thread.Sleep(20);
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);

            Assert.Equal("Ann", ((UserAccount)accounts.GetAccount(ann.Id)).FirstName);
            // Bob is found by an upper-case address, so the test expects e-mail lookup to ignore
            // case.
            Assert.Equal(bob.Id, accounts.GetAccountByEmail("BOB@example.org").Id);
            Assert.Equal(ann.Id, accounts.GetAccountByLogin("ann").Id);
            // The test expects a second user with the first name Bob to be refused with
            // DuplicateUserException.
            Assert.Throws<DuplicateUserException>(() => TestBackend.CreateUser("Bob", "Other"));

            int total;
            // "sto" matches part of Bob's last name, Stone; Ann is not matched.
            Assert.Equal(new[] { bob.Id }, accounts.FindUsers("sto", out total).Select(x => x.Id));
            // The default order is Ann then Bob. With a page size of one, page 1 returns Bob, so
            // pages count from zero, and total reports both users, not the size of the page.
            Assert.Equal(new[] { ann.Id, bob.Id }, accounts.ListUsers(out total).Select(x => x.Id));
            Assert.Equal(new[] { bob.Id, ann.Id }, accounts.ListUsers(out total, EntityListViewType.New).Select(x => x.Id));
            Assert.Equal(new[] { bob.Id }, accounts.ListUsers(out total, EntityListViewType.All, pagingSize: 1, currentPage: 1).Select(x => x.Id));
            Assert.Equal(2, total);
            // excludeUnregistered leaves out Bob, the one user created without a login.
            Assert.Equal(new[] { ann.Id }, accounts.ListUsers(out total, EntityListViewType.All, excludeUnregistered: true).Select(x => x.Id));

            bob.Title = "Engineer";
            bob.DefaultLanguage = "de";
            // Update writes back Title and DefaultLanguage, and GetAccount returns the new values.
            accounts.Update(bob);
            var read = (UserAccount)accounts.GetAccount(bob.Id);
            Assert.Equal("Engineer", read.Title);
            Assert.Equal("de", read.DefaultLanguage);

            // A disabled account drops out of ListUsers and the active count, which goes from 2 to
            // 1; enabling Bob brings it back to 2.
            accounts.DisableAccount(bob.Id);
            Assert.Equal(new[] { ann.Id }, accounts.ListUsers(out total).Select(x => x.Id));
            Assert.Equal(1, accounts.GetActiveUserCountTotal());
            accounts.EnableAccount(bob.Id);
            Assert.Equal(2, accounts.GetActiveUserCountTotal());

            // Deleting another account needs an administrator: Ann as a plain user is refused, and
            // after signing in again as an administrator she may delete.
            Assert.Throws<ForbiddenPulseException>(() => accounts.Delete(bob, Backend.Current.Feeds));
            TestBackend.SignIn(ann, isAdministrator: true);
            accounts.Delete(bob, Backend.Current.Feeds);
            // After deletion the default lookup returns null, while passing false as the second
            // argument still finds the record, so the account stays stored.
            Assert.Null(accounts.GetAccount(bob.Id));
            Assert.NotNull(accounts.GetAccount(bob.Id, false));
        }

        [Fact]
        public void GroupsMembersAdministratorsAndTheHostSiteUrl()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);

            // Group names are unique. GetGroupByName finds "Sales" by "SALES", and FindGroups with
            // an empty term lists it.
            var sales = accounts.CreateGroup("Sales", "The sales team");
            Assert.Throws<DuplicateActionPulseException>(() => accounts.CreateGroup("Sales", "again"));
            Assert.Equal(sales.Id, accounts.GetGroupByName("SALES").Id);
            Assert.Contains(sales.Id, accounts.FindGroups("").Select(x => x.Id));

            accounts.AddAccountToGroup(bob, sales);
            Assert.True(accounts.IsInGroup(bob, sales));
            Assert.Equal(new[] { bob.Id }, accounts.ListMembers(sales).Select(x => x.Id));
            accounts.RemoveAccountFromGroup(bob, sales);
            Assert.False(accounts.IsInGroup(bob, sales));

            // Administrator rights follow from membership in the group whose fixed id is
            // DatabaseConstants.GroupIds.Administrators.
            Assert.False(accounts.IsAdministrator(bob));
            accounts.AddAccountToGroup(bob, accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
            Assert.True(accounts.IsAdministrator(bob));

            accounts.AddAccountToGroup(bob, sales);
            // With no group setting, Bob's host site URL falls back to the site-wide HostSiteUrl.
            // Once his group Sales has its own URL saved, GetHostSiteUrl returns that one.
            Assert.Equal(Backend.Current.Settings.GetSettings().HostSiteUrl, accounts.GetHostSiteUrl(bob.Id));
            accounts.SaveGroupSetting(sales.Id, "http://sales.example.org");
            Assert.Equal("http://sales.example.org", accounts.GetGroupSettingByGroupId(sales.Id).HostSiteUrl);
            Assert.Equal("http://sales.example.org", accounts.GetHostSiteUrl(bob.Id));
        }

        [Fact]
        public void SystemAccountsWithTheirCertificates()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            // Creating a system account needs an administrator; joining the Administrators group
            // lets Ann do it. System names are unique, like group names.
            Assert.Throws<ForbiddenPulseException>(() => accounts.CreateSystem("CRM", "Customer records"));

            accounts.AddAccountToGroup(ann, accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
            var crm = accounts.CreateSystem("CRM", "Customer records");
            Assert.Throws<DuplicateActionPulseException>(() => accounts.CreateSystem("CRM", "again"));
            int total;
            Assert.Contains(crm.Id, accounts.ListSystems(out total).Select(x => x.Id));
            Assert.Equal(new[] { crm.Id }, accounts.FindSystems("cr", out total).Select(x => x.Id));
            // A null description is accepted. Renaming and calling Update make the system findable
            // under its new name.
            var erp = accounts.CreateSystem("ERP", null);
            erp.Name = "ERP 2";
            accounts.Update(erp);
            Assert.Equal(erp.Id, accounts.GetSystemByName("ERP 2").Id);
            // Subscribing Ann to CRM's primary account feed filter makes CRM appear among the
            // systems she follows, read straight from MongoDatabase.
            Backend.Current.Feeds.SubscribeToFeedFilter(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(crm).FeedFilterId);
            Assert.Equal(new[] { crm.Id }, ((MongoDatabase)Backend.Current.Database).ListSystemFollowingByAccountId(ann.Id).Select(x => ((SystemRow)x.Account).AccountId));

            // Mono refuses X509Certificate2.PrivateKey, which CertificateGenerator sets, so the
            // certificate stored here is made without one.
            Assert.Throws<PlatformNotSupportedException>(() => accounts.GenerateAndSetRootCertificate());
            // A self-signed certificate is built: serial 1, subject and issuer both CN=CRM, valid
            // from a day before now to a day after, with a 1024-bit RSA key, signed with
            // SHA256WithRSA by that key. Only its DER encoding reaches X509Certificate2, so the
            // .NET certificate holds no private key.
            var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 1024));
            var pair = keys.GenerateKeyPair();
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
            generator.SetSubjectDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=CRM"));
            generator.SetIssuerDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=CRM"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pair.Public);
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WithRSA", pair.Private)).GetEncoded());

            // Once the certificate is stored on CRM, the system is found by its thumbprint, and
            // PulseCertResolver finds the certificate by the hash that GetCertHash returns.
            accounts.SetX509CertificateToCertificate(crm, certificate);
            Assert.Equal(crm.Id, accounts.GetSystemByX509Thumbprint(certificate.Thumbprint).Id);
            Assert.Equal(certificate.Thumbprint, accounts.GetSystemCertificate(crm).Thumbprint);
            Assert.Equal(certificate.Thumbprint, new PulseCertResolver(accounts).FindCert(certificate.GetCertHash()).Thumbprint);
            // FindCert throws InvalidOperationException when no stored certificate matches the
            // hash it is given.
            Assert.Throws<InvalidOperationException>(() => new PulseCertResolver(accounts).FindCert(new byte[20]));
        }

        [Fact]
        public void PresenceLanguageNotificationOptOutsAndCustomApps()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);

            // Ann counts as offline until UpdateLastOnline records the signed-in user's presence.
            Assert.False(accounts.IsOnline(ann));
            accounts.UpdateLastOnline();
            Assert.True(accounts.IsOnline(ann));

            // SaveLanguageSetting sets the same DefaultLanguage field that GetAccount returns.
            accounts.SaveLanguageSetting(ann, "fr");
            Assert.Equal("fr", ((UserAccount)accounts.GetAccount(ann.Id)).DefaultLanguage);

            // No notification setting exists before the first save. The second save differs from
            // the first in one flag, and the values read back are those of the latest call, so
            // saving again overwrites the stored setting.
            Assert.Null(accounts.GetNotificationSettingByAccountId(ann.Id));
            accounts.SaveNotificationSetting(ann, false, true, false, false, false, false, false, false, false, true, false, false);
            accounts.SaveNotificationSetting(ann, false, true, true, false, false, false, false, false, false, true, false, false);
            var setting = accounts.GetNotificationSettingByAccountId(ann.Id);
            Assert.True(setting.AnswerDisabled && setting.CommentDisabled && setting.DailyDigestDisabled);
            Assert.False(setting.LikeDisabled);

            // Custom apps are null until set, and come back as the exact string stored.
            Assert.Null(accounts.GetUserCustomApps(ann));
            accounts.UpdateUserCustomApps(ann, "[\"planner\"]");
            Assert.Equal("[\"planner\"]", accounts.GetUserCustomApps(ann));
        }

        [Fact]
        public void LinkedAccountsMatchTheWholeKey()
        {
            var accounts = Backend.Current.Accounts;
            // "rnair2" is created first and begins with "rnair", so a prefix match on the login
            // would return the wrong user; GetAccountByLogin must match the whole name.
            var first = TestBackend.CreateUser("Ravi", "Nair", "rnair2");
            var second = TestBackend.CreateUser("Rani", "Nair", "rnair");
            Assert.Equal(second.Id, accounts.GetAccountByLogin("rnair").Id);

            TestBackend.SignIn(first);
            var provider = Guid.NewGuid();
            // "emp-4217" also begins with "emp-42". The lookup by "EMP-42" must return the second
            // user, so the external id is matched whole and without regard to case.
            accounts.SetExternalSystemLinksForAccount(first.Id, new[] { new ExternalSystemLink("HR", "emp-4217", provider) });
            accounts.SetExternalSystemLinksForAccount(second.Id, new[] { new ExternalSystemLink("HR", "emp-42", provider) });
            Assert.Equal(second.Id, accounts.GetLinkedAccount("HR", "EMP-42", provider).Id);
        }

        [Fact]
        public void EntityTypeCodesAreUniqueAndATypeInUseStays()
        {
            var feeds = Backend.Current.Feeds;
            TestBackend.SignIn(TestBackend.CreateUser("Ann", "Lee"), isAdministrator: true);
            // Codes are unique: a second type with the code DRILL is refused, even under another
            // name.
            feeds.CreateEntityType("Drill", "Drills", "DRILL");
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreateEntityType("Drill rig", "Drill rigs", "DRILL"));
            var drill = feeds.GetEntityTypeByCode("DRILL");
            // A page of type Drill keeps the type in use, so DeleteEntityType throws
            // InUsePulseException and the type survives.
            feeds.CreatePage("Rig 7", "", null, entityType: drill);
            Assert.Throws<InUsePulseException>(() => feeds.DeleteEntityType(drill));
            Assert.NotNull(feeds.GetEntityTypeByCode("DRILL"));
        }

        [Fact]
        public void ExternalSystemLinksEntityTypesVerbsAndFileSources()
        {
            var accounts = Backend.Current.Accounts;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann");
            TestBackend.SignIn(ann);

            var provider = Guid.NewGuid();
            // SetExternalSystemLinksForAccount replaces the account's whole link list. The test
            // therefore starts from the current links, drops any Crm link and adds the new one.
            // The login lookup after the removal shows that the other links written back survive.
            var links = accounts.ListExternalSystemLinksForAccount(ann).Where(x => x.ExternalSystem != "Crm").ToList();
            links.Add(new ExternalSystemLink("Crm", "contact-7", provider));
            accounts.SetExternalSystemLinksForAccount(ann.Id, links);
            Assert.Equal(ann.Id, accounts.GetLinkedAccount("Crm", "CONTACT-7", provider).Id);
            accounts.SetExternalSystemLinksForAccount(ann.Id, links.Where(x => x.ExternalSystem != "Crm"));
            Assert.Null(accounts.GetLinkedAccount("Crm", "contact-7", provider));
            Assert.Equal(ann.Id, accounts.GetAccountByLogin("ann").Id);

            // CreateEntityType returns the new id, and GetEntityTypeByCode returns a type with
            // that id.
            var projectId = feeds.CreateEntityType("Project", "Projects", "project");
            var project = feeds.GetEntityTypeByCode("project");
            Assert.Equal(projectId, project.Id);
            project.Name = "Programme";
            feeds.UpdateEntityType(project);
            Assert.Equal("Programme", feeds.GetEntityType(projectId).Name);
            // After deletion the type is gone from the list, and deleting it again throws
            // NotFoundPulseException.
            feeds.DeleteEntityType(project);
            Assert.DoesNotContain(feeds.ListEntityTypes(), x => x.Id == projectId);
            Assert.Throws<NotFoundPulseException>(() => feeds.DeleteEntityType(project));

            // File source names are unique: "Share" is refused a second time even with another URL
            // and no entity type code.
            var sourceId = feeds.CreateFileSource("Share", "http://files.example.org", "project");
            Assert.Throws<DuplicateActionPulseException>(() => feeds.CreateFileSource("Share", "http://other.example.org", null));
            var source = feeds.GetFileSource(sourceId);
            source.Url = "http://share.example.org";
            feeds.UpdateFileSource(source);
            Assert.Equal("http://share.example.org", feeds.ListFileSources().Single().Url);
            feeds.DeleteFileSource(source);
            Assert.Empty(feeds.ListFileSources());

            // Verbs are handled on the database layer, so a duplicate verb surfaces as
            // Nordetra.Data.DuplicateKeyException rather than as a Pulse exception.
            var database = Backend.Current.Database;
            var verb = new VerbRow(Guid.NewGuid(), "approve", "approved", "approves", "approved", "approve", "approve");
            database.CreateVerb(verb);
            Assert.Throws<Nordetra.Data.DuplicateKeyException>(() => database.CreateVerb(verb));
            Assert.Equal(verb.Id, database.GetVerbByCode("approve").Id);
            verb.PastTense = "signed off";
            database.UpdateVerb(verb);
            Assert.Equal("signed off", database.ListVerbs().Single().PastTense);
            database.DeleteVerb(verb.Id);
            Assert.Null(database.GetVerb(verb.Id));
        }

        [Fact]
        public void StatisticsAndBadges()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var feedId = PulseContext.Current.FeedContext.MyFeed.FeedFilterId;

            // IncrementStats adds each field of the row to the stored totals: posts 99 + 1 + 1 =
            // 101, words 7 + 0 + 0 = 7. With 99 posts no badge is awarded yet.
            accounts.IncrementStats(feedId, new AccountStatsRow(accountId: ann.Id, totalPosts: 99, totalWords: 7));
            Assert.Empty(accounts.GetBadgesAwarded(ann));
            accounts.IncrementStats(feedId, new AccountStatsRow(accountId: ann.Id, totalPosts: 1, totalFirstFollows: 1));
            accounts.IncrementStats(feedId, new AccountStatsRow(accountId: ann.Id, totalPosts: 1));

            var stats = Backend.Current.Database.GetAccountStatsByAccountId(ann.Id);
            Assert.Equal(101, stats.TotalPosts);
            Assert.Equal(7, stats.TotalWords);
            // After the later calls, the one follow earns "First Follow" and the post total earns
            // "Prolific", so its threshold lies above 99 and at most 101 posts.
            Assert.Equal(new[] { "First Follow", "Prolific" }, accounts.GetBadgesAwarded(ann).Select(x => x.Name).OrderBy(x => x));
        }
    }
}
