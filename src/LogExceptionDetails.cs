/*
 * Holds an exception's type name, message and stack trace as strings, set by the three-argument
 * constructor or through the setters after the empty one.
 */
using System;

namespace Pulse
{
    public class LogExceptionDetails
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }

        public LogExceptionDetails()
        {
        }

        public LogExceptionDetails(string type, string message, string stackTrace)
        {
            this.Type = type;
            this.Message = message;
            this.StackTrace = stackTrace;
        }
    }
}
