namespace Cysator.Domain;

/// <summary>
/// Immutable read-only hierarchy of one estimate file: the elements with their positions, the
/// positions that came before any element, and the estimate-wide sections (resource dictionary,
/// multipliers, overheads, checksums), plus every section no rule placed.
/// </summary>
public sealed class CysatorReadonlyEstimate
{
    public CysatorReadonlyEstimate(
        IReadOnlyList<CysatorReadonlyElement> elements,
        IReadOnlyList<CysatorReadonlyPosition> orphanPositions,
        IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> resourceDictionary,
        IReadOnlyList<CysatorReadonlyMultipliers> multipliers,
        IReadOnlyList<CysatorReadonlyOverhead> overheads,
        IReadOnlyList<CysatorReadonlyChecksum> checksums,
        IReadOnlyList<CysatorReadonlyUnassignedSection> unassignedSections,
        CysatorStoredNumberVector? headerWn)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(orphanPositions);
        ArgumentNullException.ThrowIfNull(resourceDictionary);
        ArgumentNullException.ThrowIfNull(multipliers);
        ArgumentNullException.ThrowIfNull(overheads);
        ArgumentNullException.ThrowIfNull(checksums);
        ArgumentNullException.ThrowIfNull(unassignedSections);
        // The lists are copied so later changes to the caller's lists do not show through.
        Elements = elements.ToArray();
        OrphanPositions = orphanPositions.ToArray();
        ResourceDictionary = resourceDictionary.ToArray();
        Multipliers = multipliers.ToArray();
        Overheads = overheads.ToArray();
        Checksums = checksums.ToArray();
        UnassignedSections = unassignedSections.ToArray();
        // A file without a header "wn" gets a Missing vector, so slot reads never see null.
        HeaderWn = headerWn ?? CysatorStoredNumberVector.FromRaw(string.Empty, keyPresent: false, 3);
    }

    public static CysatorReadonlyEstimate Empty { get; } = new(
        Array.Empty<CysatorReadonlyElement>(),
        Array.Empty<CysatorReadonlyPosition>(),
        Array.Empty<CysatorReadonlyResourceDictionaryEntry>(),
        Array.Empty<CysatorReadonlyMultipliers>(),
        Array.Empty<CysatorReadonlyOverhead>(),
        Array.Empty<CysatorReadonlyChecksum>(),
        Array.Empty<CysatorReadonlyUnassignedSection>(),
        null);

    /// <summary>Elements in file order, at every level.</summary>
    public IReadOnlyList<CysatorReadonlyElement> Elements { get; }

    /// <summary>Positions that appear before the first element.</summary>
    public IReadOnlyList<CysatorReadonlyPosition> OrphanPositions { get; }

    public IReadOnlyList<CysatorReadonlyResourceDictionaryEntry> ResourceDictionary { get; }

    public IReadOnlyList<CysatorReadonlyMultipliers> Multipliers { get; }

    public IReadOnlyList<CysatorReadonlyOverhead> Overheads { get; }

    public IReadOnlyList<CysatorReadonlyChecksum> Checksums { get; }

    public IReadOnlyList<CysatorReadonlyUnassignedSection> UnassignedSections { get; }

    /// <summary>The "wn" vector of the file preamble (Kp, Z, VAT slots).</summary>
    public CysatorStoredNumberVector HeaderWn { get; }
}
