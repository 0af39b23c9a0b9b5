/*
 * Builds an Avalonia app around ConfigurationUtilApp, with platform detection and the Inter font,
 * and runs it under a classic desktop lifetime.
 */
using Avalonia;

namespace Elrolix.ConfigurationUtil;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<ConfigurationUtilApp>()
            .UsePlatformDetect()
            .WithInterFont();
    }
}
