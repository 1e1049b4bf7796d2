/*
 * Turns raw exported cell text into display text. Escape sequences standing for line breaks are
 * decoded into newlines, and the result is split into trimmed lines. Stray break codes left at
 * line ends or as whole lines are removed. The remaining lines are joined with spaces for
 * single-line use or with newlines for tooltips. Every public method returns a new string and
 * leaves the raw input as it was.
 */
using System.Text;

namespace Cysator.Domain;

/// <summary>
/// Reader-facing text decode. Sejfy often export UI cell breaks as <c>#13#10#</c> or bare <c>#13</c> escapes.
/// Do not call this from parsers — raw stays authoritative.
/// </summary>
public static class CysatorDisplayText
{
    /// <summary>First tab segment — PTX grid cells use tab-packed columns.</summary>
    public static string FirstTabSegment(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        var tab = raw.IndexOf('\t');
        // Without a tab the whole string is the cell; with one, only the text before the first tab
        // is kept, e.g. "Kasa\t12\t3" gives "Kasa".
        return tab < 0 ? raw : raw[..tab];
    }

    public static string ForName(string raw) => ForSingleLine(FirstTabSegment(raw));

    public static string ForSingleLine(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var parts = MeaningfulParts(raw);
        return string.Join(' ', parts);
    }

    public static string ForTooltip(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        return string.Join('\n', MeaningfulParts(raw));
    }

    private static IReadOnlyList<string> MeaningfulParts(string raw)
    {
        var decoded = DecodeToNewlines(raw);
        // Splitting drops empty lines, so runs of breaks collapse. Each line is trimmed before
        // trailing codes are stripped, and lines emptied by stripping are dropped.
        var parts = decoded
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => StripTrailingCrLfLeftover(part.Trim()))
            .Where(part => part.Length > 0)
            .ToArray();

