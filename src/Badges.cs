/*
 * Fixed Guid identifiers for badge kinds, exposed as shared static fields.
 */
using System;

namespace Pulse {
    /// <summary>
    /// Static badges class.
    /// </summary>
    public static class Badges {

        /// <summary>
        /// These are static readonly rather than const because Guid values cannot be const, and
        /// each Guid.Parse runs once when the type initializes.
        /// </summary>
        public static readonly Guid FirstFollowCount = Guid.Parse("{B39AD25F-A208-497E-9870-F4AF9E362A84}");

        public static readonly Guid PostCount = Guid.Parse("{D389CC75-7864-4030-88E6-4DA1CC93C0AC}");

        public static readonly Guid FollowsCount = Guid.Parse("{90E4C751-EE02-4FF0-8C7F-3BAE099D1E93}");

        public static readonly Guid FollowedCount = Guid.Parse("{2028E4D9-356F-420E-83B3-246733C92FDA}");

        public static readonly Guid LikedCount = Guid.Parse("{CA3E0503-ACC1-4FE1-BE87-0DCC9340ABDC}");

        public static readonly Guid CommentedCount = Guid.Parse("{E3C669C5-A0A2-454C-9047-B5F11A0024A6}");

        public static readonly Guid VotedCount = Guid.Parse("{DF549AC6-DDBD-49DE-8982-2594F5F14A35}");
    }
}
