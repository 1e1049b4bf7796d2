/*
 * Holds one read-only measurement: its source section's index and name, the chosen expression and
 * optional result text, and a private array copy of the section's entries.
 */
namespace Cysator.Domain;

public sealed class CysatorReadonlyMeasurement
{
    public CysatorReadonlyMeasurement(
        int sectionIndex,
        string sectionName,
        bool isAdditional,
        string? expressionRaw,
        IReadOnlyList<CysatorKeyValueObservation> entries,
        string? resultRaw = null)
    {
        ArgumentNullException.ThrowIfNull(sectionName);
        ArgumentNullException.ThrowIfNull(entries);
        SectionIndex = sectionIndex;
        SectionName = sectionName;
        IsAdditional = isAdditional;
        ExpressionRaw = expressionRaw;
        ResultRaw = resultRaw;
        // The entries are copied so that later changes to the caller's list cannot alter this
        // measurement.
        Entries = entries.ToArray();
    }

    public int SectionIndex { get; }
    public string SectionName { get; }
    public bool IsAdditional { get; }
    public string? ExpressionRaw { get; }
    public string? ResultRaw { get; }
    public IReadOnlyList<CysatorKeyValueObservation> Entries { get; }
}
