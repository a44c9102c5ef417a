/*
 * Exception type for import failures; the Serializable attribute and the protected serialization
 * constructor let it be serialized like the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Pulse.Import
{
    [Serializable]
    public class ImportException : Exception
    {
        public ImportException()
        {
        }

        public ImportException(string message) : base(message)
        {
        }

        public ImportException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ImportException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
