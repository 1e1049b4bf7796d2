/*
 * Precomputes, once per read-only estimate, what each position needs for an L2 calculation: the Kp
 * and Z rates and basis flags it inherits, the file multiplier record mapped to it, and the
 * section of each resource dictionary entry. Build reads estimate-level rates first, then division
 * rates scoped to each element's span. It resolves each element's rates through its enclosing
 * elements and stores one L2LocatedPosition per position section. Afterwards, lookups are plain
 * dictionary reads by position section (TryPosition) or by dictionary list index
 * (TryDictionarySection). VatFromFile carries the estimate-level V rate.
 */
using Cysator.Domain;

namespace Cysator.Calculation;

// Індекс L2-файлу: позиції з успадкованими нормативами Kp/Z (кошторис → розділ)
// та файловими множниками, плюс відповідність словника ресурсів секціям файлу.
internal sealed class L2EstimateIndex
{
    /// <summary>
    /// Keyed by position SectionIndex; filled only in Build and not changed afterwards.
    /// </summary>
    private readonly Dictionary<int, L2LocatedPosition> _positions;
    /// <summary>
    /// Maps a resource dictionary list index to the section index where that entry sits.
    /// </summary>
    private readonly Dictionary<int, int> _dictionarySections;

    private L2EstimateIndex(
        Dictionary<int, L2LocatedPosition> positions,
        Dictionary<int, int> dictionarySections,
        decimal? vatFromFile)
    {
        _positions = positions;
        _dictionarySections = dictionarySections;
        VatFromFile = vatFromFile;
    }

    /// <summary>
    /// Estimate-level V rate, read with the same scope rules as estimate Kp and Z; null when no
    /// matching record has a parsed value.
    /// </summary>
    public decimal? VatFromFile { get; }

