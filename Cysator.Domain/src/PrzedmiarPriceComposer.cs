/*
 * Prices one position from R/M/S draft lines, either as a single rounded net unit price or as
 * per-kind components. Both paths skip accessory lines and add the rounded cost of lines that
 * carry an amount per unit. For lines already priced in the position's unit, each kind contributes
 * the median of its converted prices. Both return null when nothing contributes.
 */
namespace Cysator.Domain;

public static class PrzedmiarPriceComposer
{
    private static readonly string[] AccessoryMarkers = ["naroznik", "zakonczen", "akcesor"];

    /// <summary>
    /// Amounts are summed directly, while position-unit prices are grouped by kind and add one
    /// median per kind, so labor quotes of 10, 12 and 50 contribute 12, not 72. Here any non-null
    /// amount, even zero or negative, takes the amount branch and never reaches the unit check.
    /// </summary>
    public static decimal? TryUnitNet(string positionUnit, IReadOnlyList<RmsDraftLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var perUnit = new List<(RmsDraftKind Kind, decimal Price)>();
        var nets = 0m;
        var hasPart = false;
        foreach (var line in lines.Where(line => !IsAccessory(line)))
        {
            if (line.AmountPerUnit is { } amount)
            {
                nets += decimal.Round(line.UnitPriceNet * amount, 2, MidpointRounding.AwayFromZero);
                hasPart = true;
            }
            else if (MaterialNameKey.Unit(line.Unit) == MaterialNameKey.Unit(positionUnit)
                     && CatalogPriceLookup.TryConvert(line.UnitPriceNet, line.Unit, positionUnit, out var converted))
            {
                perUnit.Add((line.Kind, converted));
                hasPart = true;
            }
        }

        if (!hasPart) return null;
        var unitNet = nets;
        foreach (var group in perUnit.GroupBy(part => part.Kind))
        {
            // Median needs ascending input, hence the sort.
            var values = group.Select(part => part.Price).OrderBy(value => value).ToArray();
            unitNet += Median(values);
        }

        return decimal.Round(unitNet, 2, MidpointRounding.AwayFromZero);
    }

    /// Composes a per-unit R/M/S breakdown from the RMS draft.
    /// Lines with an amount per unit contribute their rounded cost; lines priced in
    /// the position unit contribute the median price of their kind. Accessories are
    /// skipped. Returns null when nothing composes, so callers keep the flat
    /// price instead of publishing an empty breakdown.
    public static IReadOnlyList<PrzedmiarRmsComponent>? TryComponents(
        string positionUnit, IReadOnlyList<RmsDraftLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var buckets = new Dictionary<RmsDraftKind, Bucket>();
        foreach (var line in lines.Where(line => !IsAccessory(line)))
        {
            // A bucket is made for every kind seen, even when none of its lines contributes. Such
            // buckets keep a zero price and are dropped below.
            if (!buckets.TryGetValue(line.Kind, out var bucket))
            {
                bucket = new Bucket();
                buckets[line.Kind] = bucket;
            }

            switch (line)
            {
                // Only positive amounts add cost here. A zero or negative amount falls through to
                // the position-unit check instead. The first line with an amount names the bucket.
                case { AmountPerUnit: { } amount and > 0 }:
                    bucket.Cost += decimal.Round(line.UnitPriceNet * amount, 2, MidpointRounding.AwayFromZero);
                    bucket.Name ??= line.Name;
                    break;
                case { } when MaterialNameKey.Unit(line.Unit) == MaterialNameKey.Unit(positionUnit)
                             && CatalogPriceLookup.TryConvert(line.UnitPriceNet, line.Unit, positionUnit, out var converted):
                    bucket.Direct.Add((converted, line.Name));
                    break;
            }
        }

        var components = new List<PrzedmiarRmsComponent>();
        // Components come out in fixed R, M, S order. The price is the summed amount cost plus the
        // median direct price. The name falls back to the middle direct line, the lower one when
        // the count is even: index 1 of 4.
        foreach (var kind in new[] { RmsDraftKind.R, RmsDraftKind.M, RmsDraftKind.S })
        {
            if (!buckets.TryGetValue(kind, out var bucket)) continue;
            var price = bucket.Cost;
            var name = bucket.Name;
            if (bucket.Direct.Count > 0)
            {
                var ordered = bucket.Direct.OrderBy(item => item.Price).ToArray();
                price += Median(ordered.Select(item => item.Price).ToArray());
                name ??= ordered[(ordered.Length - 1) / 2].Name;
            }

            // A kind without a positive price or a non-blank name is left out.
            if (price <= 0 || string.IsNullOrWhiteSpace(name)) continue;
            components.Add(new PrzedmiarRmsComponent(
                kind.ToString(), name, positionUnit, 1m, decimal.Round(price, 2, MidpointRounding.AwayFromZero)));
        }

        return components.Count == 0 ? null : components;
    }

    private static bool IsAccessory(RmsDraftLine line)
    {
        // Name, source title and URL are folded together, so a marker in any of them marks the
        // line as an accessory.
        var folded = KnrSearchText.Fold(line.Name + " " + line.SourceTitle + " " + line.SourceUrl);
        return AccessoryMarkers.Any(marker => folded.Contains(marker, StringComparison.Ordinal));
    }

    /// <summary>
    /// Expects an ascending, non-empty list, which both callers guarantee. An odd count returns the
    /// middle value and an even count the rounded mean of the two middle ones, so 10, 12, 15, 20
    /// gives 13.50.
    /// </summary>
    private static decimal Median(IReadOnlyList<decimal> values)
    {
        var middle = values.Count / 2;
        if (values.Count % 2 == 1) return values[middle];
        return decimal.Round((values[middle - 1] + values[middle]) / 2m, 2, MidpointRounding.AwayFromZero);
    }

    private sealed class Bucket
    {
        public decimal Cost { get; set; }
        public string? Name { get; set; }
        public List<(decimal Price, string Name)> Direct { get; } = new();
    }
}
