using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Core;

public class ClientAppSettings
{
}

public static class BuildConfiguration
{
    public static bool IsDebug()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}

public static class Routes
{
    /// <summary>
    /// The message under which the web UI receives a universal link to open.
    /// </summary>
    public const string OpenUniversalLinkMessage = "OpenUniversalLink";

    public static IPubSubService? PubSubService { get; set; }

    public static Task OpenUniversalLink(string link) => PubSubService?.Publish(OpenUniversalLinkMessage, link) ?? Task.CompletedTask;
}