    public static L2EstimateIndex Build(CysatorReadonlyEstimate estimate)
    {
        // Division budget markups count at estimate level only before the first element;
        // later ones belong to the element spans below.
        int firstElementSection = FirstElementSection(estimate);

        // With no elements, FirstElementSection returns int.MaxValue, so every division record
        // then also counts at estimate level.
        decimal? estimateKp = ReadRate(estimate.Overheads, "Kp", dzialOnly: false, firstElementSection: firstElementSection);
        decimal? estimateZ = ReadRate(estimate.Overheads, "Z", dzialOnly: false, firstElementSection: firstElementSection);
        decimal? vatFromFile = ReadRate(estimate.Overheads, "V", dzialOnly: false, firstElementSection: firstElementSection);
        OverheadBasisFlags estimateKpFlags = ReadFlags(estimate.Overheads, "Kp", dzialOnly: false, firstElementSection: firstElementSection);
        OverheadBasisFlags estimateZFlags = ReadFlags(estimate.Overheads, "Z", dzialOnly: false, firstElementSection: firstElementSection);

        var dzialKp = new Dictionary<int, decimal>();
        var dzialZ = new Dictionary<int, decimal>();
        var dzialKpFlags = new Dictionary<int, OverheadBasisFlags>();
        var dzialZFlags = new Dictionary<int, OverheadBasisFlags>();
        foreach (var element in estimate.Elements)
        {
            // НП1 comes AFTER the element's positions, so the scan runs from the next
            // element at ANY level: the first such element cuts the span even when it
            // sits deeper than `element` (principal level 1, first nested level 2,
            // overhead at level 1 — a same-level-only scan would let the overhead
            // leak into the next top-level element's positions).
            int nextAnyElement = NextAnyElementIndex(estimate, element);
            // The span is exclusive at both ends: a division record at element.SectionIndex itself
            // or at nextAnyElement is not taken.
            decimal? dzialKpValue = ReadRate(estimate.Overheads, "Kp", dzialOnly: true, afterSection: element.SectionIndex, beforeSection: nextAnyElement);
            decimal? dzialZValue = ReadRate(estimate.Overheads, "Z", dzialOnly: true, afterSection: element.SectionIndex, beforeSection: nextAnyElement);
            // Only elements with their own division value get an entry; the rest inherit through
            // ResolveInheritedRates.
            if (dzialKpValue.HasValue)
            {
                dzialKp[element.SectionIndex] = dzialKpValue.Value;
            }
            if (dzialZValue.HasValue)
            {
                dzialZ[element.SectionIndex] = dzialZValue.Value;
            }

            OverheadBasisFlags dzialKpFlagsValue = ReadFlags(estimate.Overheads, "Kp", dzialOnly: true, afterSection: element.SectionIndex, beforeSection: nextAnyElement);
            OverheadBasisFlags dzialZFlagsValue = ReadFlags(estimate.Overheads, "Z", dzialOnly: true, afterSection: element.SectionIndex, beforeSection: nextAnyElement);
            // Storing only non-empty flag sets keeps an empty set from masking flags inherited
            // from an enclosing element or the estimate.
            if (dzialKpFlagsValue.HasAny)
            {
                dzialKpFlags[element.SectionIndex] = dzialKpFlagsValue;
            }

            if (dzialZFlagsValue.HasAny)
            {
                dzialZFlags[element.SectionIndex] = dzialZFlagsValue;
            }
        }

        // Computed once for all positions, since every multiplier record is matched against the
        // full sorted position list.
        var multiplierMap = MapMultipliersToPrecedingPositions(estimate);
        var positions = new Dictionary<int, L2LocatedPosition>();
        foreach (var element in estimate.Elements)
        {
            // Rates are resolved per element, so all positions of one element share the same Kp, Z
            // and flags.
            ResolveInheritedRates(
                estimate, element,
                dzialKp, dzialZ, dzialKpFlags, dzialZFlags,
                estimateKp, estimateZ, estimateKpFlags, estimateZFlags,
                out var kp, out var z, out var kpFlags, out var zFlags);
            foreach (var position in element.Positions)
            {
                // A position with no mapped multiplier record gets default, whose three
                // multipliers are null.
                positions[position.SectionIndex] = new L2LocatedPosition(
                    position, kp, z, kpFlags, zFlags,
                    multiplierMap.TryGetValue(position.SectionIndex, out var fileMultipliers) ? fileMultipliers : default);
            }
        }

        // Positions outside every element skip inheritance and take the estimate-level values
        // directly.
        foreach (var position in estimate.OrphanPositions)
        {
            positions[position.SectionIndex] = new L2LocatedPosition(
                position, estimateKp, estimateZ, estimateKpFlags, estimateZFlags,
                multiplierMap.TryGetValue(position.SectionIndex, out var fileMultipliers) ? fileMultipliers : default);
        }

        // The key is the list index i, not a section; e.g. entry 0 stored at section 40 maps 0 to
        // 40.
        var dictionarySections = new Dictionary<int, int>();
        for (int i = 0; i < estimate.ResourceDictionary.Count; i++)
        {
            dictionarySections[i] = estimate.ResourceDictionary[i].SectionIndex;
        }

        return new L2EstimateIndex(positions, dictionarySections, vatFromFile);
    }

    /// <summary>
    /// On false, located is left null despite the non-nullable out parameter, so read it only after
    /// a true result.
    /// </summary>
    public bool TryPosition(int sectionIndex, out L2LocatedPosition located)
    {
        return _positions.TryGetValue(sectionIndex, out located!);
    }

    public bool TryDictionarySection(int dictionaryIndex, out int sectionIndex)
    {
        return _dictionarySections.TryGetValue(dictionaryIndex, out sectionIndex);
    }

    /// <summary>
    /// Attaches each multiplier record to the nearest position whose section lies strictly before
    /// it. For example, with positions at 10 and 30, a record at 35 goes to 30 and a record at 5 is
    /// dropped. Records are visited in section order, so when two land on the same position, the
    /// later record wins.
    /// </summary>
    private static Dictionary<int, L2MultiplierOverride> MapMultipliersToPrecedingPositions(CysatorReadonlyEstimate estimate)
    {
        var result = new Dictionary<int, L2MultiplierOverride>();
        if (estimate.Multipliers.Count == 0)
        {
            return result;
        }

        var positionSections = new List<int>();
        foreach (var element in estimate.Elements)
        {
            foreach (var position in element.Positions)
            {
                positionSections.Add(position.SectionIndex);
            }
        }

        foreach (var position in estimate.OrphanPositions)
        {
            positionSections.Add(position.SectionIndex);
        }

        // Sorted so the scan below can stop at the first section that is not before the record.
        positionSections.Sort();

        foreach (var multiplierRecord in estimate.Multipliers.OrderBy(item => item.SectionIndex))
        {
            int targetSection = -1;
            foreach (int section in positionSections)
            {
                if (section < multiplierRecord.SectionIndex)
                {
                    targetSection = section;
                }
                else
                {
                    break;
                }
            }

            // -1 means no position precedes the record, so the record is ignored.
            if (targetSection >= 0)
            {
                result[targetSection] = new L2MultiplierOverride(
                    multiplierRecord.Labor.Value, multiplierRecord.Material.Value, multiplierRecord.Equipment.Value);
            }
        }

        return result;
    }