        // Lines that are only a break code are removed, but if that would leave nothing the
        // unfiltered lines are returned, so a cell holding only codes still shows something.
        var withoutOrphanCodes = parts.Where(part => !IsCrLfDigitLine(part)).ToArray();
        return withoutOrphanCodes.Length > 0 ? withoutOrphanCodes : parts;
    }

    private static string DecodeToNewlines(string raw)
    {
        // Longer sequences are replaced first so one break becomes one newline: "A#13#10#B" gives
        // "A\nB", whereas replacing "#13" first would give "A\n#10#B" and then "A\n\n#B", leaving
        // a stray mark.
        return DecodeMarkedDigitEscapes(raw
            .Replace("#13#10#", "\n", StringComparison.Ordinal)
            .Replace("#13 #10", "\n", StringComparison.Ordinal)
            .Replace("#13#10", "\n", StringComparison.Ordinal)
            .Replace("#13", "\n", StringComparison.Ordinal)
            .Replace("#10", "\n", StringComparison.Ordinal)
            .Replace("~13~10~", "\n", StringComparison.Ordinal)
            .Replace("13#10", "\n", StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n'));
    }

    /// <summary>Field-observed Sejf cell-break pairs: <c>&lt;mark&gt;13&lt;mark&gt;10</c>, <c>&lt;mark&gt;1310</c>, or <c>&lt;mark&gt;13 10</c>.</summary>
    private static string DecodeMarkedDigitEscapes(string raw)
    {
        // Scans left to right, trying the two-code forms before the single codes at each position
        // so that a 13/10 pair yields one newline; unmatched characters are copied unchanged.
        var sb = new StringBuilder(raw.Length);
        var i = 0;
        while (i < raw.Length)
        {
            if (TryConsumeMarkedPair(raw, i, out var consumed) ||
                TryConsumeMarkThenDigits(raw, i, "1310", out consumed) ||
                TryConsumeMarkThenDigits(raw, i, "13 10", out consumed))
            {
                sb.Append('\n');
                i += consumed;
                continue;
            }

            if (TryConsumeMarkedCode(raw, i, "13", consumeTrailingMark: true, out consumed))
            {
                sb.Append('\n');
                i += consumed;
                continue;
            }

            if (TryConsumeMarkedCode(raw, i, "10", consumeTrailingMark: true, out consumed))
            {
                sb.Append('\n');
                i += consumed;
                continue;
            }

            sb.Append(raw[i]);
            i++;
        }

        return sb.ToString();
    }

    private static bool TryConsumeMarkedPair(string raw, int index, out int length)
    {
        length = 0;
        // The 13 code takes no trailing mark because the mark after it is the leading mark of the
        // 10 code; "¤13¤10¤" consumes 3 and then 4 characters, 7 in all.
        if (!TryConsumeMarkedCode(raw, index, "13", consumeTrailingMark: false, out var firstLen))
            return false;

        if (!TryConsumeMarkedCode(raw, index + firstLen, "10", consumeTrailingMark: true, out var secondLen))
            return false;

        length = firstLen + secondLen;
        return true;
    }

    private static bool TryConsumeMarkedCode(
        string raw,
        int index,
        string digits,
        bool consumeTrailingMark,
        out int length)
    {
        length = 0;
        if (index >= raw.Length || !IsEscapeMark(raw[index]))
            return false;

        var digitStart = index + 1;
        if (digitStart + digits.Length > raw.Length)
            return false;

        for (var k = 0; k < digits.Length; k++)
        {
            if (raw[digitStart + k] != digits[k])
                return false;
        }

        // Length counts the leading mark plus the digits, plus one for an optional trailing mark,
        // e.g. "~13~" gives 4 with the flag set and 3 without.
        length = 1 + digits.Length;
        var afterDigits = digitStart + digits.Length;
        if (consumeTrailingMark && afterDigits < raw.Length && IsEscapeMark(raw[afterDigits]))
            length += 1;

        return true;
    }

    private static bool TryConsumeMarkThenDigits(string raw, int index, string digits, out int length)
    {
        length = 0;
        if (index >= raw.Length || !IsEscapeMark(raw[index]))
            return false;

        var digitStart = index + 1;
        if (digitStart + digits.Length > raw.Length)
            return false;

        if (!raw.AsSpan(digitStart, digits.Length).Equals(digits.AsSpan(), StringComparison.Ordinal))
            return false;

        length = 1 + digits.Length;
        var afterDigits = digitStart + digits.Length;
        if (afterDigits < raw.Length && IsEscapeMark(raw[afterDigits]))
            length += 1;

        return true;
    }

    private static bool IsCrLfDigitLine(string line) => line is
        "13" or "10" or "1310" or "13 10" or "#13" or "#10" or "#13#10" or "#13#10#" or "#13 #10";

    /// <summary>
    /// Tried in listed order, longer sequences before their shorter tails; the first whose removal
    /// leaves acceptable text wins, and the loop then starts over.
    /// </summary>
    private static readonly string[] TrailingLeftovers =
    [
        " #13#10#", " #13 #10", " #13#10", " 13 10", " 1310", " #13", " #10", " 13",
        "#13#10#", "#13 #10", "#13#10", "13 10", "1310", "#13", "#10",
    ];

    private static string StripTrailingCrLfLeftover(string line)
    {
        while (line.Length > 0)
        {
            var stripped = false;
            foreach (var leftover in TrailingLeftovers)
            {
                if (!line.EndsWith(leftover, StringComparison.Ordinal))
                    continue;

                var candidate = line[..^leftover.Length];
                // A removal is skipped if it would empty the line or leave it ending in a digit,
                // so "Rok 21310" keeps its number while "Kasa 1310" becomes "Kasa".
                if (candidate.Length == 0 || char.IsDigit(candidate[^1]))
                    continue;

                line = candidate.TrimEnd();
                stripped = true;
                break;
            }

            if (stripped)
                continue;

            // With no listed leftover, a bare "13" is cut only when a letter precedes it: "Kasa13"
            // becomes "Kasa", but "2013" is left alone.
            if (line.Length < 3 || !char.IsLetter(line[^3]) || !line.EndsWith("13", StringComparison.Ordinal))
                break;

            line = line[..^2];
        }

        return line;
    }

    /// <summary>
    /// Newline is excluded so newlines produced by earlier replacements are never taken as marks;
    /// any other control character or listed placeholder symbol counts.
    /// </summary>
    private static bool IsEscapeMark(char c) => c != '\n' && (char.IsControl(c) || c is
        '#' or '~' or '\u007f' or '¤' or '\u00ad' or '■' or '□' or '◻' or '◼' or '☐' or '⬜' or '＿' or '�');
}
