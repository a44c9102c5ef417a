using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pulse.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pulse.Tests
{
    /// <summary>
    /// Starts the library as a host does: a connection string written through PulseConfiguration
    /// into a registry folder of the tests' own, then Backend.Start().
    /// </summary>
    public static class TestBackend
    {
        static TestBackend()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "pulse-tests-registry-" + Guid.NewGuid().ToString("N")));
        }

        public static string NewDatabase()
        {
            var connectionString = "mongodb://localhost/pulse_" + Guid.NewGuid().ToString("N");
            DatabaseFactory.CreateDb(connectionString);
            return connectionString;
        }

        public static string Start()
        {
            var connectionString = NewDatabase();
            PulseConfiguration.Current.SetConnectionString(connectionString);
            Backend.Start();
            // As an administrator would, let employees see public content.
            var employees = Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Employees);
            employees.CanViewPublicContent = true;
            Backend.Current.Accounts.Update(employees);
            return connectionString;
        }

        /// <summary>
        /// Sets the PulseContext as a host does for a request by this account.
        /// </summary>
        public static void SignIn(Account account, bool isAdministrator = false)
        {
            var feed = account == null ? null : new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account));
            var canViewPublicContent = account != null && Backend.Current.Accounts.CanViewPublicContent(account);
            PulseContext.SetCurrentContext(new PulseContext(new SecurityContext(account, isAdministrator, canViewPublicContent), feed));
        }

        public static UserAccount CreateUser(string first, string last, string login = null, string password = "secret")
        {
            var user = Backend.Current.Accounts.CreateUser(first, last, emailAddress: first.ToLowerInvariant() + "@example.org",
                loginUserName: login, loginPassword: login == null ? null : password, accountProviderId: DatabaseConstants.AuthenticationProviders.Builtin);
            Backend.Current.Accounts.AddAccountToGroup(user, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Employees));
            return user;
        }

        /// <summary>
        /// Points the settings at an SMTP listener and gives notifications a sender.
        /// </summary>
        public static void UseSmtp(SmtpListener smtp)
        {
            var settings = Backend.Current.Settings.GetSettings();
            settings.SmtpHost = "127.0.0.1";
            settings.SmtpPort = smtp.Port;
            // Mono's SmtpClient refuses default credentials, which MailStore asks for when no
            // password is set.
            settings.SmtpUsername = "pulse";
            settings.SmtpPassword = "smtp-secret";
            settings.NotificationEmailConfig = new StaticNotificationEmailConfig { Email = "pulse@example.org", DisplayName = "Pulse" };
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
        }

        /// <summary>
        /// Sends the queued mail messages as the worker does for each scheduled SendEmail task.
        /// </summary>
        public static void SendQueuedMail()
        {
            foreach (var task in Backend.Current.Scheduler.GetTasks((int)PulseTaskType.SendEmail).ToList())
            {
                Backend.Current.Mail.SendQueuedMailMessage(task.ExtensionIds["MailMessageId"], task);
                Backend.Current.Scheduler.Unschedule(task);
            }
        }

        /// <summary>
        /// A page the owner runs and employees may post to, made as the owner.
        /// </summary>
        public static Page CreatePage(string name, Account owner, bool employeesMayPost = true)
        {
            SignIn(owner);
            var employees = Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Employees);
            var access = new List<PrincipalAccess> { new PrincipalAccess(owner, AccessLevel.Owner) };
            if (employeesMayPost) access.Add(new PrincipalAccess(employees, AccessLevel.Contributor));
            return Backend.Current.Feeds.CreatePage(name, "About " + name, null, access: new Access(access));
        }

        public static void Stop()
        {
            if (Backend.Started) Backend.Stop();
        }
    }
}
