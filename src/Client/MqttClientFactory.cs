using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Brimerel.Sysadex.Device.Sdk.Model;
using Brimerel.Sysadex.Device.Sdk.Util;
using Brimerel.Sysadex.Device.Sdk.Client;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Newtonsoft.Json;


namespace Brimerel.Sysadex.Device.Sdk.Client
{
    /// <summary>
    /// Connect to MQTT
    /// </summary>
    public static class MqttClientFactory
    {
        /// <summary>
        /// Connect to MQTT from provided input parameters and return MQTT socket client.
        /// </summary>
        /// <param name="brokerAddress">url of broker (from CV)</param>
        /// <param name="brokerPort">port on broker (from CV)</param>
        /// <param name="caCert">Root CA Cert file.</param>
        /// <param name="clientCert">User cert returned in device pairing.</param>
        /// <param name="clientCertPriKey">User private key returned in device pairing.</param>
        /// <param name="connect">Connect the client before returning it.</param>
        /// <returns>Client socket or exception is MQTT connection fails.</returns>
        public static MqttClient GetClient(string brokerAddress, int brokerPort, string caCert, string clientCert,
            string clientCertPriKey, bool connect = true)
        {
            // Checked before any certificate is read, so a missing broker fails fast without
            // touching files.
            if (string.IsNullOrEmpty(brokerAddress))
                throw new ArgumentException("brokerAddress");

            // Zero and negative ports are rejected; ports above 65535 are not checked here.
            if (brokerPort <= 0)
                throw new ArgumentException("brokerPort");

            // Certificate format used to store a chain of certificates.
            X509Certificate caCertificate = X509Certificate.CreateFromSignedFile(caCert);

            // Used only to protect the converted client certificate within this call, so it never
            // leaves this method.
            string pfxPassword = "<pfx-password>";

            // Certificate byte[] is used to import what will be the tip of the chain : client cert.
            X509Certificate2 cert = CertificateConverter.ConvertPemtoX509Cert(clientCert, clientCertPriKey, pfxPassword);
            // TLS 1.2 is fixed, and the CA certificate is passed so the broker can be validated
            // against it rather than the machine store alone.
            var clientSocket = new MqttClient(brokerAddress, brokerPort, true, caCertificate, cert, MqttSslProtocols.TLSv1_2);

            // With connect set to false the caller must call Connect itself before publishing or
            // subscribing.
            if (connect)
            {
                // The client id keeps sixteen hex characters of a new GUID, so clients don't collide,
                // and stays within the 23 characters that every MQTT 3.1.1 broker takes.
                clientSocket.Connect($"client_{Guid.NewGuid().ToString("N").Substring(0, 16)}");
            }

            // The client has no reconnect logic here; the caller owns its lifetime and
            // disconnection.
            return clientSocket;
        }
    }
}
