/*
 * Starts the Avalonia desktop application with App, platform detection and trace logging.
 */
using System;
using Avalonia;

namespace DailyList.Desktop;

/// <summary>Desktop entry point.</summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
