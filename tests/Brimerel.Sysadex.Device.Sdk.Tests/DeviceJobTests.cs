/*
 * Exercises the device's request and report calls end to end. Each test makes a fresh device id,
 * provisions and connects it through CloudFixture, awaits an SDK call, and checks three things:
 * the reply's status, entity or error code, the messages the cloud recorded, and the certificate
 * files on disk. A refusal comes back as an Error status on the returned response, not as a thrown
 * exception, and where a test checks, the same failure also reaches IotError once. Every test ends
 * with DisconnectClient.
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
    /// The device's request jobs, through DeviceMqttClient against the cloud stand-in.
    /// </summary>
    public class DeviceJobTests
    {
        [Fact]
        public async Task InitializeInstanceConnectsPingsAndDisconnectsEveryClient()
        {
            var deviceId = NewDeviceId();
            Cloud.Provision(deviceId);
            // The baseline is taken before InitializeInstance, so the later check of clients + 2
            // counts only the clients this device has open by the time the quota request for
            // "someone" has run.
            var clients = (await Cloud.Server.GetClientsAsync()).Count;
            // InitializeInstance builds the shared DeviceMqttClient.Instance and connects it, so
            // IsConnected is already true without a Connect call.
            DeviceMqttClient.InitializeInstance(new SimpleLoggerToConsole(), new DeviceIdAndType { DeviceId = deviceId, DeviceType = DeviceTypes.LsmsMassSpec });
            var device = DeviceMqttClient.Instance;
            Assert.True(device.IsConnected);

            var ping = await device.Ping();
            // The ping reply topic is built from device type and id: type LsmsMassSpec and id
            // dev-1a2b3c4d give sysadex/LsmsMassSpec/dev-1a2b3c4d/ping.
            Assert.Equal("sysadex/LsmsMassSpec/" + deviceId + "/ping", ping.ResponseTopic);
            Assert.NotEqual(IotMsgStatus.Error, ping.Status);
            await device.GetUserStorageQuota("someone");
            // After a ping and a user-quota request, the broker must hold exactly two clients
            // above the baseline, no more and no fewer.
            Assert.Equal(clients + 2, (await Cloud.Server.GetClientsAsync()).Count);

            device.DisconnectClient();
            Assert.False(device.IsConnected);
            // The broker drops the closed clients on its own time, so the count is polled every 50
            // ms and the test fails after 15 s, rather than the count being checked once.
            WaitFor(() => Cloud.Server.GetClientsAsync().Result.Count == clients);
            // Reconnecting the same instance must give the same reply topic it had before the
            // disconnect.
            device.Connect();
            Assert.Equal(ping.ResponseTopic, (await device.Ping()).ResponseTopic);
            device.DisconnectClient();

            // With connect: false, the constructor leaves the client offline until Connect is
            // called.
            var later = new DeviceMqttClient(new SimpleLoggerToConsole(), new DeviceIdAndType { DeviceId = deviceId, DeviceType = DeviceTypes.LsmsMassSpec }, connect: false);
            Assert.False(later.IsConnected);
            later.Connect();
            Assert.Equal("sysadex/LsmsMassSpec/" + deviceId + "/ping", (await later.Ping()).ResponseTopic);
            later.DisconnectClient();
        }

        [Fact]
        public async Task LinkUserLinksAndLinkUserAndSaveCertWritesTheUsersFiles()
        {
            var device = Connect(NewDeviceId());
            // The first user linked to a fresh device is expected to be admin. The family name is
            // the part of the username after the dot: ana.lee gives lee.
            var first = await device.LinkUser(new LinkUserRequestSM { username = "ana.lee", password = "pw", deviceName = "Bench" });
            Assert.Equal("admin", first.Entity.userRole);
            Assert.Equal("lee", first.Entity.familyName);

            var second = await Link(device, "bo.ek");
            // Any later user gets the plain user role.
            Assert.Equal("user", second.Entity.userRole);
            var paths = CertificateFilePathHelper.Instance;
            // UserPemCert and UserPemCertPrivateKey return an empty string when the user has no
            // file, so a non-empty value means LinkUserAndSaveCert wrote both files.
            Assert.NotEqual("", paths.UserPemCert(second.Entity.principalId));
            Assert.NotEqual("", paths.UserPemCertPrivateKey(second.Entity.principalId));
            // The public key has no path helper, so its name is built by hand as
            // user_<principalId>.pem.pubkey in CertificatesPath.
            Assert.True(File.Exists(Path.Combine(paths.CertificatesPath, "user_" + second.Entity.principalId + ".pem.pubkey")));
            // After saving the certificate, the device acknowledges to the cloud on the response
            // topic plus /acknowledge, and that body must report SUCCESS.
            Assert.Contains("SUCCESS", ReceivedOn(second.ResponseTopic + "/acknowledge"));
            device.DisconnectClient();
        }

        [Fact]
        public async Task AnErrorReplyGivesStatusErrorAndRaisesIotError()
        {
            var device = Connect(NewDeviceId());
            var errors = new List<Exception>();
            device.IotError += (_, e) => errors.Add(e);

            // The empty password is what makes the cloud refuse the credentials.
            var response = await Link(device, "cy.ng", password: "");

            // The refusal carries the cloud's error code and message on the response, and the same
            // failure reaches IotError exactly once as an IotCommandException.
            Assert.Equal(IotMsgStatus.Error, response.Status);
            Assert.Equal("INVALID_CREDENTIALS", response.ErrorMessage.errorCode);
            Assert.NotEmpty(response.ErrorMessage.errorMessage);
            Assert.IsType<IotCommandException>(Assert.Single(errors));
            device.DisconnectClient();
        }

        [Fact]
        public async Task UnlinkUserClosesTheUsersClientOnlyOnSuccess()
        {
            var device = Connect(NewDeviceId());
            var linked = await Link(device, "di.ho");
            // The baseline is taken after linking but before the quota request for the linked
            // user.
            var clients = (await Cloud.Server.GetClientsAsync()).Count;
            Assert.NotNull((await device.GetUserStorageQuota(linked.Entity.principalId)).Entity);

            // A successful unlink replies with the bare body SUCCESS, and the broker's client
            // count then falls back to the baseline.
            var unlinked = await device.UnlinkUser(linked.Entity.principalId);
            Assert.Equal("SUCCESS", unlinked.Body);
            WaitFor(() => Cloud.Server.GetClientsAsync().Result.Count == clients);

            // Unlinking a principal that is no longer linked gives an Error status. The count then
            // sits one above the baseline, so this failed call leaves a client open where the
            // successful one did not.
            var unknown = await device.UnlinkUser(linked.Entity.principalId);
            Assert.Equal(IotMsgStatus.Error, unknown.Status);
            Assert.Equal(clients + 1, (await Cloud.Server.GetClientsAsync()).Count);

            // Linking the same username again must return the same principalId, and storage
            // requests for that principal work again.
            Assert.Equal(linked.Entity.principalId, (await Link(device, "di.ho")).Entity.principalId);
            Assert.NotNull((await device.GetUserStorageQuota(linked.Entity.principalId)).Entity);
            device.DisconnectClient();
        }

        [Fact]
        public async Task DeviceAndUserSettingsAreStored()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            // The first link becomes the admin and the second a plain user; both ids drive the
            // calls below.
            var admin = (await Link(device, "el.fu")).Entity.principalId;
            var user = (await Link(device, "gu.ha")).Entity.principalId;

            // RenameDevice and UpdateDeviceName reply with different entity types, one exposing
            // Status and the other status.
            var renamed = await device.RenameDevice(new RenameDeviceRequestSM { principalId = admin, newName = "Bench 2" });
            Assert.Equal("SUCCESS", renamed.Entity.Status);
            var updated = await device.UpdateDeviceName(admin, "Bench 3");
            Assert.Equal("SUCCESS", updated.Entity.status);
            var role = await device.ModifyUserRole(new ModifyUserRoleSM { NewRole = "admin", AffectedPrincipalId = user, RequestedPrincipalId = admin });
            Assert.Equal("admin", role.Entity.Role);
            // Changing the role of a principal that is not linked is refused, with the message
            // "<principal> is not linked to <deviceId>".
            var refused = await device.ModifyUserRole(new ModifyUserRoleSM { NewRole = "admin", AffectedPrincipalId = "nobody", RequestedPrincipalId = admin });
            Assert.Equal((IotMsgStatus.Error, "nobody is not linked to " + deviceId), (refused.Status, refused.ErrorMessage.errorMessage));
            var pin = await device.UpdateDevicePin(admin, new UpdateDevicePin { newPin = "4321", password = "pw", requestId = Guid.NewGuid().ToString() });
            Assert.Equal(IotMsgStatus.Success, pin.Status);
            // A pin containing a letter is rejected, so the stored pin stays 4321 from the call
            // above.
            var badPin = await device.UpdateDevicePin(admin, new UpdateDevicePin { newPin = "43a1", password = "pw", requestId = Guid.NewGuid().ToString() });
            Assert.Equal(IotMsgStatus.Error, badPin.Status);

            // The reported shadow state shows every change made above: the pin reads back as the
            // number 4321, and the second user is now admin and still linked.
            var shadow = (await device.GetShadow()).Entity.state.reported;
            Assert.Equal(deviceId, shadow.deviceId);
            Assert.Equal(4321, shadow.linkedUser[admin].Pin);
            Assert.Equal("admin", shadow.linkedUser[user].role);
            Assert.True(shadow.linkedUser[user].linked);
            device.DisconnectClient();
        }

        [Fact]
        public async Task ResetDeviceDeletesEveryCertificateFile()
        {
            var device = Connect(NewDeviceId());
            var admin = await Link(device, "ik.jo");

            // After the reset, the assertion requires the certificate folder to hold no files at
            // all, whichever device they belong to.
            var reset = await device.ResetDevice(admin.Entity.principalId);

            Assert.Equal("SUCCESS", reset.Entity.Status);
            Assert.Empty(Directory.GetFiles(CertificateFilePathHelper.Instance.CertificatesPath));
            device.DisconnectClient();
        }

        [Fact]
        public async Task ReportsReachTheCloudWithTheirBodies()
        {
            var deviceId = NewDeviceId();
            var device = Connect(deviceId);
            // Report topics share the prefix sysadex/LsmsMassSpec/<deviceId>/ and end with the
            // report's name.
            var topic = "sysadex/LsmsMassSpec/" + deviceId + "/";

            // The reports are awaited one after another. ReceivedOn below polls for each one,
            // because the cloud records them only as they arrive.
            await device.UpdateMetadata(new UpdateMetadataRequest { metadata = new Dictionary<string, string> { ["serial"] = "SN-7" } });
            await device.UpdateDeviceStatus(new UpdateDeviceStatusRequest { status = "IDLE" });
            await device.UpdateDeviceStatusV2(new UpdateDeviceStatusRequestV2 { status = new Dictionary<string, object> { ["pump"] = "ON" } });
            await device.SendTelemetryData(new List<Dictionary<string, object>> { new Dictionary<string, object> { ["vacuum"] = 0.25 } });
            await device.SendEventData(new EventData { eventKey = "doorOpened", principalId = "p1" });
            await device.SendToMetricManager(new MetricManagerItem { appName = "lab", eventId = "e-9" });

            // Metadata and both status reports arrive as the request object's JSON, field for
            // field.
            Assert.Equal("{\"metadata\":{\"serial\":\"SN-7\"}}", ReceivedOn(topic + "updatemetadata"));
            Assert.Equal("{\"status\":\"IDLE\"}", ReceivedOn(topic + "devicestatus"));
            Assert.Equal("{\"status\":{\"pump\":\"ON\"}}", ReceivedOn(topic + "devicestatusv2"));
            // Telemetry is wrapped: the list goes under records, with the device id added beside
            // it.
            var telemetry = JObject.Parse(ReceivedOn(topic + "telemetry"));
            Assert.Equal(deviceId, (string)telemetry["deviceId"]);
            Assert.Equal(0.25, (double)telemetry["records"][0]["vacuum"]);
            var eventBody = ReceivedOn(topic + "event");
            Assert.Equal("doorOpened", (string)JObject.Parse(eventBody)["eventKey"]);
            // The event body gets an ISO timestamp whose date part is today's UTC date.
            Assert.Contains("\"timestamp\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd") + "T", eventBody);
            Assert.Equal("e-9", (string)JObject.Parse(ReceivedOn(topic + "metricsmanagerlogs"))["eventId"]);

            // A command acknowledgement goes to command/<commandId>/result, here
            // command/c-4/result, and carries the failure reason.
            await device.AcknowledgeRemoteCommand(new RemoteCommandAck { status = "failed", failureReason = "jammed" }, "c-4");
            Assert.Contains("\"failureReason\":\"jammed\"", ReceivedOn(topic + "command/c-4/result"));
            device.DisconnectClient();
        }

        [Fact]
        public async Task AReplyThatNeverComesTimesOutAsAnErrorWhileOthersArrive()
        {
            // A device that the cloud's services don't know: the broker takes it, nothing answers.
            var known = NewDeviceId();
            var unknown = NewDeviceId();
            Cloud.Provision(known);
            var paths = CertificateFilePathHelper.Instance;
            // The unknown device borrows the known device's certificate files so the broker
            // accepts it. File.Copy without overwrite throws if the destination exists, which a
            // fresh id avoids.
            File.Copy(paths.DevicePemCert(known), paths.DevicePemCert(unknown));
            File.Copy(paths.DevicePemCertPrivateKey(known), paths.DevicePemCertPrivateKey(unknown));
            var device = new DeviceMqttClient(new SimpleLoggerToConsole(), new DeviceIdAndType { DeviceId = unknown, DeviceType = DeviceTypes.LsmsMassSpec });
            var errors = new List<Exception>();
            device.IotError += (_, e) => errors.Add(e);

            // This request is not awaited yet, so it stays pending while the ping runs.
            var waiting = device.GetLatestFirmwareInfo();
            // The broker echoes a ping at once, while the other request still waits.
            Assert.Equal("sysadex/LsmsMassSpec/" + unknown + "/ping", (await device.Ping()).ResponseTopic);
            var firmware = await waiting;

            // Once its wait runs out, the pending request resolves with an Error status naming
            // Timeout, and IotError receives a single TimeoutException.
            Assert.Equal(IotMsgStatus.Error, firmware.Status);
            Assert.Contains("Timeout", firmware.ErrorMessage.errorMessage);
            Assert.IsType<TimeoutException>(Assert.Single(errors));
            device.DisconnectClient();
        }

        [Fact]
        public async Task LatestFirmwareComesFromTheCatalogueForTheDevicesType()
        {
            var device = Connect(NewDeviceId());
            // The firmware catalogue has an entry for LsmsMassSpec with version 4.2.1.
            var firmware = await device.GetLatestFirmwareInfo();
            Assert.Equal("LsmsMassSpec", firmware.Entity.deviceType);
            Assert.Equal("4.2.1", firmware.Entity.latestFirmwareVersion);
            device.DisconnectClient();

            // A device type missing from the catalogue gets the NO_FIRMWARE error, raised once on
            // IotError.
            var other = Connect(NewDeviceId(), "Centrifuge");
            var errors = new List<Exception>();
            other.IotError += (_, e) => errors.Add(e);
            var none = await other.GetLatestFirmwareInfo();
            Assert.Equal(IotMsgStatus.Error, none.Status);
            Assert.Equal("NO_FIRMWARE", none.ErrorMessage.errorCode);
            Assert.Single(errors);
            other.DisconnectClient();
        }
    }
}
