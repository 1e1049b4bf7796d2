/*
 * Map builds, once per estimate, a lookup of multiplier triples keyed by position section index;
 * ForType reads one factor from it per position and type.
 */
namespace Cysator.Domain;

/// <summary>
/// Maps positions (<see cref="CysatorReadonlyPosition.SectionIndex"/>) to multiplier grids:
/// each multiplier block goes to the last position at a strictly smaller section index.
/// </summary>
public static class KnrPrecedingMultipliers
{
    public static IReadOnlyDictionary<int, (decimal Labor, decimal Material, decimal Equipment)> Map(
        CysatorReadonlyEstimate estimate)
    {
        ArgumentNullException.ThrowIfNull(estimate);

        var map = new Dictionary<int, (decimal, decimal, decimal)>();
        if (estimate.Multipliers.Count == 0)
        {
            return map;
        }

        var positionSections = new List<int>();
        foreach (var position in KnrLibraryExtractor.WalkPositions(estimate))
        {
            positionSections.Add(position.SectionIndex);
        }

        // Sorted ascending so that, in the loop below, the last section under the block is the
        // closest one before it: positions at 2, 5 and 9 with a block at 7 give 5, while a block
        // at 1 finds none and is skipped.
        positionSections.Sort();

        foreach (var multipliers in estimate.Multipliers.OrderBy(m => m.SectionIndex))
        {
            var bestSection = -1;
            foreach (var section in positionSections)
            {
                if (section < multipliers.SectionIndex)
                {
                    bestSection = section;
                }
            }

            if (bestSection < 0)
            {
                continue;
            }

            // Blocks are visited in section order, so when two follow the same position (blocks at
            // 6 and 8 with positions 5 and 9) the later one overwrites; null factors become 1.
            map[bestSection] = (
                multipliers.Labor.Value ?? 1m,
                multipliers.Material.Value ?? 1m,
                multipliers.Equipment.Value ?? 1m);
        }

        return map;
    }

    /// <summary>Multiplier for one backbone type (R/M/S); 1 when the preceding grid does not scale it.</summary>
    public static decimal ForType(
        IReadOnlyDictionary<int, (decimal Labor, decimal Material, decimal Equipment)> map,
        int positionSectionIndex,
        string rmsType)
    {
        ArgumentNullException.ThrowIfNull(map);

        if (!map.TryGetValue(positionSectionIndex, out var value))
        {
            return 1m;
        }

        // A stored 0 is treated like 1, as is any type other than R, M or S.
        return rmsType switch
        {
            "R" => value.Labor == 0m ? 1m : value.Labor,
            "M" => value.Material == 0m ? 1m : value.Material,
            "S" => value.Equipment == 0m ? 1m : value.Equipment,
            _ => 1m
        };
    }
}
