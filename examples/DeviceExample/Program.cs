// A device program's start: sets the SDK up, connects to the cloud and runs a few jobs.
//   dotnet run --project examples/DeviceExample -- <folder> <host> <port> <deviceId>
using System;
using System.Collections.Generic;
using Brimerel.Sysadex.Device.Sdk.Client;
using Brimerel.Sysadex.Device.Sdk.Initialize;
using Brimerel.Sysadex.Device.Sdk.Util;

// With fewer than four arguments it prints the usage line and exits with code 1; any arguments
// past the fourth are ignored.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: DeviceExample <folder> <host> <port> <deviceId>");
    return 1;
}
CertificateFilePathHelper.Initalize(args[0]);
// int.Parse throws on a port that is not an integer, which ends the program before any connection
// is tried.
SysadexUrls.Initialize(args[1], int.Parse(args[2]));
DeviceMqttClient.InitializeInstance(new SimpleLoggerToConsole(true),
    new DeviceIdAndType { DeviceId = args[3], DeviceType = DeviceTypes.LsmsMassSpec });
var device = DeviceMqttClient.Instance;

void Print(string name, object e) => Console.WriteLine(name + ": " + JsonSerializeUtil.Serialize(e));
// Errors print only the argument's runtime type name and its message, while the other events below
// are serialized whole as JSON.
device.IotError += (_, e) => Console.WriteLine("IotError: " + e.GetType().Name + ": " + e.Message);
device.RemoteCommandEvent += (_, e) => Print("RemoteCommandEvent", e);
device.RemoteUnlinkUserEvent += (_, e) => Print("RemoteUnlinkUserEvent", e);
device.RemoteRenameDeviceEvent += (_, e) => Print("RemoteRenameDeviceEvent", e);
device.RemoteDisconnectDeviceEvent += (_, e) => Print("RemoteDisconnectDeviceEvent", e);
device.RemoteLinkUserEvent += (_, e) => Print("RemoteLinkUserEvent", e);
device.RemoteModifyUserRoleEvent += (_, e) => Print("RemoteModifyUserRoleEvent", e);

Console.WriteLine("Connected: " + device.IsConnected);
device.SubscribeToOfflineComands();

var ping = await device.Ping();
Console.WriteLine("Ping: " + ping.Status + ", reply on " + ping.ResponseTopic);

var linkCode = await device.GenerateQrLinkCode();
// Subscribing with the code just generated lets the device get the reply to a later scan of that
// code. Cloud.ScanAsync publishes that reply on the device topic followed by linkuser/ and the
// code.
await device.SubscribeToLinkUserResponse(linkCode);
Console.WriteLine("Link code: " + linkCode.Entity.linkCode + " (" + linkCode.Entity.qrCodeImageLink + ")");

var telemetry = await device.SendTelemetryData(new List<Dictionary<string, object>>
{
    new Dictionary<string, object> { ["temperature"] = 21.5, ["vacuum"] = 0.002 }
});
Console.WriteLine("Telemetry sent on " + telemetry.RequestMessage.RequestTopic);

var firmware = await device.GetLatestFirmwareInfo();
Console.WriteLine("Firmware: " + firmware.Status + " " + JsonSerializeUtil.Serialize(firmware.Entity));

Console.WriteLine("Press Enter to disconnect.");
// Waiting here keeps the process and its event handlers alive. ReadLine also returns when standard
// input is closed, and the client is then disconnected at once.
Console.ReadLine();
device.DisconnectClient();
return 0;
