using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>eZamówienia MP public API — same adresy używa aplikacja (mp-readmodels + mp-web config).</summary>
public static class TenderEzamowienia
{
    public const string DefaultOrigin = "https://ezamowienia.gov.pl";

    /// <summary>Origin of the portal: <see cref="DefaultOrigin"/>, unless <see cref="TenderSearchQueries.UseOrigin"/>
    /// points it at another https origin (a stand-in on this machine).</summary>
    public static string Origin { get; internal set; } = DefaultOrigin;

    public const string ConfigPath = "/mp-web/api/v1/Config";

    public const string ListPath = "/mp-readmodels/api/Search/GetTenderDocuments";

    public const string DownloadPath = "/mp-readmodels/api/Tender/DownloadDocument";

    public const string PublishedState = "Published";

    public static string ConfigUrl => Origin + ConfigPath;

    public static string ListUrl(string ocid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ocid);
        // The id is trimmed and escaped as a data string, so characters such as / or & inside it
        // cannot break the query.
        return Origin + ListPath + "?tenderId=" + Uri.EscapeDataString(ocid.Trim());
    }

    public static string DownloadUrl(string ocid, string objectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ocid);
        ArgumentException.ThrowIfNullOrWhiteSpace(objectId);
        // Both ids become escaped path segments after the download path, so ocid T1 and object D2
        // give .../DownloadDocument/T1/D2 on the current origin.
        return Origin + DownloadPath + "/" +
               Uri.EscapeDataString(ocid.Trim()) + "/" +
               Uri.EscapeDataString(objectId.Trim());
    }

    /// <summary>Wyciągnięcie ObjectId z linku do DownloadDocument (Source w rekordach szukania).</summary>
    public static bool TryObjectIdFromUrl(string? url, out string objectId)
    {
        objectId = string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // A URL that is not absolute on its own is retried with Origin prepended, so a relative
        // download path from search records also parses.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            !Uri.TryCreate(Origin + url, UriKind.Absolute, out uri))
        {
            return false;
        }

        const string marker = "/mp-readmodels/api/Tender/DownloadDocument/";
        var path = uri.AbsolutePath;
        // The marker is found case-insensitively anywhere in the path, so whatever prefix comes
        // before it does not matter.
        var at = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            return false;
        }

        // The segment after the last slash is the object id, and at least one segment must come
        // before it. A tail of T1/D2 gives D2, while a tail of just D2, or one with an empty last
        // segment, fails. Slashes at both ends are trimmed first, so a trailing slash is
        // tolerated.
        var tail = path[(at + marker.Length)..].Trim('/');
        var lastSlash = tail.LastIndexOf('/');
        if (lastSlash < 0 || lastSlash == tail.Length - 1)
        {
            return false;
        }

        // The id is unescaped, and an id that unescapes to nothing still reports failure.
        objectId = Uri.UnescapeDataString(tail[(lastSlash + 1)..]);
        return objectId.Length > 0;
    }

    public static TenderEzamowieniaConfig ParseConfig(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        // Invalid JSON makes JsonDocument.Parse throw rather than fall back to defaults.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var queryRaw = Read(root, "apiUrlQuery");
        var commandRaw = Read(root, "apiUrlCommand");
        // A missing, non-string or blank value falls back to the default path.
        var query = string.IsNullOrWhiteSpace(queryRaw) ? "/mp-readmodels/api" : queryRaw;
        var command = string.IsNullOrWhiteSpace(commandRaw) ? "/mp-web" : commandRaw;

        var extensions = new List<string>();
        if (root.TryGetProperty("allowedFileExtensions", out var extValue) &&
            extValue.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in extValue.EnumerateArray())
            {
                // Only non-blank string entries are kept, so numbers and other kinds in the array
                // are skipped. A missing array leaves the list empty.
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    extensions.Add(item.GetString()!);
                }
            }
        }

        return new TenderEzamowieniaConfig(query, command, extensions);
    }

    public static IReadOnlyList<TenderEzamDocument> ParseList(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        JsonElement array;
        // The list may arrive as a bare array or inside an items property. Any other shape yields
        // an empty list rather than an error.
        if (root.ValueKind == JsonValueKind.Array)
        {
            array = root;
        }
        else if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            array = items;
        }
        else
        {
            return [];
        }

        var result = new List<TenderEzamDocument>();
        foreach (var item in array.EnumerateArray())
        {
            // Read returns numbers as text, so a numeric objectId is accepted. Entries with no
            // usable id are skipped.
            var objectId = Read(item, "objectId");
            if (objectId is null)
            {
                continue;
            }

            var document = new TenderEzamDocument(
                objectId,
                Read(item, "name"),
                Read(item, "fileName"),
                Read(item, "url"),
                Read(item, "tenderDocumentState"),
                ReadDate(item, "createDate"),
                ReadDate(item, "publishedDate"),
                ReadDate(item, "deleteDate"),
                Read(item, "deleteReason"));
            // Only documents with no delete date and a Published state pass. An unparsable delete
            // date reads as null, so such a document is kept.
            if (!document.IsActive)
            {
                continue;
            }

            result.Add(document);
        }

        return result;
    }

    /// <summary>
    /// Matches ki only as a whole word, in any case, so it does not fire inside longer words.
    /// </summary>
    private static readonly Regex KiToken = new(
        @"\bki\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Tylko to, co ma sens dla stawki — rozszerzenie + nazwa.</summary>
    public static bool ShouldDownload(string? name, string? fileName)
    {
        // The extension comes from fileName when present and from name otherwise.
        var ext = Path.GetExtension(fileName ?? name ?? string.Empty);
        var hay = KnrSearchText.Fold(((name ?? string.Empty) + " " + (fileName ?? string.Empty)).Trim());

        // A price-like name wins over non-price words, so a name containing both kosztorys and
        // projekt is still downloaded.
        if (LooksLikePrice(hay, ext))
        {
            return true;
        }

        if (LooksLikeNonPrice(hay))
        {
            return false;
        }

        // With no hint either way, only zip and spreadsheet files are taken: dane.xlsx is
        // downloaded and opis.pdf is not.
        return HasExtension(ext, ".zip") || HasExtension(ext, ".xls") || HasExtension(ext, ".xlsx");
    }

    public static bool IsPriceAttachment(string? name, string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? name ?? string.Empty);
        var hay = KnrSearchText.Fold(((name ?? string.Empty) + " " + (fileName ?? string.Empty)).Trim());
        return LooksLikePrice(hay, ext);
    }

    public static bool IsNonPriceAttachment(string? name, string? fileName)
    {
        var hay = KnrSearchText.Fold(((name ?? string.Empty) + " " + (fileName ?? string.Empty)).Trim());
        return LooksLikeNonPrice(hay);
    }

    private static bool LooksLikePrice(string hay, string ext) =>
        HasExtension(ext, ".cysator") ||
        hay.Contains("kosztorys", StringComparison.Ordinal) ||
        hay.Contains("przedmiar", StringComparison.Ordinal) ||
        hay.Contains("inwestorski", StringComparison.Ordinal) ||
        KiToken.IsMatch(hay);

    private static bool LooksLikeNonPrice(string hay)
    {
        // Empty text carries no hints, so ShouldDownload falls through to its extension check.
        if (hay.Length == 0)
        {
            return false;
        }

        // Short tokens use word-boundary regexes so they match only as separate words. Longer
        // stems match anywhere as substrings.
        return hay.Contains("projekt", StringComparison.Ordinal) ||
               hay.Contains("rysun", StringComparison.Ordinal) ||
               hay.Contains("pzt", StringComparison.Ordinal) ||
               hay.Contains("stwior", StringComparison.Ordinal) ||
               Regex.IsMatch(hay, @"\bsst\b") ||
               Regex.IsMatch(hay, @"\bsor\b") ||
               hay.Contains("decyzj", StringComparison.Ordinal) ||
               hay.Contains("uzgodnien", StringComparison.Ordinal) ||
               hay.Contains("geotechnik", StringComparison.Ordinal) ||
               Regex.IsMatch(hay, @"\bswz\b");
    }

    /// <summary>
    /// Lower number means earlier in the queue: 0 for .cysator, 1 for estimate names, 2 for quantity
    /// lists, 3 spreadsheets, 4 archives, 5 everything else.
    /// </summary>
    public static int Priority(string? name, string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? name ?? string.Empty);
        var hasKiToken = KiToken.IsMatch(KnrSearchText.Fold(((name ?? string.Empty) + " " + (fileName ?? string.Empty)).Trim()));
        var folded = KnrSearchText.Fold(((name ?? string.Empty) + " " + (fileName ?? string.Empty)).Trim());

        // Checks run in order and the first hit wins. So przedmiar.xlsx ranks 2 rather than 3, and
        // a .cysator file ranks 0 whatever its name.
        if (HasExtension(ext, ".cysator"))
        {
            return 0;
        }

        if (folded.Contains("kosztorys", StringComparison.Ordinal) || folded.Contains("inwestorski", StringComparison.Ordinal) || hasKiToken)
        {
            return 1;
        }

        if (folded.Contains("przedmiar", StringComparison.Ordinal))
        {
            return 2;
        }

        if (HasExtension(ext, ".xls") || HasExtension(ext, ".xlsx"))
        {
            return 3;
        }

        if (HasExtension(ext, ".zip"))
        {
            return 4;
        }

        return 5;
    }

    /// <summary>Pierwsze do kolejki, nie przez API.</summary>
    public static int Priority(TenderAttachmentLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        // With no FileName, the last segment of the trimmed URL stands in. The raw FileName goes
        // in as name and the derived value as fileName, so a blank FileName ranks by the URL
        // segment alone.
        var fileName = string.IsNullOrWhiteSpace(link.FileName)
            ? Path.GetFileName(link.Url.Trim().Trim('/'))
            : link.FileName;
        return Priority(link.FileName, fileName);
    }

    private static bool HasExtension(string ext, string expected) =>
        ext.Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank strings, and kinds other than string or number, read as null. Numbers come back as
    /// their raw JSON text.
    /// </summary>
    private static string? Read(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString(),
            JsonValueKind.Number => value.ToString(),
            _ => null
        };
    }

    private static DateTimeOffset? ReadDate(JsonElement element, string name)
    {
        var raw = Read(element, name);
        // Parsing uses the invariant culture and treats a timestamp without an offset as UTC. Text
        // that does not parse reads as null.
        return raw is not null && DateTimeOffset.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed)
            ? parsed
            : null;
    }
}

