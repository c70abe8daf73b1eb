// Stands in for the Sysadex cloud, which can't be had here: AWS IoT's MQTT broker with the device
// shadows, and the device-management, storage and firmware services behind it. It runs an MQTTnet broker
// over TLS that takes only clients whose certificate its own CA signed, provisions devices with
// certificates from that CA, and answers each request from what it holds. Sign-in is a stand-in
// too: any non-empty password passes, and an auth token names its user.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Sysadex.CloudStandIn
{
    public partial class Cloud
    {
        private const string CloudClientId = "cloud";
        private readonly object _lock = new object();
        private readonly string _certificatesPath;
        private readonly X509Certificate2 _ca;
        private readonly JObject _firmware;
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        // link code -> id of the device that asked for it
        private readonly Dictionary<string, string> _linkCodes = new Dictionary<string, string>();
        // user name -> principal id
        private readonly Dictionary<string, string> _principalIds = new Dictionary<string, string>();
        private MqttServer _server;

        /// <summary>
        /// Every message the cloud received, in order.
        /// </summary>
        public ConcurrentQueue<(string Topic, string Body)> Received { get; } = new ConcurrentQueue<(string Topic, string Body)>();

        public MqttServer Server => _server;

        private class Device
        {
            public Device(string id)
            {
                Id = id;
                Reported = new JObject { ["deviceId"] = id, ["linkedUser"] = new JObject() };
            }

            public string Id { get; }
            public string Type { get; set; }
            public JObject Desired { get; } = new JObject();
            public JObject Reported { get; }
            public int Version { get; set; }
            public JObject LinkedUsers => (JObject)Reported["linkedUser"];
            public string Topic => "sysadex/" + Type + "/" + Id + "/";
        }

        private class CloudError : Exception
        {
            public CloudError(string code, string description)
                : base(new JObject { ["errorCode"] = code, ["errorDescription"] = description }.ToString(Formatting.None))
            {
            }
        }

        /// <summary>
        /// Keeps its CA in folder, so that a restart keeps earlier certificates valid, and writes the
        /// devices' certificates to folder/Certificates.
        /// </summary>
        public Cloud(string folder)
        {
            Directory.CreateDirectory(folder);
            _certificatesPath = Path.Combine(folder, "Certificates");
            var caCert = Path.Combine(folder, "cloud-ca.pem");
            var caKey = Path.Combine(folder, "cloud-ca.key");
            if (!File.Exists(caCert))
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=Cloud stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                File.WriteAllText(caCert, ca.ExportCertificatePem());
                File.WriteAllText(caKey, key.ExportRSAPrivateKeyPem());
            }
            _ca = X509Certificate2.CreateFromPemFile(caCert, caKey);
            _firmware = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "firmware.json")));
        }

        /// <summary>
        /// Writes the CA as aws-root.pem and a new certificate and PKCS#1 key for the device, and
        /// gives the device a shadow the first time.
        /// </summary>
        public void Provision(string deviceId)
        {
            Directory.CreateDirectory(_certificatesPath);
            File.WriteAllText(Path.Combine(_certificatesPath, "aws-root.pem"), _ca.ExportCertificatePem());
            var certificate = NewCertificate(deviceId);
            File.WriteAllText(Path.Combine(_certificatesPath, "device_" + deviceId + ".pem.cer"), (string)certificate["certificate"]);
            File.WriteAllText(Path.Combine(_certificatesPath, "device_" + deviceId + ".pem.prikey"), (string)certificate["privateKey"]);
            lock (_lock)
            {
                if (!_devices.ContainsKey(deviceId))
                {
                    _devices[deviceId] = new Device(deviceId);
                }
            }
        }

        /// <summary>
        /// Listens with TLS on 127.0.0.1:port, with a broker certificate for localhost and 127.0.0.1.
        /// </summary>
        public async Task StartAsync(int port)
        {
            var key = RSA.Create(2048);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            var brokerCertificate = Issue("localhost", key, names.Build()).CopyWithPrivateKey(key);

            // Once a client has connected, it may publish and subscribe on any topic in this stub.
            // AWS IoT instead checks each action against the policies attached to the client's
            // certificate.
            var options = new MqttServerOptionsBuilder()
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
                .WithEncryptedEndpointBoundIPV6Address(IPAddress.None)
                .WithEncryptedEndpointPort(port)
                .WithEncryptionCertificate(brokerCertificate)
                .WithClientCertificate(SignedByCa, false)
                .Build();
            _server = new MqttServerFactory().CreateMqttServer(options);
            _server.InterceptingPublishAsync += OnPublishAsync;
            await _server.StartAsync();
        }

        public Task StopAsync() => _server.StopAsync(new MqttServerStopOptions());

        /// <summary>
        /// A user links through the app with the code that the device shows: false when no device
        /// asked for that code.
        /// </summary>
        public async Task<bool> ScanAsync(string linkCode, string name)
        {
            (string Topic, string Body) reply;
            lock (_lock)
            {
                if (!_linkCodes.TryGetValue(linkCode, out var deviceId))
                {
                    return false;
                }
                var device = _devices[deviceId];
                reply = (device.Topic + "linkuser/" + linkCode, JsonConvert.SerializeObject(Link(device, linkCode, name)));
            }
            await SendAsync(reply.Topic, reply.Body);
            return true;
        }

        /// <summary>
        /// The app sends a remote command: it is set as desired.command in the device's shadow.
        /// </summary>
        public async Task CommandAsync(string deviceId, string json)
        {
            var command = Parse(json);
            command["executionId"] ??= Guid.NewGuid().ToString();
            command["timestamp"] ??= DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var update = new JObject { ["state"] = new JObject { ["desired"] = new JObject { ["command"] = command } } };
            List<(string Topic, string Body)> replies;
            lock (_lock)
            {
                replies = UpdateShadow(_devices[deviceId], update);
            }
            foreach (var reply in replies)
            {
                await SendAsync(reply.Topic, reply.Body);
            }
        }

        private async Task OnPublishAsync(InterceptingPublishEventArgs e)
        {
            if (e.ClientId == CloudClientId)
            {
                return;
            }
            var topic = e.ApplicationMessage.Topic;
            var body = e.ApplicationMessage.ConvertPayloadToString() ?? "";
            Console.WriteLine("<- " + topic + " " + body);
            Received.Enqueue((topic, body));

            List<(string Topic, string Body)> replies;
            lock (_lock)
            {
                replies = Answer(topic, body);
            }
            foreach (var reply in replies)
            {
                await SendAsync(reply.Topic, reply.Body);
            }
        }

        private Task SendAsync(string topic, string body)
        {
            var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(body).Build();
            return _server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = CloudClientId });
        }

        private List<(string Topic, string Body)> Answer(string topic, string body)
        {
            var path = topic.Split('/');
            // Only classic shadow get and update are answered here. A delete, a named shadow, or a
            // thing with no shadow gets no reply at all. AWS IoT would answer delete/accepted,
            // serve the named shadow, and send get/rejected with a 404 error for a missing shadow.
            if (path is ["$aws", "things", var thing, "shadow", var verb] && _devices.TryGetValue(thing, out var shadowDevice))
            {
                return verb == "get"
                    ? new List<(string, string)> { (topic + "/accepted", ShadowDocument(shadowDevice)) }
                    : verb == "update" ? UpdateShadow(shadowDevice, Parse(body)) : new List<(string, string)>();
            }
            if (path.Length < 4 || path[0] != "sysadex" || !_devices.TryGetValue(path[2], out var device))
            {
                return new List<(string, string)>();
            }
            device.Type = path[1];
            var request = body.StartsWith("{") ? Parse(body) : new JObject();
            var route = Route(device, path[3..], request);
            if (route == null)
            {
                return new List<(string, string)>();
            }
            string answer;
            try
            {
                var result = route.Value.Answer();
                answer = result as string ?? JsonConvert.SerializeObject(result);
            }
            catch (CloudError error)
            {
                answer = error.Message;
            }
            return new List<(string, string)> { (device.Topic + route.Value.ReplyAction, answer) };
        }

        /// <summary>
        /// The reply topic of a request, under the device's topic, and what computes its reply; null
        /// for a request that gets no reply.
        /// </summary>
        private (string ReplyAction, Func<object> Answer)? Route(Device device, string[] action, JObject request) => action switch
        {
            ["getlinkcode"] => ("linkcode", () => NewLinkCode(device)),
            ["linkuser"] => ("linkuser/" + request["linkCode"], () => string.IsNullOrEmpty((string)request["password"])
                ? throw new CloudError("INVALID_CREDENTIALS", "A user name and a password are needed")
                : Link(device, (string)request["linkCode"], (string)request["username"])),
            ["linkuserwithauthtoken"] => ("linkuser/" + request["linkCode"], () => string.IsNullOrEmpty((string)request["authToken"])
                ? throw new CloudError("INVALID_TOKEN", "An auth token is needed")
                : Link(device, (string)request["linkCode"], (string)request["authToken"])),
            ["getlatestfirmwareinfo"] => ("latestfirmware", () => Firmware(device)),
            ["user", var p, "unlink"] => ($"user/{p}/unlink/status", () => Unlink(device, p)),
            ["user", var p, "updatedevicename"] => ($"user/{p}/updatedevicename/status", () => Rename(device, request)),
            ["user", var p, "modifyuserrole"] => ($"user/{p}/modifyuserrole/{request["requestId"]}", () => ModifyRole(device, request)),
            ["user", var p, "updatepin"] => ($"user/{p}/updatepin/{request["requestId"]}", () => UpdatePin(device, p, request)),
            ["user", var p, "devicereset"] => ($"user/{p}/deviceresetstatus", () => Reset(device)),
            _ => StorageRoute(device, action, request)
        };

        private object NewLinkCode(Device device)
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6);
            _linkCodes[code] = device.Id;
            return new { linkCode = code, expiresIn = 600, qrCodeImageLink = "https://link.cloud.invalid/qr/" + code + ".png" };
        }

        /// <summary>
        /// Links the named user with a code that this device asked for; the device's first user is
        /// its admin.
        /// </summary>
        private object Link(Device device, string linkCode, string name)
        {
            if (linkCode == null || !_linkCodes.TryGetValue(linkCode, out var deviceId) || deviceId != device.Id)
            {
                throw new CloudError("INVALID_LINK_CODE", "Unknown link code " + linkCode);
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new CloudError("INVALID_CREDENTIALS", "A user name and a password are needed");
            }
            _linkCodes.Remove(linkCode);
            if (!_principalIds.TryGetValue(name, out var principalId))
            {
                _principalIds[name] = principalId = Guid.NewGuid().ToString();
            }
            var role = (string)device.LinkedUsers[principalId]?["role"] ?? (device.LinkedUsers.HasValues ? "user" : "admin");
            var pin = RandomNumberGenerator.GetInt32(1000, 10000);
            device.LinkedUsers[principalId] = new JObject { ["pin"] = pin, ["role"] = role, ["linked"] = true };
            var names = name.Split('@')[0].Split('.', ' ', '_');
            return new
            {
                principalId,
                userPin = pin.ToString(CultureInfo.InvariantCulture),
                userRole = role,
                friendlyName = names[0],
                familyName = names.Length > 1 ? names[^1] : "",
                expiresIn = 3600,
                certificateMetadata = NewCertificate(principalId)
            };
        }

        private object Unlink(Device device, string principalId)
        {
            if (!device.LinkedUsers.Remove(principalId))
            {
                throw new CloudError("NOT_LINKED", principalId + " is not linked to " + device.Id);
            }
            return "SUCCESS";
        }

        private object Rename(Device device, JObject request)
        {
            var name = (string)request["deviceName"];
            if (string.IsNullOrEmpty(name))
            {
                throw new CloudError("INVALID_NAME", "A device name is needed");
            }
            device.Reported["deviceName"] = name;
            return new { status = "SUCCESS" };
        }

        private object ModifyRole(Device device, JObject request)
        {
            var affectedPrincipalId = (string)request["affectedPrincipalId"];
            var role = (string)request["role"];
            LinkedUser(device, affectedPrincipalId)["role"] = role;
            return new { role, affectedPrincipalId };
        }

        private object UpdatePin(Device device, string principalId, JObject request)
        {
            var user = LinkedUser(device, principalId);
            if (!int.TryParse((string)request["newPin"], NumberStyles.None, CultureInfo.InvariantCulture, out var pin))
            {
                throw new CloudError("INVALID_PIN", "A pin is digits only");
            }
            user["pin"] = pin;
            return "SUCCESS";
        }

        private object Reset(Device device)
        {
            device.Reported["linkedUser"] = new JObject();
            return new { status = "SUCCESS" };
        }

        private object Firmware(Device device)
        {
            if (!(_firmware[device.Type] is JObject entry))
            {
                throw new CloudError("NO_FIRMWARE", "No firmware for device type " + device.Type);
            }
            var reply = (JObject)entry.DeepClone();
            reply["deviceType"] = device.Type;
            return reply;
        }

        private static JObject LinkedUser(Device device, string principalId) =>
            device.LinkedUsers[principalId ?? ""] as JObject
                ?? throw new CloudError("NOT_LINKED", principalId + " is not linked to " + device.Id);

        private string ShadowDocument(Device device)
        {
            var state = new JObject { ["desired"] = device.Desired.DeepClone(), ["reported"] = device.Reported.DeepClone() };
            var delta = Delta(device, device.Desired.Properties().Select(p => p.Name));
            if (delta.HasValues)
            {
                state["delta"] = delta;
            }
            // The metadata here is always an empty object, no timestamp is added, and a request's
            // clientToken is not echoed. AWS IoT puts each field's update time under metadata and
            // includes a timestamp.
            return new JObject { ["state"] = state, ["metadata"] = new JObject(), ["version"] = device.Version }.ToString(Formatting.None);
        }

        /// <summary>
        /// Merges the update into the shadow, a null value deleting its key; the delta holds the
        /// desired keys of this update whose values differ from reported, and goes out only when
        /// there are any.
        /// </summary>
        private List<(string Topic, string Body)> UpdateShadow(Device device, JObject update)
        {
            // Any version given in the update is ignored, so every update is accepted. AWS IoT
            // rejects an update whose version differs from the shadow's with a 409 error. This
            // stub also publishes no update/documents message.
            var state = (JObject)update["state"];
            var desired = state["desired"] as JObject;
            if (desired != null)
            {
                Merge(device.Desired, desired);
            }
            if (state["reported"] is JObject reported)
            {
                Merge(device.Reported, reported);
            }
            device.Version++;
            var topic = "$aws/things/" + device.Id + "/shadow/update/";
            var replies = new List<(string, string)>
            {
                (topic + "accepted", new JObject { ["state"] = state, ["version"] = device.Version }.ToString(Formatting.None))
            };
            var delta = Delta(device, desired?.Properties().Select(p => p.Name) ?? Enumerable.Empty<string>());
            if (delta.HasValues)
            {
                // Like the accepted reply, this delta message has no metadata or timestamp, unlike
                // the one from AWS IoT.
                replies.Add((topic + "delta", new JObject { ["state"] = delta, ["version"] = device.Version }.ToString(Formatting.None)));
            }
            return replies;
        }

        private static JObject Delta(Device device, IEnumerable<string> keys)
        {
            var delta = new JObject();
            foreach (var key in keys.ToList())
            {
                var value = device.Desired[key];
                if (value != null && !JToken.DeepEquals(value, device.Reported[key]))
                {
                    delta[key] = value.DeepClone();
                }
            }
            return delta;
        }

        /// <summary>
        /// Parses a message, its dates kept as the strings that were sent.
        /// </summary>
        private static JObject Parse(string json) =>
            JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        private static void Merge(JObject target, JObject update)
        {
            foreach (var property in update.Properties())
            {
                if (property.Value.Type == JTokenType.Null)
                {
                    target.Remove(property.Name);
                }
                else if (property.Value is JObject inner && target[property.Name] is JObject existing)
                {
                    Merge(existing, inner);
                }
                else
                {
                    target[property.Name] = property.Value.DeepClone();
                }
            }
        }

        /// <summary>
        /// A new key pair and a certificate for it, issued now by the CA, as PEM.
        /// </summary>
        private JObject NewCertificate(string subject)
        {
            using var key = RSA.Create(2048);
            using var certificate = Issue(subject, key);
            return new JObject
            {
                ["certificateId"] = certificate.Thumbprint,
                ["certificate"] = certificate.ExportCertificatePem(),
                ["privateKey"] = key.ExportRSAPrivateKeyPem(),
                ["publicKey"] = key.ExportSubjectPublicKeyInfoPem()
            };
        }

        private X509Certificate2 Issue(string subject, RSA key, X509Extension extension = null)
        {
            var request = new CertificateRequest("CN=" + subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (extension != null)
            {
                request.CertificateExtensions.Add(extension);
            }
            var serialNumber = RandomNumberGenerator.GetBytes(16);
            serialNumber[0] &= 0x7F;
            return request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serialNumber);
        }

        /// <summary>
        /// Any client certificate that chains to this CA passes, and revocation is not checked. AWS
        /// IoT also requires the certificate itself to be registered and active.
        /// </summary>
        private bool SignedByCa(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null)
            {
                return false;
            }
            using var ownChain = new X509Chain();
            ownChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            ownChain.ChainPolicy.CustomTrustStore.Add(_ca);
            ownChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return ownChain.Build(new X509Certificate2(certificate));
        }
    }
}
