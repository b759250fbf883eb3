/*
 * Gets a free TCP port by delegating to ClientApplication.GetFreePort.
 */
using App.VideoPlayback;

namespace ObroZa.Client.Maui.Helpers;

public static class LocalHttpHelper
{
    public static int FreeTcpPort() => ClientApplication.GetFreePort();
}
