/*
 * Opens one RabbitMQ connection from the ConfigManager settings and sets up four channels on it,
 * one for reading this program's queue and three for publishing. Each channel declares the shared
 * exchange and binds its own queue with its routing key, so Publish with that key reaches that
 * queue. The constructor blocks until a connection succeeds, and CloseRabbitConnection ends it.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using System;
using System.Text;

namespace SyncExcel.Core
{
    class RabbitManager
    {
        private ConfigManager cm;

        public IModel readChannelSyncExcel;
        public IModel publishChannelIntegration;
        public IModel publishChannelSyncProxy;
        public IModel publishChannelLogPuller;
        private IConnection connection;
        public EventingBasicConsumer consumerSyncExcel;

        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;

            cm.logger.Log("INFO", "Open Rabbit Connection");
            // RabbitConfigConnection returns null only when the broker is unreachable, so this
            // loop retries at once and without limit until the broker answers. Any other
            // connection error throws out of the constructor.
            while (connection == null)
            {
                connection = RabbitConfigConnection();
            }
            
            readChannelSyncExcel = connection.CreateModel();
            publishChannelSyncProxy = connection.CreateModel();
            publishChannelIntegration = connection.CreateModel();
            publishChannelLogPuller = connection.CreateModel();

            RabbitConfigChannel(readChannelSyncExcel, cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCEXCEL_QUEUE_NAME, cm.MQ_SYNCEXCEL_ROUTING_KEY);
            RabbitConfigChannel(publishChannelIntegration, cm.MQ_EXCHANGE_NAME, cm.MQ_INTEGRATION_QUEUE_NAME, cm.MQ_INTEGRATION_ROUTING_KEY);
            RabbitConfigChannel(publishChannelSyncProxy, cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCPROXY_QUEUE_NAME, cm.MQ_SYNCPROXY_ROUTING_KEY);
            RabbitConfigChannel(publishChannelLogPuller, cm.MQ_EXCHANGE_NAME, cm.MQ_LOGPULLER_QUEUE_NAME, cm.MQ_LOGPULLER_ROUTING_KEY);
            
            // The consumer is tied to the read channel but gets no deliveries until it is passed
            // to BasicConsume on that channel.
            consumerSyncExcel = new EventingBasicConsumer(readChannelSyncExcel);
        }

        public IConnection RabbitConfigConnection()
        {
            cm.logger.Log("DEBUG", "RabbitConfigConnection start");
            try
            {
                var factory = new ConnectionFactory();
                // LOCAL sets each connection field separately, while REMOTE puts the same values
                // into one amqps URI. With any other value the factory keeps the library defaults.
                if (cm.MQ_AUTH_TYPE == "LOCAL")
                {
                    factory.UserName = cm.MQ_USERNAME;
                    factory.Password = cm.MQ_PASSWORD;
                    factory.VirtualHost = cm.MQ_VIRTUALHOST;
                    factory.HostName = cm.MQ_HOSTNAME;
                    // A null or non-numeric MQ_PORT throws here and is handled by the general
                    // catch below.
                    factory.Port = int.Parse(cm.MQ_PORT);
                }
                else if (cm.MQ_AUTH_TYPE == "REMOTE")
                {
                    factory.Uri = new Uri("amqps://" + cm.MQ_USERNAME + ":" + cm.MQ_PASSWORD + "@" + cm.MQ_HOSTNAME + ":" + cm.MQ_PORT + "/");
                }
                IConnection connectionR = factory.CreateConnection();
                cm.logger.Log("DEBUG", "RabbitMQ CONNECTION initialized");
                return connectionR;
            }
            catch (BrokerUnreachableException e)
            {
                cm.logger.Log("ERROR", "RabbitMQ connection BrokerUnreachableException: " + e);
                return null;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "RabbitMQ connection config : " + e);
                // The original exception is only logged; callers receive a plain Exception without
                // its message.
                throw new Exception();
            }
        }

        void RabbitConfigChannel(IModel channel, string exchangeName, string queueName, string routingKey)
        {
            cm.logger.Log("DEBUG", "RabbitConfigChannel start");
            try
            {
                // Declares a durable direct exchange and a durable, non-exclusive, non-auto-delete
                // queue. Redeclaring with the same arguments succeeds, so this runs on every
                // start, and all four calls share one exchange.
                channel.ExchangeDeclare(exchangeName, "direct", true, false, null);
                channel.QueueDeclare(queueName, true, false, false, null);
                channel.QueueBind(queueName, exchangeName, routingKey);
                cm.logger.Log("DEBUG", "RabbitMQ CHANNEL initialized");
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "RabbitMQ channel config : " + e);
                throw new Exception();
            }
        }

        public void Publish(string message, string routingKey, IModel channel)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            // A direct exchange delivers only to queues bound with exactly this routing key.
            // Passing null sets no message properties.
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, messageBytes);
        }

        public void CloseRabbitConnection()
        {
            try
            {
                // Closing the connection also closes its four channels; errors are logged, not
                // rethrown.
                connection.Close();
                cm.logger.Log("DEBUG", "RabbitMQ connection Close");
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "RabbitMQ close reader: " + e);
            }
        }
    }
}
