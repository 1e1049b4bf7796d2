namespace Cysator.Domain;

/// <summary>
/// Readonly observation of an ELEMENT section that was left unassigned:
/// its index, name, entry count, the observed entries and any bare lines.
/// </summary>
public sealed class CysatorReadonlyUnassignedSection
{
    public CysatorReadonlyUnassignedSection(
        int sectionIndex,
        string sectionName,
        int entryCount)
        : this(sectionIndex, sectionName, Array.Empty<CysatorKeyValueObservation>(), entryCount)
    {
    }

    public CysatorReadonlyUnassignedSection(
        int sectionIndex,
        string sectionName,
        IReadOnlyList<CysatorKeyValueObservation> entries,
        IReadOnlyList<string> bareLines = null)
        : this(sectionIndex, sectionName, entries, entries.Count, bareLines)
    {
    }

    private CysatorReadonlyUnassignedSection(
        int sectionIndex,
        string sectionName,
        IReadOnlyList<CysatorKeyValueObservation> entries,
        int entryCount,
        IReadOnlyList<string> bareLines = null)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(entries);
        // The range check applies only to the count-only form, because a list count is never
        // negative.
        if (entryCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(entryCount));
        }

        SectionIndex = sectionIndex;
        SectionName = sectionName;
        // The entries and bare lines are copied so that later changes to the caller's lists do not
        // show through.
        Entries = entries.ToArray();
        EntryCount = entryCount;
        BareLines = (bareLines ?? Array.Empty<string>()).ToArray();
    }

    public int SectionIndex { get; }

    public string SectionName { get; }

    public int EntryCount { get; }

    public IReadOnlyList<CysatorKeyValueObservation> Entries { get; }

    /// <summary>
    /// Standalone lines of the section; empty when there were none.
    /// </summary>
    public IReadOnlyList<string> BareLines { get; }
}
