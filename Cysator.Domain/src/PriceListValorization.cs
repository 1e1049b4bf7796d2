/*
 * Builds a new draft price list for a quarter from the previous document. Each net price is scaled
 * by the ratio of the current GUS value to the previous one: the wage ratio for type R items and
 * the price index ratio for all other items. Each scaled item gets a GUS observation added, and
 * its count, minimum and maximum are recomputed. Items with no price, or with no usable ratio, are
 * copied unchanged. The draft keeps the previous document's settings and refers to it by its id.
 */
namespace Cysator.Domain;

/// <summary>
/// Waloryzacja kwartalna cennika. Czynnik robocizny (typ R) liczony z wynagrodzeń,
/// a pozostałych pozycji ze wskaźnika cen, jako iloraz okresu bieżącego do poprzedniego;
/// szkic nowego kwartału klonowany z poprzedniego dokumentu.
/// </summary>
public static class PriceListValorization
{
    public static PriceListDocument CreateDraft(
        PriceListDocument previous,
        PriceListQuarter quarter,
        GusValorizationRecord? valorization,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(quarter);
        // A null valorization, a missing value or a zero previous value gives a null factor. When
        // a factor is null, the items it would apply to stay exactly as they were.
        var wageFactor = Factor(valorization?.WageCurrent, valorization?.WagePrevious);
        var priceIndexFactor = Factor(valorization?.PriceIndexCurrent, valorization?.PriceIndexPrevious);
        var items = previous.Items.Select(item =>
        {
            var factor = item.Type == "R" ? wageFactor : priceIndexFactor;
            if (item.NetPrice is not { } netPrice || factor is not { } byFactor)
            {
                return item;
            }

            // A net price of 100.00 with a factor of 1.052300 becomes 105.2300. The result is
            // rounded to four decimal places, with halves rounded away from zero.
            var scaled = decimal.Round(netPrice * byFactor, 4, MidpointRounding.AwayFromZero);
            var sources = item.Sources.ToList();
            if (valorization is not null)
            {
                sources.Add(new PriceObservation(
                    scaled,
                    item.Unit.Length == 0 ? "j.m." : item.Unit,
                    1m,
                    "GUS BDL",
                    createdAt,
                    PriceObservationKind.GusIndex,
                    valorization.SourceNote));
            }

            // The minimum and maximum are taken over every source's ConvertedPrice, including the
            // GUS observation just added. The count is the new number of sources.
            var converted = sources.Select(source => source.ConvertedPrice).ToArray();
            return new PriceListItem(
                item.Id,
                item.Type,
                item.Index,
                item.Name,
                item.Unit,
                scaled,
                sources,
                sources.Count,
                converted.Length == 0 ? null : converted.Min(),
                converted.Length == 0 ? null : converted.Max());
        }).ToArray();
        // A new id and schema version V1 are used, with Draft status. previous.Id is kept as the
        // link to the document this draft was cloned from.
        return new PriceListDocument(
            Guid.NewGuid().ToString("D"),
            PriceListDocument.SchemaVersionV1,
            quarter,
            PriceListStatus.Draft,
            items,
            previous.Settings,
            previous.Id,
            valorization,
            createdAt);
    }

    /// <remarks>Null gdy brak indeksu lub bazy (nie wolno dzielić przez zero).</remarks>
    public static decimal? Factor(decimal? current, decimal? previous) =>
        current is { } cur && previous is { } prev && prev != 0m
            ? decimal.Round(cur / prev, 6, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>Adnotacja pochodzenia danych GUS.</summary>
    public static string FormatSourceNote(DateTimeOffset fetchedAt, DateTimeOffset? producedAt, string seriesName) =>
        "GUS, data wytworzenia " + (producedAt?.ToString("yyyy-MM-dd") ?? "niepodana")
        + ", data pobrania " + fetchedAt.ToString("yyyy-MM-dd HH:mm")
        + ", przetworzone (" + seriesName + ")";
}