public sealed class TenderEzamowieniaConfig
{
    public TenderEzamowieniaConfig(
        string apiUrlQuery,
        string apiUrlCommand,
        IReadOnlyList<string> allowedFileExtensions)
    {
        ArgumentNullException.ThrowIfNull(allowedFileExtensions);
        // Blank values fall back to the default paths and other values are trimmed. The extension
        // list is copied into an array.
        ApiUrlQuery = string.IsNullOrWhiteSpace(apiUrlQuery) ? "/mp-readmodels/api" : apiUrlQuery.Trim();
        ApiUrlCommand = string.IsNullOrWhiteSpace(apiUrlCommand) ? "/mp-web" : apiUrlCommand.Trim();
        AllowedFileExtensions = allowedFileExtensions.ToArray();
    }

    public string ApiUrlQuery { get; }

    public string ApiUrlCommand { get; }

    public IReadOnlyList<string> AllowedFileExtensions { get; }

    /// <summary>
    /// These hard-coded defaults use the same paths ParseConfig falls back to, with extension names
    /// in upper case.
    /// </summary>
    public static TenderEzamowieniaConfig Known { get; } = new(
        "/mp-readmodels/api",
        "/mp-web",
        [
            "CYSATOR", "XLS", "XLSX", "PDF", "ZIP", "RDS7"
        ]);
}

