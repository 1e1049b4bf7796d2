using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>Odczyt odpowiedzi portali ogłoszeń (BZP, TED) jako <see cref="TenderNotice"/> — bez sieci.
/// Odpowiedź, której nie da się odczytać, daje pustą listę, a nie wyjątek: jeden zły dzień okna nie
/// przerywa wyszukiwania.</summary>
public static class TenderNoticeCatalog
{
    /// <summary>Zamawiający, gdy odpowiedź go nie podaje — rekord dokumentu wymaga niepustego.</summary>
    private const string UnknownBuyer = "nieznany zamawiający";

    private static readonly Regex UrlPattern = new(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex OcidPattern = new(@"ocds-[0-9a-z]+-[0-9a-z-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CpvPattern = new(@"\d{8}(-\d)?", RegexOptions.Compiled);

    /// <summary>Ogłoszenia tablicy BZP: tablica obiektów (lub obiekt z jedną tablicą) z polami
    /// <c>noticeNumber</c>, <c>tenderId</c> (OCID), <c>orderObject</c>, <c>organizationName</c>,
    /// <c>organizationProvince</c> (kod TERYT), <c>cpvCode</c>, <c>publicationDate</c> i treścią
    /// <c>htmlBody</c>, z której biorą się linki do dokumentów.</summary>
    public static IReadOnlyList<TenderNotice> ParseBzp(string text)
    {
        var notices = new List<TenderNotice>();
        foreach (var item in Items(text, "notices"))
        {
            var noticeId = Read(item, "noticeNumber") ?? Read(item, "bzpNumber") ?? Read(item, "objectId");
            if (noticeId is null)
            {
                continue;
            }

            var province = Read(item, "organizationProvince");
            var body = Read(item, "htmlBody");
            var attachments = body is null
                ? []
                : UrlPattern.Matches(WebUtility.HtmlDecode(body))
                    .Select(m => m.Value.TrimEnd('.', ',', ';', ')'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(url => new TenderAttachmentLink(url, null))
                    .ToArray();
            notices.Add(new TenderNotice(
                noticeId,
                Read(item, "tenderId"),
                Read(item, "organizationName") ?? UnknownBuyer,
                TenderRegionCodes.FromTeryt(province) ?? province,
                null,
                FirstCpv(Read(item, "cpvCode")),
                Read(item, "orderObject") ?? string.Empty,
                ReadDate(Read(item, "publicationDate")),
                attachments));
        }

        return notices;
    }

    /// <summary>Wyniki TED Search API v3: <c>{"notices":[{ND,PD,TI,CY,OL,RC,…}],"totalNoticeCount":n}</c>.
    /// TI to tytuł w wielu językach (polski, potem angielski, potem pierwszy), RC — kody NUTS miejsca
    /// realizacji.</summary>
    public static IEnumerable<TenderNotice> ParseTed(string text)
    {
        var notices = new List<TenderNotice>();
        foreach (var item in Items(text, "notices"))
        {
            var noticeId = Read(item, "ND") ?? Read(item, "publication-number");
            if (noticeId is null)
            {
                continue;
            }

            var nuts = ReadLanguage(item, "RC");
            notices.Add(new TenderNotice(
                noticeId,
                null,
                ReadLanguage(item, "buyer-name") ?? UnknownBuyer,
                nuts is null ? null : TenderRegionCodes.FromNuts(nuts[..Math.Min(4, nuts.Length)]) ?? TenderRegionCodes.FromNuts(nuts[..Math.Min(3, nuts.Length)]),
                nuts,
                FirstCpv(ReadLanguage(item, "classification-cpv")),
                ReadLanguage(item, "TI") ?? string.Empty,
                ReadDate(ReadLanguage(item, "PD")),
                []));
        }

        return notices;
    }

    /// <summary>Tylko roboty budowlane w województwach zapytania: CPV z prefiksem zapytania (ogłoszenie
    /// bez CPV zostaje — przyszło z zapytania o roboty), a przy pustej liście województw — wszystkie.</summary>
    public static IEnumerable<TenderNotice> FilterConstruction(IEnumerable<TenderNotice> notices, TenderSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(notices);
        ArgumentNullException.ThrowIfNull(query);
        return notices.Where(n =>
            (n.Cpv is null || n.Cpv.StartsWith(query.CpvPrefix, StringComparison.Ordinal))
            && (query.Voivodeships.Count == 0
                || query.Voivodeships.Any(v => TenderRegionCodes.MatchesVoivodeship(v, n.Voivodeship, n.Nuts))));
    }

    /// <summary>OCID postępowania: podany wprost, inaczej z adresu strony postępowania wśród linków,
    /// inaczej z tekstu (np. treści ogłoszenia); <c>null</c>, gdy nigdzie go nie ma.</summary>
    public static string? ResolveOcid(string? ocid, IReadOnlyList<TenderAttachmentLink> attachments, string? text)
    {
        if (!string.IsNullOrWhiteSpace(ocid))
        {
            return ocid.Trim();
        }

        foreach (var link in attachments ?? [])
        {
            var fromUrl = TenderProceedingPage.TryReadOcid(link.Url);
            if (fromUrl is not null)
            {
                return fromUrl;
            }
        }

        var match = text is null ? Match.Empty : OcidPattern.Match(text);
        return match.Success ? match.Value : null;
    }

    /// <summary>Kształt próbki odpowiedzi BZP do dziennika przebiegu: ile elementów i jakie pola ma
    /// pierwszy — po to, by zmiana formatu portalu była widoczna w dzienniku.</summary>
    public static string DescribeBzpSample(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "BZP próbka: pusta odpowiedź";
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var items = root.ValueKind == JsonValueKind.Array ? root : FirstArray(root);
            var described = items is { } array
                ? $"tablica {array.GetArrayLength()} elementów" + (array.GetArrayLength() > 0 ? "; pola: " + Keys(array[0]) : string.Empty)
                : $"obiekt bez tablicy; pola: {Keys(root)}";
            return "BZP próbka: " + described;
        }
        catch (JsonException)
        {
            return $"BZP próbka: nie JSON ({text.Length} znaków)";
        }
    }

    private static string Keys(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object
            ? string.Join(", ", element.EnumerateObject().Select(p => p.Name).Take(15))
            : element.ValueKind.ToString();

    /// <summary>Elementy odpowiedzi: sama tablica albo tablica pod <paramref name="preferred"/> lub pierwsza
    /// tablica obiektu. Nie-JSON daje pustą listę.</summary>
    private static IReadOnlyList<JsonElement> Items(string text, string preferred)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            JsonElement? array = root.ValueKind == JsonValueKind.Array
                ? root
                : root.ValueKind == JsonValueKind.Object && root.TryGetProperty(preferred, out var named) && named.ValueKind == JsonValueKind.Array
                    ? named
                    : FirstArray(root);
            // Clone, because the elements outlive the document.
            return array is { } items
                ? items.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object).Select(i => i.Clone()).ToArray()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static JsonElement? FirstArray(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
            ? root.EnumerateObject().Select(p => p.Value).Cast<JsonElement?>().FirstOrDefault(v => v!.Value.ValueKind == JsonValueKind.Array)
            : null;

    /// <summary>Pole tekstowe lub liczbowe, nazwa bez względu na wielkość liter; puste daje <c>null</c>.</summary>
    private static string? Read(JsonElement item, string name)
    {
        foreach (var property in item.EnumerateObject())
        {
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Number => property.Value.GetRawText(),
                _ => null
            };
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        return null;
    }

    /// <summary>Pole TED: tekst, tablica (pierwszy element) albo obiekt językowy (pol, eng, pierwszy).</summary>
    private static string? ReadLanguage(JsonElement item, string name)
    {
        foreach (var property in item.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return Flatten(property.Value);
            }
        }

        return null;
    }

    private static string? Flatten(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString()!.Trim();
            case JsonValueKind.Number:
                return value.GetRawText();
            case JsonValueKind.Array:
                return value.EnumerateArray().Select(Flatten).FirstOrDefault(v => v is not null);
            case JsonValueKind.Object:
                foreach (var language in new[] { "pol", "eng" })
                {
                    if (value.TryGetProperty(language, out var text) && Flatten(text) is { } found)
                    {
                        return found;
                    }
                }

                return value.EnumerateObject().Select(p => Flatten(p.Value)).FirstOrDefault(v => v is not null);
            default:
                return null;
        }
    }

    private static string? FirstCpv(string? raw)
    {
        var match = raw is null ? Match.Empty : CpvPattern.Match(raw);
        return match.Success ? match.Value : null;
    }

    /// <summary>Data publikacji; TED podaje ją z samą strefą (<c>2026-03-02+01:00</c>).</summary>
    private static DateTimeOffset? ReadDate(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed;
        }

        var dated = Regex.Match(raw, @"^(\d{4}-\d{2}-\d{2})([+-]\d{2}:\d{2}|Z)?$");
        return dated.Success && DateTimeOffset.TryParse(
                dated.Groups[1].Value + "T00:00:00" + (dated.Groups[2].Success ? dated.Groups[2].Value : "Z"),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed)
            ? parsed
            : null;
    }
}
