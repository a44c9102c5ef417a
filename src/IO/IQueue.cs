using System;

namespace Pulse.IO
{
    /// <summary>
    /// A message queue shared by the servers: messages published on a topic reach every subscriber
    /// of that topic.
    /// </summary>
    public interface IQueue
    {
        bool IsConnected { get; }
        void Disconnect();
        void Publish(string topic, string message);
        void Subscribe(string topic, Action<dynamic> handler);
    }

    /// <summary>
    /// The broker could not be reached.
    /// </summary>
    public class QueueConnectException : Exception
    {
        public QueueConnectException(string message, Exception inner) : base(message, inner) { }
    }
}
