/*
 * Compares the net prices of a current price list's items with those of a previous list, matching
 * by dedup key. It produces one row per current item, holding the change and a warning flag.
 */
namespace Cysator.Domain;

/// <summary>
/// Róznice cen miedzy listami.
/// </summary>
public sealed class PriceListDiffRow
{
    public PriceListDiffRow(string type, string index, string name, string unit, decimal? previousPrice, decimal? currentPrice, bool warning, bool missingSource)
    {
        Type = type;
        Index = index;
        Name = name;
        Unit = unit;
        PreviousPrice = previousPrice;
        CurrentPrice = currentPrice;
        Warning = warning;
        MissingSource = missingSource;
    }

    public string Type { get; }
    public string Index { get; }
    public string Name { get; }
    public string Unit { get; }
    public decimal? PreviousPrice { get; }
    public decimal? CurrentPrice { get; }

    /// <summary>
    /// Procent zmiany czyli o ile aktualna cena od poprzedniej.
    /// </summary>
    public decimal? PercentChange => PreviousPrice is { } previous and not 0m && CurrentPrice is { } current
        ? decimal.Round((current - previous) / previous * 100m, 2, MidpointRounding.AwayFromZero)
        : null;

    public bool Warning { get; }
    public bool MissingSource { get; }
}

public static class PriceListDiff
{
    public static readonly decimal WarningPercent = 15m;

    /// <summary>
    /// Porównanie cen netto miedzy poprzednia a biezaca lista.
    /// </summary>
    public static IReadOnlyList<PriceListDiffRow> Compare(PriceListDocument? previous, PriceListDocument current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Without a previous list, every row has no previous price and no warning. Duplicate dedup
        // keys in the previous list make ToDictionary throw.
        var previousByKey = previous?.Items.ToDictionary(i => i.DedupKey, StringComparer.Ordinal) ?? new Dictionary<string, PriceListItem>(StringComparer.Ordinal);
        var rows = new List<PriceListDiffRow>();
        foreach (var item in current.Items)
        {
            previousByKey.TryGetValue(item.DedupKey, out var old);
            // The warning uses the absolute change, unrounded and strictly above 15: 100 to 116
            // warns, while 100 to 85 does not. A null change compares as false.
            var change = old?.NetPrice is { } before and not 0m && item.NetPrice is { } now
                ? Math.Abs((now - before) / before * 100m)
                : (decimal?)null;
            rows.Add(new PriceListDiffRow(item.Type, item.Index, item.Name, item.Unit, old?.NetPrice, item.NetPrice, change > WarningPercent, item.HasNoSource));
        }

        // Items present only in the previous list produce no row.
        return rows;
    }
}
