/*
 * Reads published KNR libraries and their entries from a PostgREST endpoint, sending the anon key
 * as credentials. The constructor rejects bad settings by throwing, and it changes the passed
 * HttpClient: it sets the BaseAddress to the origin when none is set and caps the timeout.
 * ListPublished makes a single request for library metadata. FetchEntries pages through one
 * library's entries and turns each row into an entry with TryReadEntry. All requests go through
 * Get, which turns HTTP errors, empty bodies and timeouts into failure strings, so callers get
 * Failed results instead of exceptions.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Cysator.Domain;
using Cysator.Persistence.Json;

namespace Cysator.Persistence;

/// <summary>Pobiera opublikowane biblioteki KNR przez PostgREST z kluczem anon.</summary>
public sealed class HttpSharedKnrLibrarySource : ISharedKnrLibrarySource
{
    /// <summary>
    /// There is no leading slash, so the path resolves beneath the BaseAddress origin. Only rows of
    /// kind knr that are published are returned, newest first, in one request with no paging.
    /// </summary>
    public const string LibrariesPath =
        "rest/v1/shared_libraries"
        + "?select=id,title,legal_origin,published_at,notes"
        + "&kind=eq.knr"
        + "&status=eq.published"
        + "&order=published_at.desc";

    /// <summary>
    /// A page that returns fewer rows than this ends the paging in FetchEntries.
    /// </summary>
    public const int PageSize = 1000;
    /// <summary>
    /// With PageSize at 1000, this allows at most 50 requests, at offsets 0 through 49,000.
    /// </summary>
    public const int MaxEntriesPerLibrary = 50_000;

    private readonly HttpClient _http;
    private readonly SharedPriceListSettings _settings;

    /// <summary>
    /// Checks run in this order: nulls, IsEnabled, an absolute HTTPS SupabaseUrl, and a key that
    /// does not look like a service_role key. A failed check throws ArgumentException, and the
    /// client is left unchanged.
    /// </summary>
    public HttpSharedKnrLibrarySource(HttpClient http, SharedPriceListSettings settings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        if (!_settings.IsEnabled)
        {
            throw new ArgumentException(
                "Wspólne biblioteki KNR wymagają URL i klucza anon.",
                nameof(settings));
        }

        if (!Uri.TryCreate(_settings.SupabaseUrl, UriKind.Absolute, out var baseUri)
            || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Wspólne biblioteki KNR wymagają adresu HTTPS.",
                nameof(settings));
        }

        if (SharedPriceListSecrets.LooksLikeServiceRoleKey(_settings.AnonKey))
        {
            throw new ArgumentException(
                "Klucz service_role jest zabroniony w kliencie.", nameof(settings));
        }

        if (http.BaseAddress is null)
        {
            http.BaseAddress = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        }
        else if (!string.Equals(
                     http.BaseAddress.Scheme,
                     Uri.UriSchemeHttps,
                     StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "BaseAddress klienta musi być HTTPS.", nameof(http));
        }

        // Бесконечный или больший 30 с таймаут клиента сокращается до 15 с.
        if (http.Timeout == Timeout.InfiniteTimeSpan || http.Timeout > TimeSpan.FromSeconds(30))
        {
            // A timeout of 30 s or less is left as it is. For example, 20 s stays 20 s, while 45 s
            // becomes 15 s.
            http.Timeout = TimeSpan.FromSeconds(15);
        }
    }

    /// <summary>
    /// Escaping the id stops characters like '&amp;' or '=' from adding query parameters. Ordering
    /// by id keeps offset pages stable between requests. For example, offset 2000 gives
    /// "&amp;limit=1000&amp;offset=2000".
    /// </summary>
    public static string EntriesPath(string libraryId, int offset) =>
        "rest/v1/shared_library_entries"
        + "?select=base_code,description,unit,content_hash,source_declaration,payload"
        + "&library_id=eq." + Uri.EscapeDataString(libraryId)
        + "&order=id.asc"
        + "&limit=" + PageSize.ToString(CultureInfo.InvariantCulture)
        + "&offset=" + offset.ToString(CultureInfo.InvariantCulture);

    public SharedKnrFetchResult<IReadOnlyList<SharedKnrLibraryInfo>> ListPublished()
    {
        // Get returns either a body or a failure, never both, so body is non-null past this check.
        var (body, failure) = Get(LibrariesPath);
        if (failure is not null)
        {
            return SharedKnrFetchResult<IReadOnlyList<SharedKnrLibraryInfo>>.Failed(failure);
        }

        try
        {
            using var doc = JsonDocument.Parse(body!);
            // A root that is not an array, such as an error object, becomes a failure and not an
            // empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return SharedKnrFetchResult<IReadOnlyList<SharedKnrLibraryInfo>>.Failed(
                    "Wspólne biblioteki KNR: odpowiedź nie jest tablicą.");
            }

            var items = new List<SharedKnrLibraryInfo>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                var id = Str(row, "id");
                var title = Str(row, "title");
                // A row whose id or title is missing, blank or not a JSON string is skipped
                // silently and does not fail the list.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                // A missing legal_origin becomes an empty string. published_at and notes may be
                // null.
                items.Add(new SharedKnrLibraryInfo(
                    id,
                    title,
                    Str(row, "legal_origin") ?? string.Empty,
                    Date(row, "published_at"),
                    Str(row, "notes")));
            }

            // An empty array still yields Ok with an empty list.
            return SharedKnrFetchResult<IReadOnlyList<SharedKnrLibraryInfo>>.Ok(items);
        }
        catch (JsonException ex)
        {
            return SharedKnrFetchResult<IReadOnlyList<SharedKnrLibraryInfo>>.Failed(
                "Wspólne biblioteki KNR: błędny JSON — " + ex.Message);
        }
    }

    public SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>> FetchEntries(string libraryId)
    {
        // A blank id throws here, unlike the other problems, which are returned as Failed results.
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryId);

        // Entries collect across pages. Any failure returns without them, so a partial library is
        // never returned.
        var entries = new List<SharedKnrEntry>();
        for (var offset = 0; offset < MaxEntriesPerLibrary; offset += PageSize)
        {
            var (body, failure) = Get(EntriesPath(libraryId, offset));
            if (failure is not null)
            {
                return SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>>.Failed(failure);
            }

            int rows;
            try
            {
                using var doc = JsonDocument.Parse(body!);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>>.Failed(
                        "Wpisy biblioteki: odpowiedź nie jest tablicą.");
                }

                // The row count is taken before enumerating and is used after the try block to
                // decide whether another page is needed.
                rows = doc.RootElement.GetArrayLength();
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    // One bad row fails the whole fetch, not just that row.
                    if (!TryReadEntry(row, out var entry, out var error))
                    {
                        return SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>>.Failed(
                            "Wpis biblioteki: " + error);
                    }

                    entries.Add(entry!);
                }
            }
            catch (JsonException ex)
            {
                return SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>>.Failed(
                    "Wpisy biblioteki: błędny JSON — " + ex.Message);
            }

            // A short page ends the paging. For example, 2,350 entries need pages of 1000, 1000
            // and 350. Exactly 1000 entries need a second request, which returns 0 rows.
            if (rows < PageSize)
            {
                return SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>>.Ok(entries);
            }
        }

        // This is reached only when all 50 pages were full. A library with exactly 50,000 entries
        // therefore fails too.
        return SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>>.Failed(
            "Biblioteka przekracza limit "
            + MaxEntriesPerLibrary.ToString(CultureInfo.InvariantCulture)
            + " wpisów.");
    }

    /// <summary>
    /// base_code, description and unit must be non-blank strings, and payload must be present.
    /// content_hash and source_declaration default to empty strings.
    /// </summary>
    internal static bool TryReadEntry(JsonElement row, out SharedKnrEntry? entry, out string? error)
    {
        entry = null;
        var baseCode = Str(row, "base_code");
        var description = Str(row, "description");
        var unit = Str(row, "unit");
        if (string.IsNullOrWhiteSpace(baseCode)
            || string.IsNullOrWhiteSpace(description)
            || string.IsNullOrWhiteSpace(unit))
        {
            error = "brak base_code / description / unit.";
            return false;
        }

        if (!row.TryGetProperty("payload", out var payloadEl))
        {
            error = "brak payload.";
            return false;
        }

        // On failure, TryParse supplies the error text, and entry stays null from the first
        // assignment.
        if (!SharedKnrPayloadJson.TryParse(payloadEl, out var payload, out error))
        {
            return false;
        }

        entry = new SharedKnrEntry(
            baseCode,
            description,
            unit,
            Str(row, "content_hash") ?? string.Empty,
            Str(row, "source_declaration") ?? string.Empty,
            payload!);
        error = null;
        return true;
    }

    /// <summary>
    /// Send is synchronous and blocks the calling thread. The anon key goes in both the apikey and
    /// Bearer headers.
    /// </summary>
    private (string? Body, string? Failure) Get(string path)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.TryAddWithoutValidation("apikey", _settings.AnonKey);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _settings.AnonKey);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            using var response = _http.Send(request);
            using var stream = response.Content.ReadAsStream();
            using var reader = new StreamReader(stream);
            // The body is read before the status check. On failure it is discarded, and only the
            // status code is reported.
            var body = reader.ReadToEnd();
            if (!response.IsSuccessStatusCode)
            {
                return (null,
                    "Wspólne biblioteki KNR HTTP " + ((int)response.StatusCode).ToString(
                        CultureInfo.InvariantCulture) + ".");
            }

            // A body of only whitespace counts as a failure, so callers never parse empty text.
            return string.IsNullOrWhiteSpace(body)
                ? (null, "Wspólne biblioteki KNR: pusta odpowiedź.")
                : (body, null);
        }
        catch (HttpRequestException ex)
        {
            return (null, "Wspólne biblioteki KNR: " + ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            // A client timeout surfaces as TaskCanceledException, and here it becomes a failure
            // string.
            return (null, "Wspólne biblioteki KNR: timeout — " + ex.Message);
        }
    }

    /// <summary>
    /// A value that is not a string, such as a number or JSON null, gives null. A numeric id
    /// therefore makes ListPublished skip that row.
    /// </summary>
    private static string? Str(JsonElement row, string name)
    {
        return row.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    /// <summary>
    /// A missing or unparsable date becomes null and does not fail the row.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement row, string name)
    {
        var raw = Str(row, name);
        return raw is not null
               && DateTimeOffset.TryParse(
                   raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : null;
    }
}
