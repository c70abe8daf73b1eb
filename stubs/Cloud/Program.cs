// The console front of the cloud stand-in (see Cloud.cs):
//   dotnet run --project stubs/Cloud -- <folder> <port> <deviceId>...
// then type: scan <linkCode> <name> | command <deviceId> <json> | quit
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Sysadex.CloudStandIn;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Cloud <folder> <port> <deviceId>...");
    return 1;
}
var cloud = new Cloud(args[0]);
foreach (var deviceId in args.Skip(2))
{
    cloud.Provision(deviceId);
}
await cloud.StartAsync(int.Parse(args[1]));
Console.WriteLine("Cloud stand-in on 127.0.0.1:" + args[1] + "; type: scan <linkCode> <name> | command <deviceId> <json> | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        switch (line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
        {
            case ["scan", var linkCode, var name]:
                Console.WriteLine(await cloud.ScanAsync(linkCode, name) ? "linked " + name + " with " + linkCode : "refused: unknown link code " + linkCode);
                break;
            case ["command", var deviceId, var json]:
                await cloud.CommandAsync(deviceId, json);
                Console.WriteLine("command set in the shadow of " + deviceId);
                break;
            case ["quit"]:
                await cloud.StopAsync();
                return 0;
            case []:
                break;
            default:
                Console.WriteLine("type: scan <linkCode> <name> | command <deviceId> <json> | quit");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("refused: " + e.Message);
    }
}
// Standard input closed: keep serving.
await Task.Delay(Timeout.Infinite);
return 0;
