/*
 * Holds the shared price list for the estimate window. At startup it asks the source for the
 * published quarter with network allowed; if that yields nothing, it reads the on-disk cache
 * directly. The resulting snapshot, or null, feeds ResolveForEstimate, which overlays a local
 * document's items on the shared ones. The default source is a caching source that gets an HTTP
 * transport only when the licence settings are enabled and the anon key does not look like a
 * service-role key.
 */
using System.Net.Http;
using Cysator.Desktop.Licensing;
using Cysator.Domain;
using Cysator.Persistence;

namespace Cysator.Desktop.PriceList;

/// <summary>
/// Wspólny cennik do okna Kosztorysu: sieć, fallback do cache na dysku i
/// miękki fallback do lokalnego snapshotu gdy wspólny source jest niedostępny.
/// </summary>
public sealed class SharedPriceListWorkspace
{
    private readonly ISharedPriceListSource _source;

    /// <summary>
    /// Wires in CreateDefaultSource, which resolves the licence settings on each construction.
    /// </summary>
    public SharedPriceListWorkspace() : this(CreateDefaultSource())
    {
    }

    public SharedPriceListWorkspace(ISharedPriceListSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "KosztownyTajski", "shared-price-list");

    public SharedPriceListSnapshot? Snapshot { get; private set; }
    public string? LastStatus { get; private set; }
    public bool IsConfigured => _source.Settings.IsEnabled;

    public bool TryRefreshAtStartup()
    {
        var result = _source.TryGetPublishedQuarter(null, allowNetwork: true);
        // A disabled source counts as success with no snapshot, and the status carries the
        // source's reason.
        if (result.IsDisabled)
        {
            Snapshot = null;
            LastStatus = result.FailureReason;
            return true;
        }
        if (result.Snapshot is not null)
        {
            Snapshot = result.Snapshot;
            // UsedCache tells the user that the source served its local copy rather than fresh
            // data.
            LastStatus = result.UsedCache
                ? "Wspólny cennik z kopii lokalnej " + result.Snapshot.CoverageLabel + "."
                : "Wspólny cennik " + result.Snapshot.CoverageLabel + ".";
            return true;
        }

        // Second attempt: read the cache directly. This succeeds only if a snapshot is found;
        // otherwise the status shows the first call's failure reason.
        var cache = _source.TryReadCache();
        Snapshot = cache.Snapshot;
        LastStatus = cache.Snapshot is not null
            ? "Wspólny cennik z kopii lokalnej " + cache.Snapshot.CoverageLabel + " (sieć niedostępna)."
            : result.FailureReason;
        return Snapshot is not null;
    }

    /// <summary>
    /// With no snapshot, the local items are overlaid on an empty list; with no local document, an
    /// empty list is overlaid on the shared items.
    /// </summary>
    public IReadOnlyList<PriceListItem> ResolveForEstimate(PriceListDocument? local)
        => SharedPriceListMerge.OverlayLocalOnShared(Snapshot?.ItemsForMerge ?? Array.Empty<PriceListItem>(),
            local?.Items ?? Array.Empty<PriceListItem>());

    internal static ISharedPriceListSource CreateDefaultSource()
    {
        var cfg = LicenseClientSettings.Resolve("KosztownyTajski");
        if (!cfg.IsEnabled
            || SharedPriceListSecrets.LooksLikeServiceRoleKey(cfg.AnonKey))
        {
            // Cache-only source with no transport or settings, used when sharing is disabled or
            // the key is refused.
            return new CachingSharedPriceListSource(DefaultDirectory, transport: null, settings: null);
        }

        // The trailing slash makes relative request paths append to the URL rather than replace
        // its last segment.
        var client = new HttpClient { BaseAddress = new Uri(cfg.SupabaseUrl + "/") };
        var transport = new HttpSharedPriceListTransport(client, cfg);
        return new CachingSharedPriceListSource(DefaultDirectory, transport, cfg);
    }
}
