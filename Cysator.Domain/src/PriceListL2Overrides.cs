/*
 * Maps list prices onto estimate resources by section index. Build indexes priced items twice: by
 * type plus index, and by type, name and unit. It then looks up each resource entry first by its
 * source id and otherwise by name and unit. Find runs the same lookup for a single entry.
 */
namespace Cysator.Domain;

/// <summary>
/// Most RMS -> L2: ceny z listy przypisane do indeksów sekcji CYSATOR (po indeksie albo po Typ+Nazwa+jm).
/// </summary>
public static class PriceListL2Overrides
{
    public static IReadOnlyDictionary<int, decimal> Build(CysatorReadonlyEstimate estimate, PriceListDocument list)
    {
        ArgumentNullException.ThrowIfNull(estimate);
        ArgumentNullException.ThrowIfNull(list);
        var hard = new Dictionary<string, PriceListItem>(StringComparer.OrdinalIgnoreCase);
        var soft = new Dictionary<string, PriceListItem>(StringComparer.Ordinal);
        // Items without a net price are left out, and a later item replaces an earlier one with
        // the same key.
        foreach (var item in list.Items.Where(i => i.NetPrice is not null))
        {
            if (item.Index.Length > 0)
            {
                hard[item.Type + "|" + item.Index] = item;
            }

            soft[PriceListKeys.Item(item.Type, string.Empty, item.Name, item.Unit)] = item;
        }

        var result = new Dictionary<int, decimal>();
        foreach (var entry in estimate.ResourceDictionary)
        {
            var type = CysatorStoredPreviewRules.RmsType(entry.Type);
            PriceListItem? hit = null;
            // A source id that finds no item still falls back to the name and unit lookup.
            if (!string.IsNullOrWhiteSpace(entry.SourceId) && hard.TryGetValue(type + "|" + entry.SourceId.Trim(), out var h))
            {
                hit = h;
            }
            else
            {
                var key = PriceListKeys.Item(type, string.Empty, CysatorDisplayText.ForName(entry.Name), CysatorDisplayText.ForName(entry.Unit));
                soft.TryGetValue(key, out hit);
            }

            if (hit?.NetPrice is { } price)
            {
                // Entries with no match get no key, and a repeated section index keeps the last
                // price found.
                result[entry.SectionIndex] = price;
            }
        }

        return result;
    }

    public static decimal? Find(PriceListDocument list, CysatorReadonlyResourceDictionaryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(entry);
        // The entry is wrapped in an estimate holding only itself, so both lookup tables are
        // rebuilt from the whole list on every call.
        var synth = new CysatorReadonlyEstimate(
            Array.Empty<CysatorReadonlyElement>(),
            Array.Empty<CysatorReadonlyPosition>(),
            [entry],
            Array.Empty<CysatorReadonlyMultipliers>(),
            Array.Empty<CysatorReadonlyOverhead>(),
            Array.Empty<CysatorReadonlyChecksum>(),
            Array.Empty<CysatorReadonlyUnassignedSection>(),
            null);
        return Build(synth, list).TryGetValue(entry.SectionIndex, out var value) ? value : null;
    }
}
