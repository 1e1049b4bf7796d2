/*
 * Holds a catalog of shared KNR libraries fetched from an optional remote source, caches
 * per-library previews, and merges a chosen library one way into a local KnrLibraryWorkspace.
 * Every public operation first checks an edition feature through LicenseSession and records its
 * outcome in LastStatus instead of throwing. Import reuses Preview, so an import normally follows
 * a refresh and can reuse the cached entries. A null source stands for "not configured"
 * throughout.
 */
using System.Net.Http;
using Cysator.Desktop.Licensing;
using Cysator.Domain;
using Cysator.Licensing;
using Cysator.Persistence;

namespace Cysator.Desktop.KnrLibrary;

/// <summary>
/// Shared KNR library preview + one-way merge into the local library.
/// Reads the same Koszto publisher settings as the shared price list.
/// </summary>
public sealed class SharedKnrLibraryWorkspace
{
    public const string NotConfiguredMessage =
        "Wspólne biblioteki KNR: brak adresu Koszto lub klucza anon (ustawienia wspólnego cennika).";

    /// <summary>
    /// Null when settings are disabled, the key was rejected, or the HTTP source could not be
    /// built.
    /// </summary>
    private readonly ISharedKnrLibrarySource? _source;
    private readonly LicenseSession _license;
    /// <summary>
    /// Preview cache keyed by library Id (ordinal); cleared on each successful refresh.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<KnrLibraryPosition>> _previews =
        new(StringComparer.Ordinal);

    /// <summary>Last catalog fetch.</summary>
    public IReadOnlyList<SharedKnrLibraryInfo> Libraries { get; private set; } =
        Array.Empty<SharedKnrLibraryInfo>();

    public SharedKnrLibraryWorkspace(
        ISharedKnrLibrarySource? source,
        LicenseSession license)
    {
        _source = source;
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    public bool IsConfigured => _source is not null;

    public string? LastStatus { get; private set; }

    public bool CanImport =>
        _license.Allows(Feature.CompanyLibraryImport);

    public static SharedKnrLibraryWorkspace CreateDefault(LicenseSession license)
    {
        // A source is built only when the settings are enabled and the anon key does not look like
        // a service-role key.
        var settings = LicenseClientSettings.Resolve("KosztownyTajski");
        ISharedKnrLibrarySource? source = null;
        if (settings.IsEnabled
            && !SharedPriceListSecrets.LooksLikeServiceRoleKey(settings.AnonKey))
        {
            try
            {
                // A constructor ArgumentException from a bad URL or key falls back to a null
                // source, so the workspace reports NotConfiguredMessage rather than failing at
                // startup.
                source = new HttpSharedKnrLibrarySource(new HttpClient(), settings);
            }
            catch (ArgumentException)
            {
                /* Misconfigured URL/key — same as no shared source */
                source = null;
            }
        }

        return new SharedKnrLibraryWorkspace(source, license);
    }

    public bool TryRefresh()
    {
        // Local gate BEFORE the IsConfigured gate: an edition without the catalog
        // must get the real edition refusal, not the generic not-configured message.
        if (!_license.Allows(Feature.KnrCatalogLocal))
        {
            LastStatus = _license.Refusal(Feature.KnrCatalogLocal);
            return false;
        }

        if (_source is null)
        {
            LastStatus = NotConfiguredMessage;
            return false;
        }

        // On a failed listing, Libraries and the preview cache keep their previous contents.
        var listed = _source.ListPublished();
        if (!listed.Succeeded)
        {
            LastStatus = listed.Error;
            return false;
        }

        Libraries = listed.Value!;
        // Previews from the old catalog are dropped so a republished library is fetched again.
        _previews.Clear();
        LastStatus = Libraries.Count == 0
            ? "Brak opublikowanych wspólnych bibliotek KNR."
            : "Opublikowane wspólne biblioteki KNR: " + Libraries.Count + ".";
        return true;
    }

    public IReadOnlyList<KnrLibraryPosition>? Preview(SharedKnrLibraryInfo library)
    {
        ArgumentNullException.ThrowIfNull(library);
        if (!_license.Allows(Feature.KnrCatalogLocal))
        {
            LastStatus = _license.Refusal(Feature.KnrCatalogLocal);
            return null;
        }

        // A cache hit returns without touching LastStatus, so the status from the earlier call
        // stays visible.
        if (_previews.TryGetValue(library.Id, out var cached))
            return cached;

        if (_source is null)
        {
            LastStatus = NotConfiguredMessage;
            return null;
        }

        var fetched = _source.FetchEntries(library.Id);
        if (!fetched.Succeeded)
        {
            LastStatus = fetched.Error;
            return null;
        }

        // Each shared entry is mapped with its library, so positions carry that library's origin.
        var positions = fetched.Value!
            .Select(entry => SharedKnrLibraryMapping.ToPosition(entry, library))
            .ToArray();
        _previews[library.Id] = positions;
        LastStatus = "„" + library.Title + "”: " + positions.Length + " pozycji (podgląd).";
        return positions;
    }

    /// <summary>One-way import: skips codes that already exist locally.</summary>
    public SharedKnrImportResult ImportInto(
        SharedKnrLibraryInfo library,
        KnrLibraryWorkspace target)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(target);

        // Import needs CompanyLibraryImport, and Preview below also requires KnrCatalogLocal, so
        // both features must be allowed.
        if (!_license.Allows(Feature.CompanyLibraryImport))
        {
            LastStatus = _license.Refusal(Feature.CompanyLibraryImport);
            return new SharedKnrImportResult(false, 0, 0, LastStatus);
        }

        // When Preview returns null it has already set LastStatus to the reason, which is passed
        // on; the fallback text only covers a null status.
        var positions = Preview(library);
        if (positions is null)
        {
            return new SharedKnrImportResult(false, 0, 0, LastStatus ?? "Nie pobrano biblioteki.");
        }

        // Codes already in the target are counted as skipped, not overwritten.
        if (!target.TryMergeShared(
                positions,
                SharedKnrLibraryMapping.SourceLabel(library),
                out var added,
                out var skipped))
        {
            LastStatus = target.LastError ?? "Nie zapisano biblioteki KNR.";
            return new SharedKnrImportResult(false, 0, 0, LastStatus);
        }

        // Example: added 5, skipped 2 gives "... 5 nowych pozycji, 2 już było."; with skipped 0
        // that clause is left out.
        LastStatus = "Zaimportowano z „" + library.Title + "”: " + added + " nowych pozycji"
                     + (skipped > 0 ? ", " + skipped + " już było" : string.Empty) + ".";
        return new SharedKnrImportResult(true, added, skipped, LastStatus);
    }
}

/// <summary>
/// Failed imports report Added and Skipped as 0, with Message equal to LastStatus.
/// </summary>
public sealed record SharedKnrImportResult(
    bool Succeeded,
    int Added,
    int Skipped,
    string Message);
