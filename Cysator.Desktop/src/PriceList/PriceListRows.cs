/*
 * Wraps price-list domain objects as read-only grid rows whose properties are strings formatted
 * with Polish culture: price-list versions, their items, the price observations behind an item,
 * and the lines of a comparison between two lists. Each constructor rejects null, reads its source
 * once and sets every text then. Later changes to the source object therefore never reach the row.
 * Version and item rows keep the wrapped object reachable; source and diff rows hold only text. A
 * missing price or range shows as an em dash.
 */
namespace Cysator.Desktop.PriceList;

using Cysator.Domain;
using System.Globalization;

public sealed class PriceListVersionRow
{
    public PriceListVersionRow(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
        Quarter = document.Quarter.Label;
        // Every status other than Approved, not only a draft status, shows as "roboczy".
        Status = document.Status == PriceListStatus.Approved ? "zatwierdzony" : "roboczy";
        ItemCount = document.Items.Count.ToString(CultureInfo.GetCultureInfo("pl-PL"));
        // CreatedAt is shifted to the machine's local time zone before formatting, so the same
        // document can show a different hour on machines in other zones.
        Created = document.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.GetCultureInfo("pl-PL"));
    }

    public PriceListDocument Document { get; }

    public string Quarter { get; }

    public string Status { get; }

    public string ItemCount { get; }

    public string Created { get; }
}

public sealed class PriceListItemRow
{
    public PriceListItemRow(PriceListItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        Type = item.Type;
        Index = item.Index;
        Name = item.Name;
        Unit = item.Unit;
        // Polish culture uses a decimal comma: 12.5 becomes "12,50", and a null price becomes "—".
        NetPrice = item.NetPrice?.ToString("0.00", culture) ?? "—";
        Sources = item.AcceptedSourceCount.ToString(culture);
        // The range needs both bounds; if either is null the whole cell is a dash. For example, 10
        // and 12.3 give "10,00–12,30".
        MinMax = item.MinPrice.HasValue && item.MaxPrice.HasValue
            ? $"{item.MinPrice.Value.ToString("0.00", culture)}–{item.MaxPrice.Value.ToString("0.00", culture)}"
            : "—";
        // Empty rather than a dash, so the column stays blank for items that have a source.
        Warning = item.HasNoSource ? "brak źródła" : string.Empty;
    }

    public PriceListItem Item { get; }

    public string Type { get; }

    public string Index { get; }

    public string Name { get; }

    public string Unit { get; }

    public string NetPrice { get; }

    public string Sources { get; }

    public string MinMax { get; }

    public string Warning { get; }
}

public sealed class PriceSourceRow
{
    public PriceSourceRow(PriceObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        // Enum values without a Polish label fall back to the enum member name.
        Kind = observation.Kind switch
        {
            PriceObservationKind.Invoice => "faktura",
            PriceObservationKind.Offer => "oferta",
            PriceObservationKind.Manual => "ręczne",
            PriceObservationKind.CysatorFile => "plik CYSATOR",
            PriceObservationKind.GusIndex => "indeks GUS",
            PriceObservationKind.Tender => "przetarg",
            _ => observation.Kind.ToString(),
        };
        Price = observation.Price.ToString("0.00", culture);
        Converted = observation.ConvertedPrice.ToString("0.00", culture);
        // The factor suffix appears only when the factor is not exactly 1. "0.###" keeps up to
        // three decimals and drops trailing zeros: "kg" with 0.5 gives "kg ×0,5".
        Unit = observation.SourceUnit + (observation.UnitFactor == 1m
            ? string.Empty
            : $" ×{observation.UnitFactor.ToString("0.###", culture)}");
        Supplier = observation.Supplier ?? string.Empty;
        Date = observation.ObservedAt.ToLocalTime().ToString("yyyy-MM-dd", culture);
        Note = observation.SourceNote;
    }

    public string Kind { get; }

    public string Price { get; }

    public string Converted { get; }

    public string Unit { get; }

    public string Supplier { get; }

    public string Date { get; }

    public string Note { get; }
}

public sealed class PriceListDiffGridRow
{
    public PriceListDiffGridRow(PriceListDiffRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        Type = row.Type;
        Index = row.Index;
        Name = row.Name;
        Previous = row.PreviousPrice?.ToString("0.00", culture) ?? "—";
        Current = row.CurrentPrice?.ToString("0.00", culture) ?? "—";
        // A null change shows a dash; 7.24 gives "7,2%".
        Percent = row.PercentChange is { } percent ? percent.ToString("0.0", culture) + "%" : "—";
        // Null entries are filtered out before joining. No flags gives an empty string, and both
        // flags give ">±15%, brak źródła".
        Flags = string.Join(", ", new[]
        {
            row.Warning ? ">±15%" : null,
            row.MissingSource ? "brak źródła" : null,
        }.Where(x => x is not null));
    }

    public string Type { get; }

    public string Index { get; }

    public string Name { get; }

    public string Previous { get; }

    public string Current { get; }

    public string Percent { get; }

    public string Flags { get; }
}
