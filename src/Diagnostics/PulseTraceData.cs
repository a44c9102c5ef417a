/*
 * Stores optional account and activity ids in a string dictionary under fixed keys and reads them
 * back, so they can travel as trace parameters.
 */
using System;
using System.Collections.Generic;

namespace Pulse.Diagnostics
{
    public class PulseTraceData
    {
        const string accountIdKey = "Pulse.Diagnostics.AccountId";
        const string activityIdKey = "Pulse.Diagnostics.ActivityId";
        public Guid? AccountId { get; set; }
        public Guid? ActivityId { get; set; }

        /// <summary>
        /// A missing key leaves its property null, and a null dictionary gives an empty instance. A
        /// key that is present but holds a malformed value makes Guid.Parse throw FormatException.
        /// </summary>
        public static PulseTraceData FromDictionary(IDictionary<string, string> dictionary)
        {
            var result = new PulseTraceData();
            if (dictionary != null)
            {
                if (dictionary.ContainsKey(accountIdKey))
                {
                    result.AccountId = Guid.Parse(dictionary[accountIdKey]);
                }
                if (dictionary.ContainsKey(activityIdKey))
                {
                    result.ActivityId = Guid.Parse(dictionary[activityIdKey]);
                }
            }
            return result;
        }

        /// <summary>
        /// When a dictionary is passed, the values go into it, overwriting these two keys, and that
        /// same instance is returned. Only non-null ids are written, in the Guid's default
        /// hyphenated form.
        /// </summary>
        public IDictionary<string, string> ToDictionary(IDictionary<string, string> result = null)
        {
            if (result == null)
            {
                result = new Dictionary<string, string>();
            }
            if (AccountId != null)
            {
                result[accountIdKey] = AccountId.ToString();
            }
            if (ActivityId != null)
            {
                result[activityIdKey] = ActivityId.ToString();
            }
            return result;
        }
    }
}
