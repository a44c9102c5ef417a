/*
 * Runs one end-to-end pass against a local MongoDB. It creates the database if it is missing,
 * points the configuration at it and starts the backend. It then puts two new users in the
 * Employees group, signs in as the first, shares the text, and prints the post from the first
 * user's feed with tags and mentions rendered as links. Finally it signs in as the second user and
 * prints that user's notifications. Backend.Stop runs in the finally block, so it also runs when
 * any step throws.
 */
using System;
using System.Linq;
using Pulse.Data;

namespace Pulse.Example
{
    /// <summary>
    /// Does a host's part, and no more: configures and starts the backend, signs a user in for a
    /// request, posts the message given on the command line and reads it back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The default text holds a hashtag, a mention of the user created as bob and a web
            // address, so every branch of the rendering below has input.
            var text = args.Length > 0 ? string.Join(" ", args) : "Planting #tulips with @bob today, see www.example.org";
            const string connectionString = "mongodb://localhost/pulse";

            if (!DatabaseFactory.ExistsDb(connectionString))
                DatabaseFactory.CreateDb(connectionString);
            // The connection string is set before Backend.Start so the backend opens the database
            // just checked or created.
            PulseConfiguration.Current.SetConnectionString(connectionString);
            Backend.Start();
            try
            {
                var accounts = Backend.Current.Accounts;
                var employees = accounts.GetGroup(DatabaseConstants.GroupIds.Employees);
                // Users made by createUser join this group, so setting the flag here, before they
                // are made, decides what signIn passes as their public-content right.
                employees.CanViewPublicContent = true;
                accounts.Update(employees);
                createUser("Ann", "Lee", "ann");
                var bob = createUser("Bob", "Stone", "bob");

                // The password must match the one createUser gives every user.
                var user = accounts.ValidateInternalLogin("ann", "secret");
                Console.WriteLine("Signed in: " + user.DisplayName);
                // ShareText takes only the text, so the poster is whichever account the context
                // set here names.
                signIn(user);
                var id = Backend.Current.Activities.ShareText(text);

                var feed = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(user);
                // Single throws unless the new activity id is in the listed feed exactly once.
                var post = Backend.Current.Activities.Cache.ListFeedActivities(feed, ActivityFilter.All, QuestionsActivityView.Recent, TaskFilter.None).Activities.Single(x => x.Id == id);
                // Html gets two callbacks: one turns a tag into a search link, the other turns a
                // key resolved to an Account into a link to its stream and leaves any other key as
                // typed.
                Console.WriteLine(post.PostedBy.DisplayName + ": " + Pulse.Text.Postify.Html(post.Text,
                    tag => "<a class='hash' href='/search/words?p=" + tag + "'>#" + tag + "</a>",
                    (key, o) => o is Account ? "<a class='name' href='/streams/" + ((Account)o).FeedId + "/activities'>" + ((Account)o).DisplayName + "</a>" : key));

                // Switching the context to bob, who is mentioned in the post, makes the
                // notification list below his.
                signIn(bob);
                foreach (var notification in Backend.Current.Activities.ListRecentNotifications(NotificationFilter.All).Notifications)
                    Console.WriteLine(bob.DisplayName + " is notified: " + notification.NotificationType + " by " + notification.CreatedBy.DisplayName);
            }
            finally
            {
                Backend.Stop();
            }
        }

        /// <summary>
        /// Creates a built-in login whose e-mail is the login name at example.org and whose
        /// password is always "secret", then adds the user to Employees.
        /// </summary>
        private static UserAccount createUser(string first, string last, string login)
        {
            var accounts = Backend.Current.Accounts;
            var user = accounts.CreateUser(first, last, emailAddress: login + "@example.org", loginUserName: login, loginPassword: "secret",
                accountProviderId: DatabaseConstants.AuthenticationProviders.Builtin);
            accounts.AddAccountToGroup(user, accounts.GetGroup(DatabaseConstants.GroupIds.Employees));
            return user;
        }

        /// <summary>
        /// Sets the PulseContext as a host does for each request.
        /// </summary>
        private static void signIn(Account account)
        {
            // The public-content right comes from the account's groups, and the feed context comes
            // from the account's primary feed filter, both read at the time of each call.
            PulseContext.SetCurrentContext(new PulseContext(
                new SecurityContext(account, false, Backend.Current.Accounts.CanViewPublicContent(account)),
                new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account))));
        }
    }
}