    /// <summary>
    /// Smallest element section, or int.MaxValue with no elements; the loop does not rely on list
    /// order.
    /// </summary>
    private static int FirstElementSection(CysatorReadonlyEstimate estimate)
    {
        int result = int.MaxValue;
        foreach (var element in estimate.Elements)
        {
            if (element.SectionIndex < result)
            {
                result = element.SectionIndex;
            }
        }

        return result;
    }

    /// <summary>
    /// Section of the nearest later element at any level, or int.MaxValue when current is the last
    /// element.
    /// </summary>
    private static int NextAnyElementIndex(CysatorReadonlyEstimate estimate, CysatorReadonlyElement current)
    {
        int result = int.MaxValue;
        foreach (var element in estimate.Elements)
        {
            if (element.SectionIndex > current.SectionIndex && element.SectionIndex < result)
            {
                result = element.SectionIndex;
            }
        }

        return result;
    }

    /// <summary>
    /// Nearest later element at the same or a shallower level, i.e. where current's subtree ends;
    /// int.MaxValue when there is none.
    /// </summary>
    private static int NextPeerElementIndex(CysatorReadonlyEstimate estimate, CysatorReadonlyElement current)
    {
        int result = int.MaxValue;
        foreach (var element in estimate.Elements)
        {
            if (element.SectionIndex > current.SectionIndex
                && element.Level <= current.Level
                && element.SectionIndex < result)
            {
                result = element.SectionIndex;
            }
        }

        return result;
    }

    /// <summary>
    /// Starts from the estimate-level values, then lets every element whose span contains
    /// `element`, itself included, override each field it has. The innermost one therefore wins,
    /// field by field. Example: A is level 1 at 10, B is level 2 at 20, C is level 1 at 50. For B,
    /// A's span and B's span both run to 50, so B keeps A's Kp unless B has its own. C starts after
    /// 20 and is ignored.
    /// </summary>
    private static void ResolveInheritedRates(
        CysatorReadonlyEstimate estimate,
        CysatorReadonlyElement element,
        Dictionary<int, decimal> dzialKp,
        Dictionary<int, decimal> dzialZ,
        Dictionary<int, OverheadBasisFlags> dzialKpFlags,
        Dictionary<int, OverheadBasisFlags> dzialZFlags,
        decimal? estimateKp,
        decimal? estimateZ,
        OverheadBasisFlags estimateKpFlags,
        OverheadBasisFlags estimateZFlags,
        out decimal? kp,
        out decimal? z,
        out OverheadBasisFlags kpFlags,
        out OverheadBasisFlags zFlags)
    {
        kp = estimateKp;
        z = estimateZ;
        kpFlags = estimateKpFlags;
        zFlags = estimateZFlags;

        // Ascending section order visits enclosing elements outer to inner, which is what lets
        // inner values overwrite outer ones.
        foreach (var ancestor in estimate.Elements.OrderBy(item => item.SectionIndex))
        {
            if (ancestor.SectionIndex <= element.SectionIndex && element.SectionIndex < NextPeerElementIndex(estimate, ancestor))
            {
                if (dzialKp.TryGetValue(ancestor.SectionIndex, out var kpRate))
                {
                    kp = kpRate;
                }

                if (dzialZ.TryGetValue(ancestor.SectionIndex, out var zRate))
                {
                    z = zRate;
                }

                if (dzialKpFlags.TryGetValue(ancestor.SectionIndex, out var kpF))
                {
                    kpFlags = kpF;
                }

                if (dzialZFlags.TryGetValue(ancestor.SectionIndex, out var zF))
                {
                    zFlags = zF;
                }
            }
        }
    }

