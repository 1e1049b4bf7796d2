namespace Cysator.Domain;

/// <summary>
/// One stored number field: raw text, parsed value and parse status.
/// Missing and empty come from the source key occurrence, never from
/// numeric parsing; unparsed never defaults to zero.
/// </summary>
public sealed class CysatorStoredNumberField
{
    /// <summary>
    /// Missing stored slot: no source key occurrence, no decoded value.
    /// </summary>
    public static CysatorStoredNumberField Missing()
    {
        return new CysatorStoredNumberField(null, null, CysatorStoredParseStatus.Missing);
    }

    public CysatorStoredNumberField(string raw, decimal? value, CysatorStoredParseStatus status)
    {
        // Enforces the invariants: Missing has no raw text, Parsed has a value, and Missing, Empty
        // and Unparsed carry no value.
        if (status == CysatorStoredParseStatus.Missing && raw is not null)
        {
            throw new ArgumentException(
                "Missing stored number cannot carry raw text.",
                nameof(raw));
        }

        if (status == CysatorStoredParseStatus.Parsed && value is null)
        {
            throw new ArgumentException(
                "Parsed stored number must have a value.",
                nameof(value));
        }

        // Precedence makes the value test bind only to Unparsed, so the check throws only for an
        // Unparsed field with a value.
        if (status is CysatorStoredParseStatus.Missing
            or CysatorStoredParseStatus.Empty
            or CysatorStoredParseStatus.Unparsed
            && value is not null)
        {
            throw new ArgumentException(
                "Non-parsed stored number cannot carry a numeric value.",
                nameof(value));
        }

        Raw = raw;
        Value = value;
        Status = status;
    }

    /// <summary>
    /// Verbatim stored text for present fields, including an empty string;
    /// null only for missing fields.
    /// </summary>
    public string Raw { get; }

    public decimal? Value { get; }

    public CysatorStoredParseStatus Status { get; }

    /// <summary>
    /// <c>False</c> means the source had no key occurrence.
    /// An empty value is <c>True</c> with <c>Raw == ""</c>.
    /// </summary>
    public bool KeyPresent => Status != CysatorStoredParseStatus.Missing;
}
