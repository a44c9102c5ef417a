/*
 * Defines the base for configurable feed sources. CreateFrom picks a concrete subclass from the
 * stored row's SourceType, sets its Id, parses the row's JSON configuration into a
 * NameValueCollection and passes it to Load. Load reads the two shared keys and then hands the
 * collection to the subclass's OnLoad; Save works the other way, letting OnSave build the
 * collection before the shared keys are written over it. PollingFeedSource adds a poll period and
 * a GetUpdates hook.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.ServiceModel.Channels;

namespace Pulse
{
    public abstract class FeedSource
    {
        protected FeedStore FeedStore { get; set; }
        protected FeedSource(FeedStore feedStore)
        {
            this.FeedStore = feedStore;
        }

        public Guid Id { get; set; }
        public bool AllowImpersonation { get; set; }
        public string FeedFormat { get; set; }

        /// <summary>
        /// Missing keys fall back to false and "text"; allowImpersonation goes through
        /// Convert.ToBoolean, so any value other than true or false, in any letter case, throws
        /// FormatException.
        /// </summary>
        public void Load(System.Collections.Specialized.NameValueCollection configuration, Settings pulseSettings, bool encrypted = true)
        {
            if(configuration["allowImpersonation"] != null)
                this.AllowImpersonation = Convert.ToBoolean(configuration["allowImpersonation"]);
            else
                this.AllowImpersonation = false;
            if(configuration["feedFormat"] != null)
                this.FeedFormat = configuration["feedFormat"];
            else
                this.FeedFormat = "text";
            OnLoad(configuration, pulseSettings, encrypted);
        }
        protected abstract void OnLoad(System.Collections.Specialized.NameValueCollection configuration, Settings pulseSettings, bool encrypted);

        /// <summary>
        /// The shared keys are set after OnSave, so they override any same-named entries the
        /// subclass wrote.
        /// </summary>
        public System.Collections.Specialized.NameValueCollection Save(Settings settings)
        {
            var result = OnSave(settings);
            result["feedFormat"] = FeedFormat;
            result["allowImpersonation"] = AllowImpersonation ? "true" : "false";
            return result;
        }
        protected abstract System.Collections.Specialized.NameValueCollection OnSave(Settings pulseSettings);

        public void Validate()
        {
            OnValidate();
        }
        protected abstract void OnValidate();

        /// <summary>
        /// Hash and Unhash both delegate to Settings, so subclasses encode and decode stored values
        /// the same way the rest of the settings do.
        /// </summary>
        protected string Hash(Settings settings, string plaintext)
        {
            return settings.Hash(plaintext);
        }

        protected string Unhash(Settings settings, string ciphertext)
        {
            return settings.Unhash(ciphertext);
        }

        /// <summary>
        /// A null row yields null, and an unknown SourceType throws NotSupportedException before
        /// any configuration is read; Load is called with encrypted left at its default of true.
        /// </summary>
        internal static FeedSource CreateFrom(Data.FeedFilterSourceRow sourceRow, FeedStore feedStore, Settings settings)
        {
            FeedSource result = null;
            if (sourceRow != null)
            {
                if (sourceRow.SourceType == "syndication")
                {
                    result = new SyndicationFeedSource(feedStore);
                }
                else if (sourceRow.SourceType == "crm")
                {
                    result = new CrmFeedSource(feedStore);
                }
                else if (sourceRow.SourceType == "pop3")
                {
                    result = new Pop3FeedSource(feedStore);
                }
                else if (sourceRow.SourceType == "ews")
                {
                    result = new EwsFeedSource(feedStore);
                }
                else
                {
                    throw new NotSupportedException();
                }
                result.Id = sourceRow.Id;
                var configuration = new System.Collections.Specialized.NameValueCollection();
                configuration.LoadJson(sourceRow.Configuration);
                result.Load(configuration, settings);
            }
            return result;
        }
    }

    public abstract class PollingFeedSource : FeedSource
    {
        public TimeSpan PollPeriod { get; set; }

        protected PollingFeedSource(FeedStore feedStore)
            : base(feedStore)
        {

        }

        public abstract IEnumerable<string> GetUpdates();
    }
}