/// <summary>Rekord listy dokumentów (ObjectId, nazwa, URL gotowy do DownloadDocument).</summary>
public sealed class TenderEzamDocument
{
    public TenderEzamDocument(
        string objectId,
        string? name,
        string? fileName,
        string? url,
        string? state,
        DateTimeOffset? createDate,
        DateTimeOffset? publishedDate,
        DateTimeOffset? deleteDate,
        string? deleteReason)
    {
        // The object id is required and stored trimmed; every other field may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(objectId);
        ObjectId = objectId.Trim();
        Name = name;
        FileName = fileName;
        Url = url;
        State = state;
        CreateDate = createDate;
        PublishedDate = publishedDate;
        DeleteDate = deleteDate;
        DeleteReason = deleteReason;
    }

    public string ObjectId { get; }

    public string? Name { get; }

    public string? FileName { get; }

    public string? Url { get; }

    public string? State { get; }

    public DateTimeOffset? CreateDate { get; }

    public DateTimeOffset? PublishedDate { get; }

    public DateTimeOffset? DeleteDate { get; }

    public string? DeleteReason { get; }

    /// <summary>
    /// The state is compared without regard to case, so "published" in lower case also counts.
    /// </summary>
    public bool IsActive =>
        DeleteDate is null &&
        string.Equals(State, TenderEzamowienia.PublishedState, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The link's URL comes from DownloadUrl, which throws on a blank ocid.
    /// </summary>
    public TenderAttachmentLink ToDownloadLink(string ocid) =>
        new(
            TenderEzamowienia.DownloadUrl(ocid, ObjectId),
            FileName,
            ObjectId);
}
