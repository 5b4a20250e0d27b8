/*
 * Starts the Avalonia App under the classic desktop lifetime, with trace logging.
 */
using Avalonia;

namespace XboardVpn;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
}
