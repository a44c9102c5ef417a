/*
 * Keeps one PulseContext, a security context plus a feed context, per unit of work, and chooses
 * where to store it from the host: the items of the current HTTP request, else the incoming
 * message properties of the current WCF operation, else a thread-static field. SetCurrentContext
 * stores through the same rule that Current reads by, so a value set inside a request or operation
 * is visible only within that same request or operation.
 */
using System;
using System.Web;
using System.ServiceModel;

namespace Pulse
{
    public class PulseContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so outside HTTP and WCF a context set on
        /// one thread is not seen on another thread.
        /// </summary>
        [ThreadStatic]
        private static PulseContext _current = null;

        public static PulseContext Current
        {
            get
            {
                // HTTP is checked first, so when both an HTTP context and a WCF operation context
                // exist, the request items are used.
                if (HttpContext.Current != null)
                {
                    return (PulseContext)HttpContext.Current.Items["PulseContext"];
                }
                else if (OperationContext.Current != null && OperationContext.Current.IncomingMessageProperties != null)
                {
                    return (PulseContext)OperationContext.Current.IncomingMessageProperties["PulseContext"];
                }
                else return _current;
            }
            // Private, so SetCurrentContext is the only way to set the context.
            private set
            {
                if (HttpContext.Current != null)
                {
                    HttpContext.Current.Items["PulseContext"] = value;
                }
                else if (OperationContext.Current != null && OperationContext.Current.IncomingMessageProperties != null)
                {
                    OperationContext.Current.IncomingMessageProperties["PulseContext"] = value;
                }
                else
                {
                    // This runs only when neither host context exists, so the thread-static field
                    // never holds a value set during HTTP or WCF calls.
                    PulseContext._current = value;
                }
            }
        }

        /// <summary>
        /// Security context for the current invocation
        /// </summary>
        public SecurityContext SecurityContext { get; private set; }

        /// <summary>
        /// Feed context for the feed service.
        /// </summary>
        public FeedContext FeedContext { get; private set; }

        /// <summary>
        /// Both arguments are stored as given; null is accepted for either.
        /// </summary>
        public PulseContext(SecurityContext security, FeedContext feed)
        {
            this.SecurityContext = security;
            this.FeedContext = feed;
        }

        public static void SetCurrentContext(PulseContext context)
        {
            PulseContext.Current = context;
        }
    }
}
