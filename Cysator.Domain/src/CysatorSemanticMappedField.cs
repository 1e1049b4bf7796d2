namespace Cysator.Domain;

/// <summary>
/// Mapped source key wrapping its occurrence; every property forwards to it.
/// </summary>
public sealed class CysatorSemanticMappedField
{
    public CysatorSemanticMappedField(CysatorSemanticFieldOccurrence occurrence)
    {
        // Every property reads through the occurrence, so its null check here protects all of
        // them.
        ArgumentNullException.ThrowIfNull(occurrence);
        Occurrence = occurrence;
    }

    public CysatorSemanticFieldOccurrence Occurrence { get; }

    public string Key => Occurrence.Key;

    public string RawValue => Occurrence.RawValue;

    public int EntryIndex => Occurrence.EntryIndex;

    public int? LineNumber => Occurrence.LineNumber;

    public bool IsEmpty => Occurrence.IsEmpty;
}
