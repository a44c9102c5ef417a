using System;

namespace Pulse.IO
{
    /// <summary>
    /// The message queue over an AMQP broker.
    /// </summary>
    public class AmqpQueue : IQueue
    {
        private readonly string _connectionString;
        private readonly string _clientId;

        public AmqpQueue(string connectionString, string clientId, bool durable, bool autoDelete)
        {
            _connectionString = connectionString;
            _clientId = clientId;
            Durable = durable;
            AutoDelete = autoDelete;
        }

        public bool Durable { get; private set; }
        public bool AutoDelete { get; private set; }
        public bool IsConnected { get { return false; } }

        public void Connect() { throw new NotImplementedException("AMQP queue"); }
        public void Disconnect() { }
        public void Publish(string topic, string message) { throw new NotImplementedException("AMQP queue"); }
        public void Subscribe(string topic, Action<dynamic> handler) { throw new NotImplementedException("AMQP queue"); }
    }
}
