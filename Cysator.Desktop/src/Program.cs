using Avalonia;
using Velopack;

namespace Cysator.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Must be the first thing in the process. AutoApplyOnStartup(false) because updates are
        // installed only on user consent.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        // Handlers are attached after the Velopack hook has run, and before any Avalonia window
        // exists.
        DesktopExceptionGuard.AttachProcessHandlers();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Shared with the startup probe, so both configure Avalonia identically.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
