// Stand-in for the app's API server: console entry point serving until the process is killed.
namespace ApiServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var address = args.Length > 0 ? args[0] : "http://127.0.0.1:5180/";
        var cataloguePath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalogue.json");
        using var server = ApiServerHost.Start(address, cataloguePath);
        Console.WriteLine($"API server listening on {address} (catalogue {cataloguePath})");
        await Task.Delay(Timeout.Infinite);
    }
}
