/*
 * Builds the names of message queue topics, each prefixed with an instance id so that
 * installations with different ids get different topic names. Every property returns a fixed base
 * name run through getPrefixedName, except NewId, which uses a fresh GUID.
 */
using System;

namespace Pulse
{
    public class QueueTopics
    {
        private string _prefix;

        public QueueTopics(string prefix)
        {
            _prefix = prefix;
        }

        private string getPrefixedName(string queueName)
        {
            // A null, empty or whitespace prefix leaves names unchanged; prefix "abc" turns
            // "pulse.io.im" into "abc-pulse.io.im".
            if (!string.IsNullOrWhiteSpace(_prefix))
            {
                return string.Format("{0}-{1}", _prefix, queueName);
            }
            return queueName;
        }

        public string NewId
        {
            // A new GUID is generated on every read, so each read gives a different name.
            get { return getPrefixedName(Guid.NewGuid().ToString()); }
        }

        public string Im
        {
            get { return getPrefixedName("pulse.io.im"); }
        }

        public string ImExternal
        {
            get { return getPrefixedName("pulse.io.im.external"); }
        }

        public string InvalidateActivityCache
        {
            get { return getPrefixedName("pulse.cache.activities.invalidate"); }
        }

        public string InvalidateSettingsCache
        {
            get { return getPrefixedName("pulse.cache.settings.invalidate"); }
        }

        public string InvalidateAccountSuggestionsCache
        {
            get { return getPrefixedName("pulse.cache.accountsuggestions.invalidate"); }
        }

        public string Messaging { get { return getPrefixedName("pulse_messaging"); } }

        public string SchedulingAll {get { return getPrefixedName("pulseScheduling-all"); }}
    }
}
