using Avalonia.Threading;

namespace Cysator.Desktop;

/// <summary>
/// Strażnik błędów pulpitu: co nieobsłużonego przepływa przez UI-wątek lub niezależne
/// wątki, zamiast cichego wyłączenia zamienia w ludzki komunikat dla operatora.
/// </summary>
public static class DesktopExceptionGuard
{
    private static int _processAttached;
    private static int _dispatcherAttached;

    /// <summary>Ostatni zarejestrowany komunikat (do testów).</summary>
    public static string? LastMessage { get; private set; }

    /// <summary>Wołane przy każdym złapaniu (komunikat operatora + wyjątek).</summary>
    public static event Action<Exception, string>? Reported;

    public static string Format(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return new System.Text.StringBuilder()
            .Append("Nieobsłużony wyjątek: ")
            .Append(exception.GetType().Name)
            .Append(" — ")
            .Append(exception.Message)
            .ToString();
    }

    /// <summary>Zapamiętuje komunikat w <see cref="LastMessage"/> i głosi go dalej.</summary>
    public static string Report(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        string message = Format(exception);
        LastMessage = message;
        // Subscribers run synchronously on the catching thread; LastMessage is already set when
        // they run.
        Reported?.Invoke(exception, message);
        return message;
    }

    /// <summary>Domena procesu: wyjątki wątków niezwiązanych z UI i niezaobserwowane Taski.</summary>
    public static void AttachProcessHandlers()
    {
        // Exchange returns the old flag, so only the first caller, even across threads,
        // subscribes; later callers return at once.
        if (Interlocked.Exchange(ref _processAttached, 1) == 1) return;

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Thrown objects that are not an Exception are skipped.
            if (args.ExceptionObject is Exception ex) Report(ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Report(args.Exception);
            // Marks it observed so it is not escalated further.
            args.SetObserved();
        };
    }

    /// <summary>UI-wątek: wyjątki nieobsłużone przez żaden widok.</summary>
    public static void AttachDispatcherHandler()
    {
        if (Interlocked.Exchange(ref _dispatcherAttached, 1) == 1) return;

        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            Report(args.Exception);
            // Handled keeps the UI thread running instead of ending the application.
            args.Handled = true;
        };
    }
}
