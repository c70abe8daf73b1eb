// Stands in for the M2Mqtt library (uPLibrary.Networking.M2Mqtt), which no registry here serves.
// It holds only the members that the SDK calls, written from those calls, and hands the MQTT work
// to MQTTnet.
using System;
using System.Buffers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        TLSv1_2
    }

    /// <summary>
    /// A blocking MQTT client: each call returns once MQTTnet has done its work.
    /// </summary>
    public class MqttClient
    {
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
        private readonly MqttClientOptionsBuilder _options;

        /// <summary>
        /// Raised for each message received, on MQTTnet's receiving thread.
        /// </summary>
        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        /// <summary>
        /// With secure set, the client opens TLS 1.2 with clientCert and accepts the broker only
        /// when its certificate chains to caCert and names brokerHostName.
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert,
            X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            _options = new MqttClientOptionsBuilder().WithTcpServer(brokerHostName, brokerPort);
            if (secure)
            {
                _options.WithTlsOptions(o => o.UseTls()
                    .WithSslProtocols(SslProtocols.Tls12)
                    .WithClientCertificates(new[] { new X509Certificate2(clientCert) })
                    .WithCertificateValidationHandler(e => ChainsTo(e, caCert)));
            }
            _client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this,
                    new MqttMsgPublishEventArgs(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
        }

        public bool IsConnected => _client.IsConnected;

        public void Connect(string clientId)
        {
            _client.ConnectAsync(_options.WithClientId(clientId).Build()).GetAwaiter().GetResult();
        }

        public void Disconnect()
        {
            _client.DisconnectAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Publishes at most once; a null message goes out as an empty payload.
        /// </summary>
        public void Publish(string topic, byte[] message)
        {
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message ?? Array.Empty<byte>())
                .Build();
            _client.PublishAsync(applicationMessage).GetAwaiter().GetResult();
        }

        /// <summary>
        /// qosLevels[i] is the quality of service asked for topics[i].
        /// </summary>
        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (var i = 0; i < topics.Length; i++)
            {
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            }
            _client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
        }

        public void Unsubscribe(string[] topics)
        {
            var options = new MqttClientUnsubscribeOptionsBuilder();
            foreach (var topic in topics)
            {
                options.WithTopicFilter(topic);
            }
            _client.UnsubscribeAsync(options.Build()).GetAwaiter().GetResult();
        }

        private static bool ChainsTo(MqttClientCertificateValidationEventArgs e, X509Certificate caCert)
        {
            if (e.Certificate == null || e.SslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                return false;
            }
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(caCert));
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(new X509Certificate2(e.Certificate));
            }
        }
    }
}
