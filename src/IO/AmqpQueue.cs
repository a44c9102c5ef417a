using System;
using System.Collections.Generic;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

namespace Pulse.IO
{
    /// <summary>
    /// The message queue over an AMQP broker ("amqp://user:password@host:port/vhost"). Each topic
    /// is a fanout exchange; each subscription reads it through a queue of this client's own, so
    /// every subscriber on every server gets every message. Messages are UTF-8 text.
    /// </summary>
    public class AmqpQueue : IQueue
    {
        private readonly string _connectionString;
        private readonly string _clientId;
        private readonly HashSet<string> _declared = new HashSet<string>();
        private IConnection _connection;
        private IModel _channel;

        public AmqpQueue(string connectionString, string clientId, bool durable, bool autoDelete)
        {
            _connectionString = connectionString;
            _clientId = clientId;
            Durable = durable;
            AutoDelete = autoDelete;
        }

        public bool Durable { get; private set; }
        public bool AutoDelete { get; private set; }
        public bool IsConnected { get { return _connection != null && _connection.IsOpen; } }

        public void Connect()
        {
            try
            {
                _connection = new ConnectionFactory { Uri = new Uri(_connectionString) }.CreateConnection(_clientId);
                _channel = _connection.CreateModel();
            }
            catch (BrokerUnreachableException e)
            {
                throw new QueueConnectException(string.Format("The message broker at '{0}' can't be reached.", _connectionString), e);
            }
        }

        public void Disconnect()
        {
            if (_connection == null)
                return;
            _connection.Dispose();
            _connection = null;
            _channel = null;
            _declared.Clear();
        }

        private void declare(string topic)
        {
            if (_declared.Add(topic))
                _channel.ExchangeDeclare(topic, ExchangeType.Fanout, Durable, AutoDelete);
        }

        public void Publish(string topic, string message)
        {
            lock (_declared)
            {
                declare(topic);
                _channel.BasicPublish(topic, "", null, Encoding.UTF8.GetBytes(message ?? ""));
            }
        }

        public void Subscribe(string topic, Action<dynamic> handler)
        {
            lock (_declared)
            {
                declare(topic);
                var queue = _channel.QueueDeclare(_clientId + ":" + topic, Durable, true, true).QueueName;
                _channel.QueueBind(queue, topic, "");
                var consumer = new EventingBasicConsumer(_channel);
                consumer.Received += (sender, e) => handler(Encoding.UTF8.GetString(e.Body.ToArray()));
                _channel.BasicConsume(queue, true, consumer);
            }
        }
    }
}
