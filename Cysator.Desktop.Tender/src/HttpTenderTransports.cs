/*
 * Implements the tender search, attachment download, robots.txt and e-Zamówienia document
 * transports on top of HttpFetch. Each one builds a request, optionally waits on its own
 * RequestSpacing, sends it, and maps the response through TenderHttp into a TenderHttpResult. The
 * document source also keeps portal configuration and document lists as files in a cache folder,
 * and a fresh file (younger than a day) replaces the request. Spacing state belongs to each
 * instance, so requests are spaced only among calls made on the same object.
 */
using System.Text;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Desktop.Tender;

/// <summary>BZP (GET, co najmniej <see cref="TenderSearchQueries.BzpMinInterval"/> między zapytaniami)
/// i TED (POST z ciałem z <see cref="TenderSearchQueries.TedBody"/>).</summary>
public sealed class HttpTenderSearchTransport(HttpClient http) : ITenderSearchTransport
{
    /// <summary>
    /// Spacing uses the fixed key "bzp" rather than a host, so every BZP call on this instance
    /// shares one interval; TED posts are not spaced.
    /// </summary>
    private readonly RequestSpacing _bzpSpacing = new(TenderSearchQueries.BzpMinInterval);

    public TenderHttpResult GetBzp(IReadOnlyDictionary<string, string> query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // No cancellation token is available here, so the wait always runs its full delay.
        _bzpSpacing.Wait("bzp", CancellationToken.None);
        using var request = new HttpRequestMessage(HttpMethod.Get, TenderSearchQueries.BzpNoticePath + "?" + HttpFetch.Query(query));
        request.Headers.Accept.ParseAdd("application/json");
        return TenderHttp.AsText(HttpFetch.Send(http, request, CancellationToken.None));
    }

    public TenderHttpResult PostTed(string jsonBody)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jsonBody);
        using var request = new HttpRequestMessage(HttpMethod.Post, TenderSearchQueries.TedSearchUrl)
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.ParseAdd("application/json");
        return TenderHttp.AsText(HttpFetch.Send(http, request, CancellationToken.None));
    }
}

/// <summary>Pobranie załącznika spod adresu z ogłoszenia, z odstępem
/// <see cref="TenderHostPolicy.DownloadSpacing"/> na host.</summary>
public sealed class HttpTenderDownloadTransport(HttpClient http, CancellationToken cancellation) : ITenderDownloadTransport
{
    /// <summary>
    /// Spacing is per host, so downloads from different hosts do not delay one another.
    /// </summary>
    private readonly RequestSpacing _spacing = new(TenderHostPolicy.DownloadSpacing);

    public TenderHttpResult GetBytes(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        _spacing.Wait(uri.Host, cancellation);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        return TenderHttp.AsBytes(HttpFetch.Send(http, request, cancellation));
    }
}

/// <summary>Plik <c>robots.txt</c> hosta jako tekst; brak pliku to porażka, więc host nie dostaje
/// automatycznego pobierania.</summary>
public sealed class HttpRobotsTxtTransport(HttpClient http) : IRobotsTxtTransport
{
    public TenderHttpResult GetText(Uri robotsTxtUri)
    {
        ArgumentNullException.ThrowIfNull(robotsTxtUri);
        using var request = new HttpRequestMessage(HttpMethod.Get, robotsTxtUri);
        // AsText treats an empty body as a failure too, so an empty robots.txt is handled the same
        // as a missing one.
        return TenderHttp.AsText(HttpFetch.Send(http, request, CancellationToken.None));
    }
}

/// <summary>
/// Listy i pliki dokumentów postępowań e-Zamówień (<see cref="TenderEzamowienia"/>). Konfiguracja portalu
/// i listy dokumentów są trzymane w folderze podręcznym przez dobę, więc kolejny przebieg tego samego dnia
/// nie pyta portalu o to samo. Zapytania do portalu idą z odstępem <see cref="TenderHostPolicy.DownloadSpacing"/>.
/// </summary>
public sealed class HttpTenderDocumentSource(HttpClient http, string cacheDirectory, CancellationToken cancellation) : ITenderDocumentSource
{
    /// <summary>
    /// Measured from the cache file's last write time; a cached list is never rewritten while it is
    /// fresh, so its age counts from the first fetch.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(1);
    private readonly RequestSpacing _spacing = new(TenderHostPolicy.DownloadSpacing);

