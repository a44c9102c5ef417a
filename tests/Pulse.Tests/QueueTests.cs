using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Nordetra.Scheduling.Data;
using Pulse.Data;
using Pulse.IO;
using Xunit;

namespace Pulse.Tests
{
    /// <summary>
    /// Needs the AMQP broker that .ci/run starts on this machine.
    /// </summary>
    public class QueueTests : IDisposable
    {
        private const string Broker = "amqp://guest:guest@localhost:5672/";
        private Backend _other;

        public void Dispose()
        {
            TestBackend.Stop();
            if (_other != null) _other.Dispose();
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse", "QueueConnectionString", "");
        }

        private static void eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void TwoServersShareInvalidationsAndDirectMessages()
        {
            PulseConfiguration.Current.SetQueueConnectionString(Broker);
            var connectionString = TestBackend.Start();
            Assert.True(Backend.Current.Queue.IsConnected);
            var queue = new AmqpQueue(Broker, PulseConfiguration.Current.QueueTopics.NewId, false, false);
            queue.Connect();
            _other = new Backend(DatabaseFactory.Create(connectionString), Pulse.Apps.Tasks.Data.DatabaseFactory.Create(connectionString),
                SchedulingDatabaseFactory.Create(connectionString), Broker, queue);
            var im = new List<string>();
            queue.Subscribe(PulseConfiguration.Current.QueueTopics.Im, x => { lock (im) im.Add((string)x); });

            var settings = Backend.Current.Settings.GetSettings();
            Assert.Equal(settings.SiteUrl, _other.Settings.GetSettings().SiteUrl);
            settings.SiteUrl = "http://pulse2.example.org";
            Backend.Current.Settings.Update(settings, Backend.Current.Feeds);
            eventually(() => _other.Settings.GetSettings().SiteUrl == "http://pulse2.example.org");

            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            TestBackend.SignIn(ann);
            var id = Backend.Current.Activities.ShareArticle("Spring", "Bulbs", "<p>Bulbs</p>");
            Assert.Equal("Spring", ((ShareArticleActivity)_other.Activities.Cache.GetActivity(id)).Title);
            var article = (ShareArticleActivity)Backend.Current.Activities.GetActivityFull(id);
            article.Title = "Autumn";
            Backend.Current.Activities.UpdateActivity(article);
            eventually(() => ((ShareArticleActivity)_other.Activities.Cache.GetActivity(id)).Title == "Autumn");

            TestBackend.SignIn(bob);
            Assert.Contains(ann.Id, _other.Accounts.ListAccountSuggestions().Select(x => x.Id));
            Backend.Current.Feeds.SubscribeToAccount(ann);
            eventually(() => !_other.Accounts.ListAccountSuggestions().Any(x => x.Id == ann.Id));

            var conversation = Backend.Current.Feeds.GetConversation(new Account[] { bob, ann }, true);
            Backend.Current.Feeds.CreateDirectMessage(conversation.Id, "See you at noon", new Guid[0], "Pulse");
            eventually(() => { lock (im) return im.Any(x => x.Contains("\"start\"")) && im.Any(x => x.Contains("See you at noon")); });
        }

        [Fact]
        public void AnUnreachableBrokerLeavesTheBackendWithoutAQueue()
        {
            PulseConfiguration.Current.SetQueueConnectionString("amqp://guest:guest@localhost:1/");
            TestBackend.Start();
            Assert.Null(Backend.Current.Queue);
            Assert.NotNull(Backend.Current.Settings.GetSettings());
        }
    }
}
