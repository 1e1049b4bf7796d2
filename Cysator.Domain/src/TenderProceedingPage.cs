namespace Cysator.Domain;

/// <summary>Klasyfikacja stron portalu – bez sieci, wyłącznie na podstawie URL.</summary>
public static class TenderProceedingPage
{
    /// <summary>Strona OCDS-owa (<c>+json</c>) lub strona ogłoszenia w przeglądarce portalu,
    /// w której właściwe ogłoszenie jest jednym z fragmentów strony.</summary>
    public static bool IsProceedingUrl(string url)
    {
        // Input that is blank, relative or not http(s) is checked as a bare OCDS leaf as a whole
        // string, so a plain number without a URL still counts.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return TenderPayload.IsOcidLeaf(url);
        }

        // Strip trailing slashes so that Path.GetFileName below returns the last segment:
        // ".../ocds-x/" gives "ocds-x" rather than an empty string.
        string path = uri.AbsolutePath.TrimEnd('/');
        // Portal search and tenderdocument pages always count, and they are tested before the
        // exclusions below.
        if (path.Contains("/mp-client/search/list/", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/mp-client/search/tenderdocument/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Read-model and download endpoints never count, even when their last segment looks like
        // an OCDS number.
        if (path.Contains("/mp-readmodels/", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/DownloadDocument/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Otherwise only the last path segment decides.
        return TenderPayload.IsOcidLeaf(Path.GetFileName(path));
    }

    /// <summary>Numer OCDS z adresu portalu (<c>.../ocds-147877-…/…</c> → <c>ocds-147877-…</c>);
    /// <c>null</c>, gdy adres go nie zawiera.</summary>
    public static string? TryReadOcid(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        // The first segment that starts with "ocds-" wins, and later ones are ignored.
        foreach (string segment in uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!segment.StartsWith("ocds-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Portal numeruje zalaczniki jako `{numer-postepowania}_NN`:
            // katalog produktu operuje samym numerem postepowania.
            return segment.Contains('_', StringComparison.Ordinal)
                ? segment[..segment.LastIndexOf('_')]
                : segment;
        }

        // No segment starts with "ocds-", so the address has no OCDS number.
        return null;
    }
}
