namespace Cysator.Domain;

/// <summary>
/// Single <c>key=value</c> line under a <c>$SECTION</c> envelope. Raw value with spaces is preserved;
/// UI layers use <see cref="CysatorDisplayText"/> only.
/// </summary>
public sealed class CysatorKeyValueObservation
{
    public CysatorKeyValueObservation(
        string key,
        string rawValue,
        int? lineNumber = null)
    {
        // Null is rejected; an empty key or value is allowed.
        Key = key ?? throw new ArgumentNullException(nameof(key));
        RawValue = rawValue ?? throw new ArgumentNullException(nameof(rawValue));
        // Null when the source line position is unknown.
        LineNumber = lineNumber;
    }

    public string Key { get; }

    public string RawValue { get; }

    public int? LineNumber { get; }
}
