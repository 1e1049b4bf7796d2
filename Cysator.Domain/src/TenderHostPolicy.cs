/*
 * Decides which hosts attachments may be downloaded from automatically and why other links are
 * left for manual download. A host must not be on the deny list or a subdomain of it. It must also
 * be the official notice host, the configured portal origin, or a BIP-style host. Classify applies
 * these checks in order, ManualReason turns the verdict into user-facing text, and the user agent
 * and download spacing are kept here as shared constants.
 */
namespace Cysator.Domain;

/// <summary>Quiet downloads: official ezamowienia and BIP only, slow, one per host; denylist is web privacy, not security.</summary>
public static class TenderHostPolicy
{
    public const string UserAgent = "KosztownyTajski/1.0 (local cost-estimating; F-PRICE-02)";

    public static readonly IReadOnlyList<string> DenyHosts =
    [
        "platformazakupowa.pl",
        "logintrade.net",
        "logintrade.pl",
        "smartpzp.pl"
    ];

    public static readonly TimeSpan DownloadSpacing = TimeSpan.FromSeconds(3);

    public static bool HostEqualsOrSubdomain(string? host, string? root)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(root);

        // Both sides are trimmed, stripped of a trailing dot and lower-cased. A match needs
        // equality or a dot-separated suffix, so a.example.pl matches example.pl but badexample.pl
        // does not. Nulls throw despite the nullable parameters.
        var normalizedHost = host.Trim().TrimEnd('.').ToLowerInvariant();
        var normalizedRoot = root.Trim().TrimEnd('.').ToLowerInvariant();
        return normalizedHost == normalizedRoot ||
               normalizedHost.EndsWith("." + normalizedRoot, StringComparison.Ordinal);
    }

    public static bool IsDenied(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return DenyHosts.Any(d => HostEqualsOrSubdomain(uri.Host, d));
    }

    public static bool IsOfficialNoticeHost(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // The configured e-Zamówienia origin (the real one unless a setting points elsewhere) counts too.
        return HostEqualsOrSubdomain(uri.Host, "ezamowienia.gov.pl")
            || string.Equals(uri.GetLeftPart(UriPartial.Authority), TenderEzamowienia.Origin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Official procurement PDF server: pzp.bip.*.pl / *.bip.*.pl.</summary>
    public static bool IsBipHost(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Only a label equal to bip, at the start or inside the host, counts. So bip.example.pl
        // and pzp.bip.example.pl qualify, but bipx.example.pl does not.
        var host = uri.Host.Trim().TrimEnd('.').ToLowerInvariant();
        return host.StartsWith("bip.", StringComparison.Ordinal) ||
               host.Contains(".bip.", StringComparison.Ordinal);
    }

    public static bool IsAutoDownloadHost(Uri uri) =>
        !IsDenied(uri) && (IsOfficialNoticeHost(uri) || IsBipHost(uri));

    public static TenderSkipReason Classify(Uri uri, bool robotsAllowsPath)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // The deny check runs first, so a denied host that also looks like BIP reports DeniedHost.
        // robotsAllowsPath is consulted only for hosts that pass both host checks.
        if (IsDenied(uri))
        {
            return TenderSkipReason.DeniedHost;
        }

        if (!IsAutoDownloadHost(uri))
        {
            return TenderSkipReason.NotAllowedHost;
        }

        return robotsAllowsPath ? TenderSkipReason.None : TenderSkipReason.RobotsDisallow;
    }

    /// <summary>
    /// None, and any other value, get the generic manual text.
    /// </summary>
    public static string ManualReason(TenderSkipReason reason) => reason switch
    {
        TenderSkipReason.DeniedHost => "denylist — pobierz ręcznie i upuść plik",
        TenderSkipReason.RobotsDisallow => "robots.txt blokuje ścieżkę — pobierz ręcznie",
        TenderSkipReason.NotAllowedHost => "poza ezamowienia.gov.pl / BIP — pobierz ręcznie",
        _ => "pobierz ręcznie"
    };
}