    /// <summary>
    /// Returns the rate of the last matching record whose rate parsed to a value. Unparsed or empty
    /// records are skipped rather than read as zero, and null means none qualified.
    /// </summary>
    private static decimal? ReadRate(
        IReadOnlyList<CysatorReadonlyOverhead> overheads,
        string code,
        bool dzialOnly,
        int afterSection = -1,
        int beforeSection = int.MaxValue,
        int firstElementSection = int.MaxValue)
    {
        decimal? result = null;
        foreach (var overhead in overheads)
        {
            if (CodeEquals(overhead.Abbreviation, code)
                && IncludeOverhead(overhead, dzialOnly, afterSection, beforeSection, firstElementSection)
                && overhead.Rate.Status == CysatorStoredParseStatus.Parsed)
            {
                var rate = overhead.Rate.Value;
                if (rate.HasValue)
                {
                    result = rate.Value;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Unlike ReadRate, any matching record replaces the flags even when its rate did not parse,
    /// and the last match wins. With no match, the result is the set parsed from null. Only the Z
    /// code passes zModifierEligible as true.
    /// </summary>
    private static OverheadBasisFlags ReadFlags(
        IReadOnlyList<CysatorReadonlyOverhead> overheads,
        string code,
        bool dzialOnly,
        int afterSection = -1,
        int beforeSection = int.MaxValue,
        int firstElementSection = int.MaxValue)
    {
        OverheadBasisFlags flags = code == "Z"
            ? OverheadBasisFlags.Parse(null, zModifierEligible: true)
            : OverheadBasisFlags.Parse(null, zModifierEligible: false);

        foreach (var overhead in overheads)
        {
            if (CodeEquals(overhead.Abbreviation, code)
                && IncludeOverhead(overhead, dzialOnly, afterSection, beforeSection, firstElementSection))
            {
                flags = OverheadBasisFlags.Parse(overhead.BasisFlagsRaw, zModifierEligible: code == "Z");
            }
        }

        return flags;
    }

    /// <summary>
    /// Division (IsNarzutyNorma) records count for a division span only when strictly inside it. At
    /// estimate level, other records always count and division records count only before the first
    /// element. Example: with the first element at 10, a division Kp at 4 is estimate-level and one
    /// at 12 is not.
    /// </summary>
    private static bool IncludeOverhead(
        CysatorReadonlyOverhead overhead,
        bool dzialOnly,
        int afterSection,
        int beforeSection,
        int firstElementSection)
    {
        bool isDzialRecord = CysatorSectionNames.IsNarzutyNorma(overhead.SectionName);
        if (dzialOnly)
        {
            return isDzialRecord && overhead.SectionIndex > afterSection && overhead.SectionIndex < beforeSection;
        }

        return !isDzialRecord || overhead.SectionIndex < firstElementSection;
    }

    /// <summary>
    /// Ordinal and case-sensitive, so kp does not match Kp.
    /// </summary>
    private static bool CodeEquals(string abbreviation, string code)
    {
        return string.Equals(abbreviation, code, StringComparison.Ordinal);
    }
}

/// <summary>
/// A position paired with the Kp/Z rates and flags resolved for it and the multipliers from the
/// record mapped to it.
/// </summary>
internal sealed class L2LocatedPosition
{
    public L2LocatedPosition(
        CysatorReadonlyPosition position,
        decimal? kpFromFile,
        decimal? zFromFile,
        OverheadBasisFlags kpFlags,
        OverheadBasisFlags zFlags,
        L2MultiplierOverride fileMultipliers = default)
    {
        Position = position;
        KpFromFile = kpFromFile;
        ZFromFile = zFromFile;
        KpFlags = kpFlags;
        ZFlags = zFlags;
        FileMultipliers = fileMultipliers;
    }

    public CysatorReadonlyPosition Position { get; }

    public decimal? KpFromFile { get; }

    public decimal? ZFromFile { get; }

    public OverheadBasisFlags KpFlags { get; }

    public OverheadBasisFlags ZFlags { get; }

    public L2MultiplierOverride FileMultipliers { get; }
}
