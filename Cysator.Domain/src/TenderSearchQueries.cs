using System.Globalization;
using System.Text.Json;

namespace Cysator.Domain;

/// <summary>Zapytania do portali publikacji. Bez konfiguracji, HTTP i UI — sama walidacja i
/// budowanie żądań są testowalne samodzielnie.</summary>
public static class TenderSearchQueries
{
    /// <summary>Adres punktu publicznego BZP — wprost z OpenAPI portalu, nie jako wzorzec.</summary>
    public static string BzpNoticePath => TenderEzamowienia.Origin + "/mo-board/api/v1/notice";

    /// <summary>Punkt wyszukiwania TED (TED Search API v3).</summary>
    public const string DefaultTedSearchUrl = "https://api.ted.europa.eu/v3/notices/search";

    public static string TedSearchUrl { get; private set; } = DefaultTedSearchUrl;

    /// <summary>Serves BZP, TED and the e-Zamówienia portal from one https origin (client.json "publicDataUrl",
    /// e.g. a stand-in on this machine), each real address keeping its path; null restores the real hosts.</summary>
    public static void UseOrigin(Uri? origin)
    {
        TenderEzamowienia.Origin = origin?.GetLeftPart(UriPartial.Authority) ?? TenderEzamowienia.DefaultOrigin;
        TedSearchUrl = origin is null ? DefaultTedSearchUrl : new Uri(origin, new Uri(DefaultTedSearchUrl).AbsolutePath).AbsoluteUri;
    }

    /// <summary>CPV „roboty budowlane" — cała gałąź 45.</summary>
    public const string CpvConstruction = "45";

    /// <summary>Tylko ogłoszenia o zamówieniu, nie plany postępowań ani umowy ramowe.</summary>
    public const string BzpNoticeType = "ContractNotice";

    /// <summary>Tylko roboty budowlane.</summary>
    public const string BzpOrderTypeWorks = "Works";

    /// <summary>Liczba pozycji na stronę zapytania do BZP.</summary>
    public const int BzpPageSize = 100;

    /// <summary>Najwyżej 30 żądań na minutę do BZP.</summary>
    public const int BzpMaxPerMinute = 30;

    /// <summary>Najwyżej 700 żądań na minutę do TED.</summary>
    public const int TedMaxPerMinute = 700;

    /// <summary>
    /// 2 s between requests is 30 per minute, matching BzpMaxPerMinute.
    /// </summary>
    public static readonly TimeSpan BzpMinInterval = TimeSpan.FromSeconds(2);

    /// <summary>Parametry zapytania do BZP: ogłoszenia o zamówieniu na roboty budowlane
    /// opublikowane w oknie zapytania.</summary>
    public static IReadOnlyDictionary<string, string> BzpNotice(TenderSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Only the publication window and page size are sent. Voivodeships and the CPV prefix do
        // not reach the BZP request.
        return new Dictionary<string, string>
        {
            ["NoticeType"] = BzpNoticeType,
            ["OrderType"] = BzpOrderTypeWorks,
            ["PublicationDateFrom"] = FormatBzpDate(query.From),
            ["PublicationDateTo"] = FormatBzpDate(query.To),
            ["PageSize"] = BzpPageSize.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>Rozdrabnia okno na kolejne dni (UTC); każdy dzień jest osobnym zapytaniem,
    /// pierwszy i ostatni przycięte do granic okna.</summary>
    public static IReadOnlyList<TenderSearchQuery> BzpDayWindows(TenderSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // An inverted window throws, because otherwise the loop below would produce no windows.
        if (query.To < query.From)
        {
            throw new ArgumentOutOfRangeException(nameof(query), "PublicationDateTo earlier than From.");
        }

        List<TenderSearchQuery> days = [];
        // Days start at UTC midnight of From's UTC date.
        DateTimeOffset day = new(query.From.UtcDateTime.Date, TimeSpan.Zero);
        for (; day <= query.To.UtcDateTime; day = day.AddDays(1))
        {
            // For From = 10th 15:00Z and To = 12th 08:00Z, the windows are 10th
            // 15:00–23:59:59.9999999, all of the 11th, and 12th 00:00–08:00.
            DateTimeOffset from = day < query.From ? query.From : day;
            // Each day ends one tick before the next midnight, so consecutive windows never
            // overlap.
            DateTimeOffset to = day.AddDays(1).AddTicks(-1);
            if (to > query.To)
            {
                to = query.To;
            }

            days.Add(new TenderSearchQuery(query.Voivodeships, from, to, query.CpvPrefix));
        }

        return days;
    }

    /// <summary>Formatuje czas w UTC jako <c>yyyy-MM-ddTHH:mm:ss</c>, bez sufiksu strefy.</summary>
    public static string FormatBzpDate(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Zapytanie do TED: roboty budowlane z gałęzi CPV, wybrane województwa jako kody
    /// NUTS zamawiającego, okres publikacji obcięty po stronie zapytania.</summary>
    public static string TedBody(TenderSearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Names that are not voivodeships are dropped. Duplicates are removed, e.g. a name and its
        // code given twice.
        string[] nutsCodes = [.. query.Voivodeships
            .Select(TenderRegionCodes.ToNuts)
            .Where(n => n is not null)
            .Select(n => n!)
            .Distinct(StringComparer.Ordinal)];
        // With no usable codes, the region clause is left out and all regions are searched.
        string region = nutsCodes.Length == 0
            ? string.Empty
            : " AND (" + string.Join(" OR ", nutsCodes.Select(n => "buyer-nuts=" + n)) + ")";
        // Dates are cut to UTC days with both ends inclusive, so the time of day in the window is
        // ignored.
        string text = "classification-cpv=" + query.CpvPrefix + "* AND publication-date>=" +
            query.From.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + " AND publication-date<=" +
            query.To.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + region;

        // Only the first page of 50 results is requested.
        Dictionary<string, object> body = new()
        {
            ["query"] = text,
            ["fields"] = new[] { "ND", "PD", "TI", "CY", "OL", "RC" },
            ["limit"] = 50,
            ["page"] = 1,
            ["scope"] = 3
        };
        return JsonSerializer.Serialize(body);
    }
}
