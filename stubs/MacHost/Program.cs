// Stand-in for the Mac host (no Apple SDK here): starts the API stand-in and the app, then reads lines
// from standard input as the missing web UI would act, and prints after each the page on top and what it shows.
//   publish <message id> <payload type> <json>
//   call <Interface>.<Method> <json array of arguments>
//   pick <path>...
//   back
using System.Text.Json;
using MacHost;
using Microsoft.Extensions.Configuration;
using ObroZa.Shared;

HostDispatcher.RealTime = true;
var dataFolder = Environment.GetEnvironmentVariable("OBROZA_DATA_FOLDER") ?? Path.Combine(Environment.CurrentDirectory, ".obroza-data");
var displays = (Environment.GetEnvironmentVariable("OBROZA_DISPLAYS") ?? "0").Split(',').Select(uint.Parse).ToArray();

var host = HostApp.Start(dataFolder);
CoreGraphicsStub.CoreGraphicsHost.SetDisplays((uint)displays.Length, displays);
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
return 0;
