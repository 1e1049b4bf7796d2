/*
 * Finds a net reference price for a tender line by checking each catalog item for a matching index
 * key or name key. The item's price is converted into the requested unit, and the highest-scoring
 * candidate is kept. TryConvert is also used by CatalogOfferAppend to test unit compatibility and
 * derive coefficients.
 */
namespace Cysator.Domain;

/// <summary>
/// Finds a net reference price in a registry-linked catalog, converting the
/// best compatible accepted source into the requested tender unit.
/// </summary>
public static class CatalogPriceLookup
{
    public static decimal? NetPrice(
        IEnumerable<PriceListItem> items,
        string type,
        string name,
        string unit,
        string? index)
    {
        ArgumentNullException.ThrowIfNull(items);
        decimal? best = null;
        var bestScore = int.MinValue;
        var indexKey = MaterialNameKey.ByIndex(type, index ?? string.Empty, unit);
        var nameKey = MaterialNameKey.ByName(type, name, unit);
        // When the name normalizes to empty, name matching is disabled and only the index key can
        // match.
        var nameKnown = MaterialNameKey.Name(name).Length != 0;
        foreach (var catalogItem in items)
        {
            // Items without a positive net price never compete.
            if (catalogItem.NetPrice is not { } raw || raw <= 0m)
            {
                continue;
            }

            var indexMatch = indexKey is not null
                && MaterialNameKey.ByIndex(catalogItem.Type, catalogItem.Index, catalogItem.Unit) == indexKey;
            var nameMatch = nameKnown
                && MaterialNameKey.ByName(catalogItem.Type, catalogItem.Name, catalogItem.Unit) == nameKey;
            // A candidate must match by index or by name and must convert to a positive price in
            // the requested unit.
            if (!(indexMatch || nameMatch) || !TryConvert(raw, catalogItem.Unit, unit, out var price) || price <= 0m)
            {
                continue;
            }

            var sameUnit = MaterialNameKey.Unit(catalogItem.Unit) == MaterialNameKey.Unit(unit);
            // An index match adds 1000 and the same normalized unit adds 100, plus the accepted
            // source count. For example, a name match in the same unit with 3 sources scores 103,
            // which loses to an index match in another unit with 0 sources at 1000. On equal
            // scores the earlier item wins because the comparison is strict.
            var score = (indexMatch ? 1000 : 0)
                        + (sameUnit ? 100 : 0)
                        + catalogItem.AcceptedSourceCount;
            if (score > bestScore)
            {
                bestScore = score;
                best = price;
            }
        }

        return best;
    }

    /// <summary>
    /// Units that are equal after normalization only round the price to 4 places. Otherwise the
    /// price is divided by TenderUnitConvert's factor, so a price of 10 with factor 1000 becomes
    /// 0.01. The method fails when there is no factor, when the factor is not positive, or when the
    /// result rounds to 0.
    /// </summary>
    public static bool TryConvert(decimal price, string fromUnit, string toUnit, out decimal converted)
    {
        converted = 0m;
        var from = MaterialNameKey.Unit(fromUnit);
        var to = MaterialNameKey.Unit(toUnit);
        if (from == to)
        {
            converted = Math.Round(price, 4, MidpointRounding.AwayFromZero);
            return true;
        }

        if (!TenderUnitConvert.TryFactor(from, to, out var factor) || factor <= 0m)
        {
            return false;
        }

        converted = Math.Round(price / factor, 4, MidpointRounding.AwayFromZero);
        return converted > 0m;
    }
}
