using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroZa.Tests;

/// <summary>
/// Starts the program as the host does, on a data folder of its own.
/// </summary>
public static class TestApp
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("obroza-").FullName;

    public static HostApp Start(string? dataFolder = null) => HostApp.Start(dataFolder ?? NewFolder());

    public static JsonElement[] Args(params object?[] values) => values.Select(v => JsonSerializer.SerializeToElement(v, HostApp.Json)).ToArray();
}
