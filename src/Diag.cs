/*
 * Exposes one shared diagnostic utility that wraps a TraceSource named "Pulse", plus a set of
 * numeric trace event ids.
 */
using System.Diagnostics;

namespace Pulse {
    class Diag {
        /// <summary>
        /// Created once by the static initializer; SourceLevels.Error lets only Error and Critical
        /// events through the TraceSource switch.
        /// </summary>
        private static Nordetra.Diagnostics.DiagnosticUtility _utility = new Nordetra.Diagnostics.DiagnosticUtility(new TraceSource("Pulse", SourceLevels.Error));
        public static Nordetra.Diagnostics.DiagnosticUtility Utility { get { return _utility; } }

        /// <summary>
        /// Ids are explicit, 10001 to 10013 here, so each keeps its number if entries move; a new
        /// entry needs an unused number.
        /// </summary>
        public enum TraceIds {
            IdentityDiagnostic = 10001,
            WindowsUserNamePasswordValidator = 10002,
            Synchronize = 10003,
            IncomingMailPollerSendFailureReply = 10004,
            CompositeValidatior = 10005,
            ActivityCache = 10006,
            Backend = 10007,
            FeedStoreCreateDirectMessage = 10008,
            SynchronizeTooManyUsers = 10009,
            IncomingMailPollerFailure = 10010,
            IncomingMailPollerFailureBackCompat = 10011,
            SettingsCache = 10012,
            AccountSuggestionsCache = 10013,
        }
    }
}
