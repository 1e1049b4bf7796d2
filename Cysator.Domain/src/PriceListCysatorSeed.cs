/*
 * Builds price list items from the resource dictionary of a CYSATOR estimate, and merges item
 * lists that share a dedup key. Each usable entry becomes one item whose only possible source is
 * the price read from the file, aggregated through PriceAggregation. Merge pools the sources of
 * matching items and aggregates them again.
 */
namespace Cysator.Domain;

/// <summary>
/// Pozycje listy cen (RMS) z bieżącego pliku CYSATOR.
/// </summary>
public static class PriceListCysatorSeed
{
    public static IReadOnlyList<PriceListItem> FromEstimate(CysatorReadonlyEstimate estimate, string fileName, DateTimeOffset fileDate)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var items = new List<PriceListItem>();
        foreach (var entry in estimate.ResourceDictionary)
        {
            var type = CysatorStoredPreviewRules.RmsType(entry.Type);
            // Entries whose type maps to no RMS type are skipped, as are entries with neither a
            // name nor an index.
            if (type.Length == 0)
            {
                continue;
            }

            var name = CysatorDisplayText.ForName(entry.Name);
            var index = (entry.SourceId ?? string.Empty).Trim();
            var unit = CysatorDisplayText.ForName(entry.Unit);
            if (name.Length == 0 && index.Length == 0)
            {
                continue;
            }

            var price = ReadPrice(entry);
            var sources = new List<PriceObservation>();
            if (price is { } value)
            {
                // The unit factor is 1, so the CYSATOR price is taken as already per the item's unit.
                // "j.m." stands in when the unit is blank.
                sources.Add(new PriceObservation(value, unit.Length == 0 ? "j.m." : unit, 1m, fileName, fileDate, PriceObservationKind.CysatorFile, "plik CYSATOR " + fileName));
            }

            // Every call issues fresh GUIDs, so reading the same file twice gives different item
            // ids. An entry without a parsed price yields an item with no sources and a null net
            // price.
            items.Add(PriceAggregation.BuildItem(Guid.NewGuid().ToString("D"), type, index, name, unit, sources));
        }

        return items;
    }

    public static IReadOnlyList<PriceListItem> Merge(IEnumerable<PriceListItem> incoming)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        var byKey = new Dictionary<string, PriceListItem>(StringComparer.Ordinal);
        foreach (var item in incoming)
        {
            // The first item seen for a key keeps its id and type. Index, name and unit are taken
            // from the later item only where the first item's values are empty.
            if (byKey.TryGetValue(item.DedupKey, out var existing))
            {
                var sources = existing.Sources.Concat(item.Sources).ToArray();
                byKey[item.DedupKey] = PriceAggregation.BuildItem(
                    existing.Id,
                    existing.Type,
                    existing.Index.Length > 0 ? existing.Index : item.Index,
                    existing.Name.Length > 0 ? existing.Name : item.Name,
                    existing.Unit.Length > 0 ? existing.Unit : item.Unit,
                    sources);
            }
            else
            {
                byKey[item.DedupKey] = item;
            }
        }

        // The output is ordered by type (ordinal), then by index and name ignoring case, not in
        // input order.
        return byKey.Values
            .OrderBy(i => i.Type, StringComparer.Ordinal)
            .ThenBy(i => i.Index, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static decimal? ReadPrice(CysatorReadonlyResourceDictionaryEntry entry)
    {
        // A parsed purchase price wins over a parsed catalog price; the result is null when
        // neither is parsed with a value.
        var purchasePrice = entry.PurchasePrice;
        if (purchasePrice is { Status: CysatorStoredParseStatus.Parsed, Value: { } p })
        {
            return p;
        }

        return entry.CatalogPrice is { Status: CysatorStoredParseStatus.Parsed, Value: { } c } ? c : null;
    }
}
