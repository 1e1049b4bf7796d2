namespace Cysator.Domain;

/// <summary>
/// Immutable snapshot of an ELEMENT section (a "dział") with the positions that follow it in the
/// file up to the next element.
/// </summary>
public sealed class CysatorReadonlyElement
{
    public CysatorReadonlyElement(
        int sectionIndex,
        string sectionName,
        string? sourceId,
        string? name,
        CysatorStoredNumberField wa,
        CysatorStoredNumberVector kn,
        CysatorStoredNumberField wn,
        CysatorStoredNumberVector wnVector,
        IReadOnlyList<CysatorReadonlyPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(wa);
        ArgumentNullException.ThrowIfNull(kn);
        ArgumentNullException.ThrowIfNull(wn);
        ArgumentNullException.ThrowIfNull(wnVector);
        ArgumentNullException.ThrowIfNull(positions);
        SectionIndex = sectionIndex;
        SectionName = sectionName;
        SourceId = sourceId;
        Name = name;
        Wa = wa;
        Kn = kn;
        Wn = wn;
        WnVector = wnVector;
        Positions = positions.ToArray();
    }

    public int SectionIndex { get; }

    public string SectionName { get; }

    public string? SourceId { get; }

    public string? Name { get; }

    public CysatorStoredNumberField Wa { get; }

    public CysatorStoredNumberVector Kn { get; }

    public CysatorStoredNumberField Wn { get; }

    public CysatorStoredNumberVector WnVector { get; }

    public IReadOnlyList<CysatorReadonlyPosition> Positions { get; }

    /// <summary>Nesting level from the section name: "ELEMENT 2" is 2, a bare "ELEMENT" is 1.</summary>
    public int Level => CysatorSectionNames.ElementLevel(SectionName);
}
