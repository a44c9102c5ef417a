/*
 * Declares the serializable exception types of the namespace. Four of them,
 * ValidationPulseException, DuplicateActionPulseException, NoActionPulseException and
 * InUsePulseException, derive from the abstract PulseException, so one catch of PulseException
 * handles all four; the other seven derive from Exception directly and pass through such a
 * handler. Each type offers parameterless, message and message-plus-inner constructors and a
 * protected constructor for deserialization, all of which only pass their arguments to the base
 * class.
 */
using System;

namespace Pulse
{
    /// <summary>
    /// Being abstract, PulseException itself cannot be thrown, only its subclasses; [Serializable]
    /// is not inherited, which is why each derived type repeats it.
    /// </summary>
    [Serializable]
    public abstract class PulseException : Exception
    {
        public PulseException() { }
        public PulseException(string message) : base(message) { }
        public PulseException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Deserialization calls this constructor with the stored SerializationInfo; being
        /// protected keeps it out of normal construction while subclasses chain to it.
        /// </summary>
        protected PulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Derives from PulseException, so a catch of PulseException also catches it.
    /// </summary>
    [Serializable]
    public class ValidationPulseException : PulseException
    {
        public ValidationPulseException() { }
        public ValidationPulseException(string message) : base(message) { }
        public ValidationPulseException(string message, Exception inner) : base(message, inner) { }
        protected ValidationPulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Also a PulseException subtype, caught together with the others of that base.
    /// </summary>
    [Serializable]    
    public class DuplicateActionPulseException : PulseException
    {
        public DuplicateActionPulseException() { }
        public DuplicateActionPulseException(string message) : base(message) { }
        public DuplicateActionPulseException(string message, Exception inner) : base(message, inner) { }
        protected DuplicateActionPulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Another PulseException subtype.
    /// </summary>
    [Serializable]
    public class NoActionPulseException : PulseException
    {
        public NoActionPulseException() { }
        public NoActionPulseException(string message) : base(message) { }
        public NoActionPulseException(string message, Exception inner) : base(message, inner) { }
        protected NoActionPulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// The last of the four PulseException subtypes here.
    /// </summary>
    [Serializable]    
    public class InUsePulseException : PulseException
    {
        public InUsePulseException() { }
        public InUsePulseException(string message) : base(message) { }
        public InUsePulseException(string message, Exception inner) : base(message, inner) { }
        protected InUsePulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// From here on every type derives from Exception directly, so a handler written for
    /// PulseException does not catch it; it must be caught by its own type or as Exception.
    /// </summary>
    [Serializable]
    public class AccessDeniedPulseException : Exception
    {
        public AccessDeniedPulseException() { }
        public AccessDeniedPulseException(string message) : base(message) { }
        public AccessDeniedPulseException(string message, Exception inner) : base(message, inner) { }
        protected AccessDeniedPulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Derives from Exception, not PulseException, despite the similar name.
    /// </summary>
    [Serializable]
    public class NotFoundPulseException : Exception
    {
        public NotFoundPulseException() { }
        public NotFoundPulseException(string message) : base(message) { }
        public NotFoundPulseException(string message, Exception inner) : base(message, inner) { }
        protected NotFoundPulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Same base as the two above: Exception, not PulseException.
    /// </summary>
    [Serializable]
    public class ForbiddenPulseException : Exception
    {
        public ForbiddenPulseException() { }
        public ForbiddenPulseException(string message) : base(message) { }
        public ForbiddenPulseException(string message, Exception inner) : base(message, inner) { }
        protected ForbiddenPulseException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Derives from Exception directly.
    /// </summary>
    [Serializable]
    public class DuplicateUserException : Exception
    {
        public DuplicateUserException() { }
        public DuplicateUserException(string message) : base(message) { }
        public DuplicateUserException(string message, Exception inner) : base(message, inner) { }
        protected DuplicateUserException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Derives from Exception directly; its constructors add nothing beyond the base ones.
    /// </summary>
    [Serializable]
    public class NotificationEmailConfigException : Exception
    {
        public NotificationEmailConfigException() { }
        public NotificationEmailConfigException(string message) : base(message) { }
        public NotificationEmailConfigException(string message, Exception inner) : base(message, inner) { }
        protected NotificationEmailConfigException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Derives from Exception directly.
    /// </summary>
    [Serializable]
    public class CdnConfigException : Exception
    {
        public CdnConfigException() { }
        public CdnConfigException(string message) : base(message) { }
        public CdnConfigException(string message, Exception inner) : base(message, inner) { }
        protected CdnConfigException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// Derives from Exception directly, the last of the seven such types here.
    /// </summary>
    [Serializable]
    public class DomainSecurityProviderException : Exception
    {
        public DomainSecurityProviderException() { }
        public DomainSecurityProviderException(string message) : base(message) { }
        public DomainSecurityProviderException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// As with every type here, deserialization restores only the base Exception data, since
        /// none of these types adds fields.
        /// </summary>
        protected DomainSecurityProviderException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
