/*
 * Maps every scheduler task type to a single queue whose name comes from the configured scheduling
 * topic, through one lazily created shared instance.
 */
using Nordetra.Scheduling;

namespace Pulse
{
    /// <summary>
    /// Message queue mappings for the standard Pulse tasks
    /// </summary>
    public class PulseTaskInformation : ITaskTypeQueueMapping
    {
        private static PulseTaskInformation _singleton;

        /// <summary>
        /// Singleton
        /// </summary>
        public static PulseTaskInformation Instance
        {
            get
            {
                if (_singleton == null)
                    _singleton = new PulseTaskInformation();
                return _singleton;
            }
        }
        private PulseTaskInformation() { }

        /// <summary>
        /// Read from PulseConfiguration.Current on every access rather than stored.
        /// </summary>
        public static string All { get { return PulseConfiguration.Current.QueueTopics.SchedulingAll; } }

        public string GetQueueNameFromType(int taskType)
        {
            // taskType is ignored, so all task types share one queue.
            return All;
        }

        public string[] GetQueueNames()
        {
            return new[] { All };
        }
    }
}
