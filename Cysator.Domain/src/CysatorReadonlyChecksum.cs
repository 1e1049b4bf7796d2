namespace Cysator.Domain;

/// <summary>
/// Readonly observation of a SUMA KONTROLNA section: its index, name, entries and bare lines,
/// kept as stored.
/// </summary>
public sealed class CysatorReadonlyChecksum
{
    public CysatorReadonlyChecksum(
        int sectionIndex,
        string sectionName,
        IReadOnlyList<CysatorKeyValueObservation> entries,
        IReadOnlyList<string> bareLines)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(entries);
        SectionIndex = sectionIndex;
        SectionName = sectionName;
        Entries = entries.ToArray();
        BareLines = (bareLines ?? Array.Empty<string>()).ToArray();
    }

    public int SectionIndex { get; }

    public string SectionName { get; }

    public IReadOnlyList<CysatorKeyValueObservation> Entries { get; }

    public IReadOnlyList<string> BareLines { get; }
}
