/*
 * Turns the quantity text a user typed into the raw stored form while keeping the number style of
 * the existing raw value. ToRaw strips spaces, parses the number, takes the decimal separator from
 * the part of the existing raw before its first tab, formats the number with that separator and
 * re-attaches the text after the tab.
 */
using Cysator.Domain;
using System.Globalization;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Pure Quantity raw composition for MVVM command path.</summary>
public static class WorkingQuantityEdit
{
    public static string ToRaw(string? typed, string existingRaw)
    {
        if (typed is null)
            return string.Empty;
        var compactText = typed.Replace(" ", "", StringComparison.Ordinal)
            .Replace("\u00A0", "", StringComparison.Ordinal).Trim();
        if (compactText.Length == 0)
            return string.Empty;
        // Unparseable input comes back exactly as typed, spaces included, instead of being
        // rejected.
        if (!CysatorStoredNumberParser.TryParse(compactText, out var value))
            return typed;
        SplitFirstTab(existingRaw, out var firstSeg, out var suffix);
        var sep = DetectSeparator(firstSeg);
        var core = FormatRaw(value, sep);
        return suffix.Length > 0 ? core + "\t" + suffix : core;
    }

    internal static char? DetectSeparator(string firstSegment)
    {
        if (string.IsNullOrEmpty(firstSegment)) return null;
        var hasComma = firstSegment.Contains(',');
        var hasDot = firstSegment.Contains('.');
        // Having both a comma and a dot, or neither, gives no separator. For example, "1,5" gives
        // a comma, but "1.234,5" gives null.
        if (hasComma == hasDot) return null;
        return hasComma ? ',' : '.';
    }

    static string FormatRaw(decimal value, char? separator)
    {
        var rounded = decimal.Round(value, 4, MidpointRounding.AwayFromZero);
        // After rounding to four places, the format drops trailing zeros: 2.50000 becomes "2.5",
        // and 3.0 becomes "3".
        var s = rounded.ToString("0.################", CultureInfo.InvariantCulture);
        var hadDot = s.Contains('.');
        // With no known separator, a fractional value is written with a comma.
        return separator switch
        {
            ',' => s.Replace('.', ','),
            '.' => s,
            _ => hadDot ? s.Replace('.', ',') : s,
        };
    }

    static void SplitFirstTab(string raw, out string first, out string suffix)
    {
        if (string.IsNullOrEmpty(raw))
        {
            first = string.Empty;
            suffix = string.Empty;
            return;
        }
        // Only the first tab splits the value; any later tabs stay inside the suffix.
        var i = raw.IndexOf('\t');
        if (i < 0)
        {
            first = raw;
            suffix = string.Empty;
            return;
        }
        first = raw[..i];
        suffix = raw[(i + 1)..];
    }
}
