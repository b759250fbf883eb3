// Stand-in for the Mac host (no Apple SDK here): starts the API stand-in and the app, then reads lines
// from standard input as the missing web UI would act, and prints after each the page on top and what it shows.
//   publish <message id> <payload type> <json>
//   call <Interface>.<Method> <json array of arguments>
//   pick <path>...
//   back
//   displays <ids>
using System.Text.Json;
using MacHost;
using Microsoft.Extensions.Configuration;
using ObroZa.Shared;

HostDispatcher.RealTime = true;
var dataFolder = Environment.GetEnvironmentVariable("OBROZA_DATA_FOLDER") ?? Path.Combine(Environment.CurrentDirectory, ".obroza-data");

var host = HostApp.Start(dataFolder);
SetDisplays(Environment.GetEnvironmentVariable("OBROZA_DISPLAYS") ?? "0");
// As AppDelegate.FinishedLaunching does: its display-reconfiguration callback runs the mirroring check for the run.
var screenCapture = new ObroZa.Client.Maui.Platforms.MacCatalyst.ScreenCaptureService();
using var apiServer = ApiServer.ApiServerHost.Start(host.Service<IConfiguration>().GetApiServerAddress(), Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
await host.Settle();
Console.WriteLine(host.Describe());

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    Console.WriteLine($"> {line.Trim()}");
    try
    {
        switch (parts[0])
        {
            case "publish":
                var payloadType = parts[2] == "bool" ? typeof(bool) : typeof(ObroZa.Shared.Dtos.AppConstants).Assembly.GetTypes().Single(t => t.Name == parts[2]);
                await host.Publish(parts[1], JsonSerializer.Deserialize(parts[3], payloadType, HostApp.Json));
                break;
            case "call":
                var (name, arguments) = (parts[1].Split('.'), line.Trim().Split(' ', 3).ElementAtOrDefault(2) ?? "[]");
                var result = await host.Call(name[0], name[1], JsonSerializer.Deserialize<JsonElement[]>(arguments)!);
                Console.WriteLine($"result: {JsonSerializer.Serialize(result, HostApp.Json)}");
                break;
            case "pick":
                HostPlatform.PickedPaths = parts.Skip(1).SelectMany(p => p.Split(' ')).ToArray();
                break;
            case "back":
                await host.Back();
                break;
            case "displays":
                SetDisplays(parts[1]);
                break;
            default:
                Console.WriteLine("unknown command");
                continue;
        }
    }
    catch (Exception exception)
    {
        Console.WriteLine($"error: {exception.GetBaseException().Message}");
    }
    Console.WriteLine(host.Describe());
}

while (host.Navigation.Navigation.NavigationStack.Count > 1) await host.Back();
Console.WriteLine(host.Describe());
GC.KeepAlive(screenCapture);
return 0;

// One entry per display, the id it mirrors or 0 (e.g. "0,1"), as plugging or mirroring a screen would change them.
static void SetDisplays(string ids)
{
    var mirrorOf = ids.Split(',').Select(uint.Parse).ToArray();
    CoreGraphicsStub.CoreGraphicsHost.SetDisplays((uint)mirrorOf.Length, mirrorOf);
}
