using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Sysadex.CloudStandIn;
using Brimerel.Sysadex.Device.Sdk.Client;
using Brimerel.Sysadex.Device.Sdk.Initialize;
using Brimerel.Sysadex.Device.Sdk.Model;
using Brimerel.Sysadex.Device.Sdk.Util;
using Xunit;

// The SDK's settings are process-wide and some tests delete every certificate file, so tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.Sysadex.Device.Sdk.Tests
{
    /// <summary>
    /// One cloud stand-in per test process, on a free port, in the shared test folder.
    /// </summary>
    public static class CloudFixture
    {
        private static readonly Lazy<Cloud> _cloud = new Lazy<Cloud>(() =>
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var cloud = new Cloud(TestFolder.Root);
            cloud.StartAsync(port).GetAwaiter().GetResult();
            SysadexUrls.Initialize("localhost", port);
            return cloud;
        });

        public static Cloud Cloud => _cloud.Value;

        public static string NewDeviceId() => "dev-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Provisions the device (again), then connects a client for it.
        /// </summary>
        public static DeviceMqttClient Connect(string deviceId, string deviceType = "LsmsMassSpec")
        {
            Cloud.Provision(deviceId);
            return new DeviceMqttClient(new SimpleLoggerToConsole(), new DeviceIdAndType { DeviceId = deviceId, DeviceType = deviceType });
        }

        public static Task<IotMessageResponse<LinkUserResponse>> Link(DeviceMqttClient device, string username, string password = "pw") =>
            device.LinkUserAndSaveCert(new LinkUserRequestSM { username = username, password = password, deviceName = "Bench" });

        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The body of the latest message that the cloud received on topic, once there is one.
        /// </summary>
        public static string ReceivedOn(string topic)
        {
            WaitFor(() => Cloud.Received.Any(m => m.Topic == topic));
            return Cloud.Received.Last(m => m.Topic == topic).Body;
        }
    }
}
