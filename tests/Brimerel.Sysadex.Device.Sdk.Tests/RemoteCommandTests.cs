/*
 * Drives the cloud-to-device direction. The cloud either writes a command into the device shadow
 * or answers a scanned link code; the SDK then raises a typed event for it, acknowledges it and
 * clears it from the shadow. The events arrive on the client's receiving thread, so tests collect
 * them in lists and poll instead of awaiting them. Two checks recur: the Command helper waits
 * until the shadow is cleared, and Acknowledged looks for the result message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Sysadex.Device.Sdk.Client;
using Brimerel.Sysadex.Device.Sdk.Model;
using Brimerel.Sysadex.Device.Sdk.Util;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brimerel.Sysadex.Device.Sdk.Tests.CloudFixture;

namespace Brimerel.Sysadex.Device.Sdk.Tests
{
    /// <summary>
    /// The cloud reaching the device: the QR-code link and remote commands set in the shadow.
    /// </summary>
    public class RemoteCommandTests
    {
        /// <summary>
        /// Sends the command as the app does, waits until the device has cleared it, and checks that
        /// it is gone from the shadow.
        /// </summary>
        private static async Task Command(DeviceMqttClient device, string deviceId, string json)
        {
            // A shadow update from the device is what the wait below takes as the clearing step.
            // The number of such messages seen before sending is therefore the baseline it
            // compares against.
            var shadowUpdate = "$aws/things/" + deviceId + "/shadow/update";
            var updates = Cloud.Received.Count(m => m.Topic == shadowUpdate);
            await Cloud.CommandAsync(deviceId, json);
            // Waits for at least one new shadow update, then reads the shadow back to confirm
            // desired.command is null.
            WaitFor(() => Cloud.Received.Count(m => m.Topic == shadowUpdate) > updates);
            Assert.Null((await device.GetShadow()).Entity.state.desired.command);
        }

        /// <summary>
        /// Returns true when the cloud has recorded any message on
        /// sysadex/LsmsMassSpec/&lt;deviceId&gt;/command/&lt;executionId&gt;/result. It checks once
        /// and does not wait.
        /// </summary>
        private static bool Acknowledged(string deviceId, string executionId) =>
            Cloud.Received.Any(m => m.Topic == "sysadex/LsmsMassSpec/" + deviceId + "/command/" + executionId + "/result");

        [Fact]
        public async Task AScannedLinkCodeRaisesRemoteLinkUserEventAndIsAcknowledged()
        {
            var device = Connect(NewDeviceId());
            var linked = new List<RemoteLinkUserEventArgs>();
            var errors = new List<Exception>();
            device.RemoteLinkUserEvent += (_, e) => linked.Add(e);
            device.IotError += (_, e) => errors.Add(e);

            // The cloud issues a six-character code made of capital letters and digits.
            var linkCode = await device.GenerateQrLinkCode();
            Assert.Matches("^[A-Z0-9]{6}$", linkCode.Entity.linkCode);
            // The subscription is made before the scan, so the link result the scan produces can
            // reach the device.
            await device.SubscribeToLinkUserResponse(linkCode);
            // A code links only once: the first scan succeeds and the second returns false, so
            // exactly one event is expected.
            Assert.True(await Cloud.ScanAsync(linkCode.Entity.linkCode, "mi.no"));
            Assert.False(await Cloud.ScanAsync(linkCode.Entity.linkCode, "mi.no"));

            // The event comes from the receiving thread, so the test polls for it.
            WaitFor(() => linked.Count == 1);
            Assert.NotNull(linked[0].LinkedUserPrincipalId);
            // The names come from the username split at the dot: mi.no gives friendly name mi and
            // family name no. As the device's first user, the role is admin, and
            // CommandInvokedFromSubscribe is true for a link that arrives this way.
            Assert.Equal(("admin", "mi", "no", true), (linked[0].UserRole, linked[0].FriendlyName, linked[0].FamilyName, linked[0].CommandInvokedFromSubscribe));
            // The acknowledgement topic is built from the code's response topic. With code ABC123,
            // a topic ending in /linkcode becomes one ending in /linkuser/ABC123/acknowledge.
            Assert.Contains("\"status\":\"SUCCESS\"", ReceivedOn(linkCode.ResponseTopic.Replace("/linkcode", "/linkuser/" + linkCode.Entity.linkCode + "/acknowledge")));
            Assert.Empty(errors);

            // A failed code response passed in here must raise exactly one IotCommandException on
            // IotError.
            await device.SubscribeToLinkUserResponse(new IotMessageResponse<LinkCodeResponse>
            {
                Status = IotMsgStatus.Error,
                ErrorMessage = new IotErrorMessage { errorCode = "EXPIRED", errorMessage = "expired" }
            });
            Assert.IsType<IotCommandException>(Assert.Single(errors));
            device.DisconnectClient();
        }

        [Fact]
        public async Task CommandsAreDispatchedByKeyAcknowledgedAndCleared()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            var renamed = new List<RemoteRenameDeviceEventArgs>();
            var linked = new List<RemoteLinkUserEventArgs>();
            var roles = new List<RemoteModifyUserRoleEventArgs>();
            var others = new List<IotRemoteCommandEventArgs>();
            device.RemoteRenameDeviceEvent += (_, e) => renamed.Add(e);
            device.RemoteLinkUserEvent += (_, e) => linked.Add(e);
            device.RemoteModifyUserRoleEvent += (_, e) => roles.Add(e);
            device.RemoteCommandEvent += (_, e) => others.Add(e);

            // modifyDeviceName carries the executor's principalId at the top level and the new
            // name under parameters.name.
            await Command(device, deviceId, "{\"key\":\"modifyDeviceName\",\"executionId\":\"x1\",\"principalId\":\"adm\",\"parameters\":{\"name\":\"Bench 9\"}}");
            Assert.Equal(("Bench 9", "adm"), (Assert.Single(renamed).NewDeviceName, renamed[0].ExexcutorPrincipalId));
            Assert.True(Acknowledged(deviceId, "x1"));

            // USER_LINKED takes every user field from parameters, principalId included.
            await Command(device, deviceId, "{\"key\":\"USER_LINKED\",\"executionId\":\"x2\",\"parameters\":{\"principalId\":\"u7\",\"userRole\":\"user\",\"familyName\":\"Ro\",\"friendlyName\":\"Ka\"}}");
            Assert.Equal(("u7", "user", "Ro", "Ka"), (Assert.Single(linked).LinkedUserPrincipalId, linked[0].UserRole, linked[0].FamilyName, linked[0].FriendlyName));
            Assert.True(Acknowledged(deviceId, "x2"));

            // modifyUserRole reads affectedUserPrincipalId and newRole from parameters, and the
            // executor from the top-level principalId.
            await Command(device, deviceId, "{\"key\":\"modifyUserRole\",\"executionId\":\"x3\",\"principalId\":\"adm\",\"parameters\":{\"affectedUserPrincipalId\":\"u7\",\"newRole\":\"admin\"}}");
            Assert.Equal(("u7", "admin", "adm"), (Assert.Single(roles).UserPrincipalId, roles[0].NewRole, roles[0].ExexcutorPrincipalId));
            Assert.True(Acknowledged(deviceId, "x3"));

            // A key with no dedicated event goes to RemoteCommandEvent with its type and
            // parameters. This command has no executionId, yet the event carries one, and the
            // result message is sent under it.
            await Command(device, deviceId, "{\"key\":\"calibrate\",\"type\":\"maintenance\",\"parameters\":{\"mode\":\"full\"}}");
            var other = Assert.Single(others);
            Assert.Equal(("calibrate", "maintenance", "full"), (other.Key, other.Type, other.Parameters["mode"]));
            // The event's timestamp must lie within a minute of now once both are in UTC.
            Assert.True(DateTime.UtcNow - other.Timestamp.ToUniversalTime() < TimeSpan.FromMinutes(1));
            Assert.True(Acknowledged(deviceId, other.ExecutionId));
            device.DisconnectClient();
        }

        [Fact]
        public async Task UnlinkUserCommandDeletesTheUsersCertificate()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            var p = (await Link(device, "ne.ol")).Entity.principalId;
            var unlinked = new List<RemoteUnlinkUserEventArgs>();
            device.RemoteUnlinkUserEvent += (_, e) => unlinked.Add(e);

            // unlinkUser names the user to remove under parameters.principalId.
            await Command(device, deviceId, "{\"key\":\"unlinkUser\",\"executionId\":\"u1\",\"parameters\":{\"principalId\":\"" + p + "\"}}");

            Assert.Equal(p, Assert.Single(unlinked).UnlinkedUserPrincipalId);
            // UserPemCert returns an empty string once the user's certificate file is gone.
            Assert.Equal("", CertificateFilePathHelper.Instance.UserPemCert(p));
            Assert.True(Acknowledged(deviceId, "u1"));
            device.DisconnectClient();
        }

        [Fact]
        public async Task LinkUserCommandLinksByAuthTokenOrSendsANegativeAcknowledgement()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            var linked = new List<RemoteLinkUserEventArgs>();
            var errors = new List<Exception>();
            device.RemoteLinkUserEvent += (_, e) => linked.Add(e);
            device.IotError += (_, e) => errors.Add(e);

            // The auth token pa.qu gives friendly name pa, the part before the dot, and the link
            // saves a certificate for the new principal.
            await Command(device, deviceId, "{\"key\":\"LINK_USER\",\"executionId\":\"l1\",\"parameters\":{\"authToken\":\"pa.qu\"}}");
            var p = Assert.Single(linked).LinkedUserPrincipalId;
            Assert.Equal("pa", linked[0].FriendlyName);
            Assert.NotEqual("", CertificateFilePathHelper.Instance.UserPemCert(p));
            Assert.True(Acknowledged(deviceId, "l1"));
            Assert.Empty(errors);

            // An empty auth token fails the link. The test expects no new link event, an
            // IotRemoteCommandException naming the key and execution id, a negative
            // acknowledgement, and no command result message.
            await Command(device, deviceId, "{\"key\":\"LINK_USER\",\"executionId\":\"l2\",\"parameters\":{\"authToken\":\"\"}}");
            Assert.Single(linked);
            var failure = Assert.IsType<IotRemoteCommandException>(errors.Last());
            Assert.Equal(("LINK_USER", "l2"), (failure.Key, failure.ExecutionId));
            // The link code used for the negative acknowledgement is read from the body the device
            // sent on linkuserwithauthtoken.
            var linkCode = (string)JObject.Parse(ReceivedOn("sysadex/LsmsMassSpec/" + deviceId + "/linkuserwithauthtoken"))["linkCode"];
            Assert.Contains("\"status\":\"ERROR\"", ReceivedOn("sysadex/LsmsMassSpec/" + deviceId + "/linkuser/" + linkCode + "/acknowledge"));
            // This failure is reported only on the link acknowledgement, unlike selfTest below,
            // whose failure goes to the command result topic.
            Assert.False(Acknowledged(deviceId, "l2"));
            device.DisconnectClient();
        }

        [Fact]
        public async Task ACommandWithoutParametersFailsIsAcknowledgedAsFailedAndCleared()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            var errors = new List<Exception>();
            device.IotError += (_, e) => errors.Add(e);

            // selfTest has no parameters, and that alone makes it fail.
            await Command(device, deviceId, "{\"key\":\"selfTest\",\"executionId\":\"f1\"}");

            var failure = Assert.IsType<IotRemoteCommandException>(Assert.Single(errors));
            Assert.Equal(("selfTest", "f1"), (failure.Key, failure.ExecutionId));
            // A failed command is still acknowledged, with status failed, and the Command helper
            // has already checked that it was cleared.
            Assert.Contains("\"status\":\"failed\"", ReceivedOn("sysadex/LsmsMassSpec/" + deviceId + "/command/f1/result"));
            device.DisconnectClient();
        }

        [Fact]
        public async Task DisconnectDeviceCommandDeletesEveryCertificateFile()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            var disconnected = new List<RemoteDisconnectDeviceEventArgs>();
            device.RemoteDisconnectDeviceEvent += (_, e) => disconnected.Add(e);

            // disconnectDevice takes only the executor's principalId.
            await Command(device, deviceId, "{\"key\":\"disconnectDevice\",\"executionId\":\"d1\",\"principalId\":\"adm\"}");

            Assert.Equal("adm", Assert.Single(disconnected).ExexcutorPrincipalId);
            // As with ResetDevice, every file in the certificate folder is removed.
            Assert.Empty(Directory.GetFiles(CertificateFilePathHelper.Instance.CertificatesPath));
            Assert.True(Acknowledged(deviceId, "d1"));
            device.DisconnectClient();
        }

        [Fact]
        public async Task ACommandLeftWhileOfflineRunsAfterSubscribeToOfflineComands()
        {
            var deviceId = NewDeviceId();
            Cloud.Provision(deviceId);
            // The command is set before the device connects, and the test then relies on
            // SubscribeToOfflineComands to pick it up.
            await Cloud.CommandAsync(deviceId, "{\"key\":\"modifyDeviceName\",\"executionId\":\"o1\",\"parameters\":{\"name\":\"Late\"}}");
            var device = Connect(deviceId);
            var renamed = new List<RemoteRenameDeviceEventArgs>();
            device.RemoteRenameDeviceEvent += (_, e) => renamed.Add(e);

            // The call returns true, and the pending command then runs without blocking the
            // caller, so the acknowledgement is polled for.
            Assert.True(device.SubscribeToOfflineComands());

            WaitFor(() => Acknowledged(deviceId, "o1"));
            // The rename fires exactly once, with the name taken from parameters.name.
            Assert.Equal("Late", Assert.Single(renamed).NewDeviceName);
            device.DisconnectClient();
        }
    }
}
