/*
 * Appends public merchant offers from draft lines to a draft price list as offer sources, either
 * merging each one into a matching catalog item or creating a new item. A line joins an existing
 * item only when its type, name and unit key matches and its unit converts into the item's unit
 * through CatalogPriceLookup.TryConvert. Every changed or new item is rebuilt through
 * PriceAggregation.BuildItem. The method returns true with a new document from WithItems only when
 * at least one line was appended; otherwise updated stays the input document.
 */
namespace Cysator.Domain;

/// <summary>
/// Non-destructively appends Polish public merchant offers to an existing price
/// catalog as <see cref="PriceObservationKind.Offer"/> sources.
/// </summary>
public static class CatalogOfferAppend
{
    public static bool TryAdd(
        PriceListDocument document,
        IReadOnlyList<RmsDraftLine> lines,
        DateTimeOffset observedAt,
        out PriceListDocument updated)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lines);
        updated = document;
        // Only draft documents accept offers. On every early false, updated is still the original
        // document.
        if (document.Status != PriceListStatus.Draft || lines.Count == 0)
        {
            return false;
        }

        var items = document.Items.ToList();
        var appended = 0;
        foreach (var line in lines)
        {
            // At most 40 lines are appended per call. Lines skipped for a rejected host or an
            // empty name do not count toward the cap.
            if (appended >= 40)
            {
                break;
            }

            // The host policy filters source URLs, and the uri it returns supplies the
            // observation's AbsoluteUri.
            if (!PublicOfferHostPolicy.TryAllow(line.SourceUrl, out var uri))
            {
                continue;
            }

            // R and S map to their own type codes, and any other kind falls into "M".
            var type = line.Kind switch
            {
                RmsDraftKind.R => "R",
                RmsDraftKind.S => "S",
                _ => "M"
            };
            // A name that normalizes to empty cannot form a name key, so the line is dropped.
            if (MaterialNameKey.Name(line.Name).Length == 0)
            {
                continue;
            }

            var key = MaterialNameKey.ByName(type, line.Name, line.Unit);
            var index = items.FindIndex(item =>
                MaterialNameKey.ByName(item.Type, item.Name, item.Unit) == key);
            // A key match whose units cannot be converted is treated as no match, so the offer
            // becomes a separate new item.
            if (index >= 0 && !CatalogPriceLookup.TryConvert(1m, line.Unit, items[index].Unit, out _))
            {
                index = -1;
            }

            var coefficient = 1m;
            var unit = line.Unit;
            if (index >= 0)
            {
                unit = items[index].Unit;
                // The coefficient is the reciprocal of converting a price of 1 from the line unit
                // into the item unit, rounded to 6 places. For example, a converted value of 0.25
                // gives a coefficient of 4. A zero or non-positive result falls back to 1.
                CatalogPriceLookup.TryConvert(1m, line.Unit, unit, out var productToItem);
                coefficient = productToItem == 0m
                    ? 1m
                    : Math.Round(1m / productToItem, 6, MidpointRounding.AwayFromZero);
                if (coefficient <= 0m)
                {
                    coefficient = 1m;
                }
            }

            // The observation keeps the line's own price and unit, while the coefficient relates
            // that unit to the item's unit. A blank source title is stored as null.
            var observation = new PriceObservation(
                line.UnitPriceNet,
                line.Unit,
                coefficient,
                string.IsNullOrWhiteSpace(line.SourceTitle) ? null : line.SourceTitle.Trim(),
                observedAt,
                PriceObservationKind.Offer,
                uri.AbsoluteUri);
            if (index >= 0)
            {
                var existing = items[index];
                // Id, type, index, name and unit are kept, and the new observation is placed after
                // the existing sources.
                items[index] = PriceAggregation.BuildItem(
                    existing.Id,
                    existing.Type,
                    existing.Index,
                    existing.Name,
                    existing.Unit,
                    existing.Sources.Concat([observation]).ToArray());
            }
            else
            {
                // A new item gets a fresh GUID, an empty index, and the trimmed name and unit.
                items.Add(PriceAggregation.BuildItem(
                    Guid.NewGuid().ToString("D"),
                    type,
                    string.Empty,
                    line.Name.Trim(),
                    line.Unit.Trim(),
                    [observation]));
            }

            appended++;
        }

        if (appended == 0)
        {
            return false;
        }

        updated = document.WithItems(items);
        return true;
    }
}
