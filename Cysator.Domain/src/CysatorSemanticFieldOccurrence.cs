namespace Cysator.Domain;

/// <summary>
/// One key/value occurrence inside a POZYCJA section: ordinal entry index,
/// the exact key text, the raw value after the TAB, and the line number when
/// known.
/// </summary>
public sealed class CysatorSemanticFieldOccurrence
{
    public CysatorSemanticFieldOccurrence(
        int entryIndex,
        string key,
        string rawValue,
        int? lineNumber)
    {
        // The index must be zero or more, while LineNumber may be null when the source line is
        // unknown.
        if (entryIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(entryIndex));
        ArgumentNullException.ThrowIfNull(key);
        // The raw value may be empty but never null, which is what lets IsEmpty test only the
        // length.
        ArgumentNullException.ThrowIfNull(rawValue);

        EntryIndex = entryIndex;
        Key = key;
        RawValue = rawValue;
        LineNumber = lineNumber;
    }

    /// <summary>
    /// Occurrence ordinal within its section, 0-based.
    /// </summary>
    public int EntryIndex { get; }

    public string Key { get; }

    /// <summary>
    /// Untouched text after the TAB; the empty string is a valid value.
    /// </summary>
    public string RawValue { get; }

    /// <summary>
    /// Line number, or null when the source record did not carry one.
    /// </summary>
    public int? LineNumber { get; }

    /// <summary>
    /// True iff the value is the empty string; whitespace-only values are
    /// not empty.
    /// </summary>
    public bool IsEmpty => RawValue.Length == 0;
}
