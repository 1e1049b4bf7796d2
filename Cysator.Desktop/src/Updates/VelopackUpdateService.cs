using System.Globalization;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Cysator.Desktop.Updates;

/// <summary>Polish, non-technical copy for the one manually launched update offer.</summary>
public static class AppUpdateCopy
{
    public const string InstallButton = "Zainstaluj i uruchom ponownie";

    /// <summary>
    /// A blank version falls back to the sentence without a number.
    /// </summary>
    public static string Available(string version)
        => string.IsNullOrWhiteSpace(version)
            ? "Dostępna jest nowa wersja."
            : $"Dostępna jest nowa wersja {version.Trim()}.";

    public static string PeriodEnded(DateTimeOffset updatesUntil, DateTimeOffset releasedAt)
        => $"Okres aktualizacji licencji zakończył się {Day(updatesUntil)}. Ta wersja jest z " +
           $"{Day(releasedAt)} i nie zostanie zainstalowana. Program zostaje w obecnej wersji.";

    public static string MissingReleaseDate(DateTimeOffset updatesUntil)
        => $"Nie można zainstalować aktualizacji: paczka nie zawiera daty wydania, a licencja obejmuje aktualizacje do {Day(updatesUntil)}.";

    /// <summary>
    /// Dates are shown as the UTC day, so a local time shortly after midnight east of UTC prints
    /// the previous day.
    /// </summary>
    public static string Day(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

public sealed record UpdateApplyDecision(
    bool CanApply,
    UpdateApplyBlock Block,
    DateTimeOffset? ReleasedAt,
    string Message);

public sealed class UpdateOffer
{
    /// <summary>
    /// Null notes are allowed and lead to an unknown release date.
    /// </summary>
    public UpdateOffer(string version, string? notesMarkdown)
    {
        ArgumentNullException.ThrowIfNull(version);
        Version = version;
        NotesMarkdown = notesMarkdown;
    }

    public string Version { get; }
    public string? NotesMarkdown { get; }

    /// <summary>Decide, as a pure value — not a side effect of checking.</summary>
    public UpdateApplyDecision Decide(DateTimeOffset? updatesUntil)
        => UpdateEntitlement.Decide(updatesUntil, NotesMarkdown, Version);
}

/// <summary>
/// Velopack wiring for the installed Windows app. Inert on other operating systems and on a
/// host that is not an installed Velopack app.
/// </summary>
internal sealed class VelopackUpdateService
{
    private readonly UpdateManager _manager;
    private UpdateInfo? _available;

    private VelopackUpdateService(UpdateManager manager) => _manager = manager;
    public UpdateOffer? Current { get; private set; }

    /// <summary>Null when the build is not an installed Velopack app (e.g. a portable .NET
    /// host) or the feed cannot be constructed — such builds have no self-update surface.</summary>
    public static VelopackUpdateService? TryCreateInstalled()
    {
        // Velopack updates are wired only for Windows; other systems get no service.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var manager = new UpdateManager(
                new SimpleWebSource(AppUpdateFeed.BaseUrl));
            // A manager that is not running from an installed Velopack app yields no service, so
            // callers must handle null.
            return manager.IsInstalled ? new VelopackUpdateService(manager) : null;
        }
        catch (Exception)
        {
            // A build without Velopack metadata has no update service.
            return null;
        }
    }

    /// <summary>
    /// Cancellation is checked only before the request; the check itself is not passed the token.
    /// </summary>
    public async Task<UpdateOffer?> CheckAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // Having no update clears any earlier offer, so a later download cannot apply a stale
        // release.
        if (info is null)
        {
            _available = null;
            Current = null;
            return null;
        }
        _available = info;
        // Current and _available always describe the same release; the download relies on that
        // pairing.
        Current = new(
            info.TargetFullRelease.Version.ToString() ?? string.Empty,
            info.TargetFullRelease.NotesMarkdown);
        return Current;
    }

    /// <summary>Downloads and relaunches only after consent.</summary>
    public async Task<UpdateApplyDecision> DownloadAndRestartAsync(
        Func<DateTimeOffset?> updatesUntil,
        Action<int>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(updatesUntil);
        if (_available is null || Current is null)
            throw new InvalidOperationException("Brak aktualizacji dopuszczonej do instalacji.");
        // The update period is read through a delegate so that the current value is used at each
        // decision.
        var decision = Current.Decide(updatesUntil());
        if (!decision.CanApply) return decision;
        await _manager.DownloadUpdatesAsync(_available, progress, cancellationToken)
            .ConfigureAwait(false);
        // Re-check after the download: the update period may have changed in the meantime.
        decision = Current.Decide(updatesUntil());
        if (!decision.CanApply) return decision;
        // On success this restarts the process, so the return below may not be reached.
        _manager.ApplyUpdatesAndRestart(_available.TargetFullRelease);
        return decision;
    }
}
