/*
 * Formats numbers in Polish style, with spaces between three-digit groups and a comma before the
 * decimals. Display formats a parsed value directly. Otherwise it parses the raw text again, and
 * if that fails it shows the decoded cell text with a flag set.
 */
using System.Globalization;
using System.Text;

namespace Cysator.Domain;

/// <summary>
/// Presentation-only Polish spacing for parsed numeric fields. Raw preserved separately — do not call from parsers.
/// </summary>
public static class CysatorPolishNumberFormat
{
    public static string Format(decimal value) => Format(value, decimals: 2);

    public static string Format(decimal value, int decimals)
    {
        if (decimals < 0)
            throw new ArgumentOutOfRangeException(nameof(decimals));

        // Rounding is away from zero, so 2.345 at two places gives 2.35; decimal.Round also throws
        // for more than 28 places.
        var rounded = decimal.Round(value, decimals, MidpointRounding.AwayFromZero);
        var fmt = decimals == 0 ? "0" : "0." + new string('0', decimals);
        // Invariant culture guarantees a '.' to split on: 1234567.895 at two places gives
        // "1234567.90", then "1 234 567,90". With zero places there is no '.', so only the grouped
        // integer is returned.
        var parts = rounded.ToString(fmt, CultureInfo.InvariantCulture).Split('.');
        var grouped = GroupInteger(parts[0]);
        return parts.Length == 2 ? grouped + "," + parts[1] : grouped;
    }

    public static string FormatField(CysatorStoredNumberField field) => FormatField(field, decimals: 2);

    public static string FormatField(CysatorStoredNumberField field, int decimals)
    {
        ArgumentNullException.ThrowIfNull(field);
        return Display(field, decimals).Text;
    }

    /// <summary>UI text + whether PTX packing was sanitized (hex/binary shown as blank numeric cell).</summary>
    public static (string Text, bool WasPackedArtifact) Display(CysatorStoredNumberField field, int decimals = 2)
    {
        ArgumentNullException.ThrowIfNull(field);

        if (field.Status == CysatorStoredParseStatus.Parsed && field.Value is { } value)
            return (Format(value, decimals), false);

        return DisplayRaw(field.Raw, decimals);
    }

    public static (string Text, bool WasPackedArtifact) DisplayRaw(string raw, int decimals = 2)
    {
        if (TryFormatRaw(raw, decimals, out var formatted))
            return (formatted, false);

        var cell = CysatorDisplayText.ForSingleLine(CysatorDisplayText.FirstTabSegment(raw));
        // Unparsable raw text is still shown, and the flag is set whenever this fallback yields
        // any text.
        return (cell, cell.Length > 0);
    }

    public static bool TryFormatRaw(string raw, int decimals, out string formatted)
    {
        formatted = string.Empty;
        var segment = CysatorDisplayText.FirstTabSegment(raw);
        if (segment.Length == 0)
            return false;

        // Ordinary and non-breaking spaces are removed first, so "1 234" reaches the parser as
        // "1234".
        var trimmed = segment.Replace(" ", string.Empty).Replace("\u00a0", string.Empty);
        if (!CysatorStoredNumberParser.TryParse(trimmed, out var value))
            return false;

        formatted = Format(value, decimals);
        return true;
    }

    public static string FormatSlot(CysatorStoredNumberVector vector, int index)
    {
        ArgumentNullException.ThrowIfNull(vector);
        // An out-of-range index yields an empty cell rather than an exception.
        if (index < 0 || index >= vector.Numbers.Count)
            return string.Empty;

        return FormatField(vector.Numbers[index]);
    }

    private static string GroupInteger(string digits)
    {
        var sign = string.Empty;
        if (digits.StartsWith('-'))
        {
            sign = "-";
            digits = digits[1..];
        }

        if (digits.Length <= 3)
            return sign + digits;

        var sb = new StringBuilder(digits.Length + digits.Length / 3);
        // The first group takes the leftover digits: "1234567" has 7 digits, giving "1", "234",
        // "567". The sign was set aside first so it is never grouped.
        var first = digits.Length % 3;
        if (first == 0)
            first = 3;

        sb.Append(digits, 0, first);
        for (var i = first; i < digits.Length; i += 3)
        {
            sb.Append(' ');
            sb.Append(digits, i, 3);
        }

        return sign + sb;
    }
}