    public TenderEzamowieniaConfig TryLoadConfig()
    {
        // When fetching fails or the JSON does not parse, the built-in Known configuration is used
        // and no error is raised.
        var json = Cached("config.json") ?? Fetch(TenderEzamowienia.ConfigUrl, "config.json");
        try
        {
            return json is null ? TenderEzamowieniaConfig.Known : TenderEzamowienia.ParseConfig(json);
        }
        catch (JsonException)
        {
            return TenderEzamowieniaConfig.Known;
        }
    }

    public TenderDocumentListResult ListDocuments(string ocid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ocid);
        // Characters not allowed in file names become '_', e.g. an ocid "a/b" (on systems where
        // '/' is invalid) gives "lista-a_b.json".
        var cacheName = "lista-" + string.Concat(ocid.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json";
        var json = Cached(cacheName);
        // Remembered so that only a freshly downloaded list is written back, and only after it
        // parses.
        var fetched = json is null;
        if (fetched)
        {
            var response = Get(TenderEzamowienia.ListUrl(ocid));
            if (!response.Succeeded)
            {
                return TenderDocumentListResult.Failed(response.FailureReason ?? "błąd", response.StatusCode);
            }

            json = response.Text();
            if (string.IsNullOrWhiteSpace(json))
            {
                return TenderDocumentListResult.Failed("pusta lista dokumentów", response.StatusCode);
            }
        }

        IReadOnlyList<TenderEzamDocument> documents;
        try
        {
            // The null-forgiving is sound: json comes either from the cache or from a non-blank
            // response.
            documents = TenderEzamowienia.ParseList(json!);
        }
        catch (JsonException)
        {
            return TenderDocumentListResult.Failed("nieczytelna lista dokumentów");
        }

        // Storing happens after parsing, so a list that does not parse is not cached and is
        // fetched again next time.
        if (fetched)
        {
            Store(cacheName, json!);
        }

        return TenderDocumentListResult.Ok(documents);
    }

    public TenderHttpResult Download(string ocid, string documentId) =>
        TenderHttp.AsBytes(Get(TenderEzamowienia.DownloadUrl(ocid, documentId)));

    private HttpFetch.Response Get(string url)
    {
        // Spacing is keyed by the host of each portal URL, and the caller's token interrupts both
        // the wait and the request.
        _spacing.Wait(new Uri(url).Host, cancellation);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        return HttpFetch.Send(http, request, cancellation);
    }

    private string? Fetch(string url, string cacheName)
    {
        var response = Get(url);
        if (!response.Succeeded)
        {
            return null;
        }

        var text = response.Text();
        // The text is cached before anyone parses it; TryLoadConfig parses afterwards.
        Store(cacheName, text);
        return text;
    }

    private string? Cached(string name)
    {
        var path = Path.Combine(cacheDirectory, name);
        // A missing file or one at least a day old counts as absent.
        return File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < CacheLifetime
            ? File.ReadAllText(path)
            : null;
    }

    /// <summary>The cache only saves requests: a folder that cannot be written leaves it empty.</summary>
    private void Store(string name, string text)
    {
        // Both directory creation and the write can fail, and either failure only means the next
        // run fetches again.
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            File.WriteAllText(Path.Combine(cacheDirectory, name), text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Converts a HttpFetch.Response into TenderHttpResult, keeping the status code in both outcomes
/// and using "błąd" when no reason is given.
/// </summary>
internal static class TenderHttp
{
    public static TenderHttpResult AsText(HttpFetch.Response response)
    {
        if (!response.Succeeded)
        {
            return TenderHttpResult.Failed(response.FailureReason ?? "błąd", response.StatusCode);
        }

        var text = response.Text();
        // A body that is empty or only whitespace is a failure, with the status of the successful
        // response kept.
        return string.IsNullOrWhiteSpace(text)
            ? TenderHttpResult.Failed("pusta odpowiedź", response.StatusCode)
            : TenderHttpResult.OkText(text, response.StatusCode);
    }

    /// <summary>
    /// Unlike AsText, an empty body is still a success here.
    /// </summary>
    public static TenderHttpResult AsBytes(HttpFetch.Response response) =>
        response.Succeeded
            ? TenderHttpResult.OkBytes(response.Bytes, response.ContentType, response.ContentDisposition, response.StatusCode)
            : TenderHttpResult.Failed(response.FailureReason ?? "błąd", response.StatusCode);
}
