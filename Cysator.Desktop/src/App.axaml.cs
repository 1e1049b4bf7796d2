using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

using Cysator.Desktop;

namespace Cysator.Desktop;

/// <summary>
/// Punkt startowy aplikacji klienckiej: przypina strażnika błędów, wczytuje style
/// (font IBM Plex Sans ląduje przez <c>avares://Cysator.Desktop/Assets/Fonts</c>, zob. App.axaml)
/// i otwiera <see cref="MainWindow"/>.
/// </summary>
public partial class App : Application
{
    public override void Initialize()
    {
        // Attached before the XAML loads, so failures while loading styles are already reported.
        DesktopExceptionGuard.AttachProcessHandlers();
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Attached before the main window is built; a repeated call adds no second handler.
        DesktopExceptionGuard.AttachDispatcherHandler();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
