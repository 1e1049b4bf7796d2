/*
 * Parses numbers as written in tender PDFs and rejoins numbers that PDF extraction split at a
 * thousands space. MergeGrouped fuses a short digit group with a following three-digit tail when
 * their X positions are close. TryParse then normalizes spaces, rejects postal codes and years,
 * and strips grouping spaces. It parses with Polish rules first and falls back to invariant
 * parsing with a dot decimal.
 */
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Odczyt liczb z plików przetargowych: polskie "1 234,56" (spacja, NBSP, wąska spacja jako
/// separator tysięcy), kropka dziesiętna, grupy składane w słowa.
/// </summary>
public static class TenderPlNumber
{
    /// <summary>
    /// Maximum X difference between two words for them to count as a split thousands pair; "24" at
    /// 300 and "361,88" at 311 differ by 11 and merge.
    /// </summary>
    private const double SpaceTolerance = 14d;

    // Liczba z grupami tysięcy rozdzielonymi spacją, NBSP lub wąską spacją, np. "12 345,67" lub "1 234 567".
    private static readonly Regex Grouped = new(
        @"^\d{1,3}(?:[ \u00a0\u202f\u2009]\d{3})+(?:[,\.]\d+)?$",
        RegexOptions.Compiled);

    /// <summary>Parsuje tekst liczby z dokumentu PDF, obsługuje odstępy wewnątrz grup tysięcznych.</summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var compact = Normalize(text);
        // Postal codes and four-digit years starting 19 or 20 are refused, so "00-950" and "2026"
        // give false while "3000" parses.
        if (compact.Length == 0 || LooksLikePostal(compact) || LooksLikeYear(compact))
        {
            return false;
        }

        if (Grouped.IsMatch(compact))
        {
            // Only fully grouped text is stripped: "21 601,92" becomes "21601,92". Text like "12
            // 34" keeps its space and fails both parses.
            compact = StripSpaces(compact);
        }

        // pl-PL without AllowThousands reads "21601,92" as 21601.92; the fallback turns commas
        // into dots and parses invariant, so "12.50" also gives 12.50.
        return decimal.TryParse(
                   compact,
                   System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.GetCultureInfo("pl-PL"),
                   out value)
               || decimal.TryParse(
                   compact.Replace(',', '.'),
                   System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out value);
    }

    /// <summary>
    /// Składa wyrazy leżące po sobie w grupy tysięcznych ("24", "361,88") w jeden token
    /// ("24 361,88"), żeby parser nie dostał dwóch osobnych liczb.
    /// </summary>
    public static IReadOnlyList<TenderPdfWord> MergeGrouped(IReadOnlyList<TenderPdfWord> line)
    {
        ArgumentNullException.ThrowIfNull(line);

        // Lines of zero or one word are returned as the same list instance.
        if (line.Count < 2)
        {
            return line;
        }

        var merged = new List<TenderPdfWord>();
        for (var i = 0; i < line.Count; i++)
        {
            // Only pairs merge: "1", "234", "567" becomes "1 234" and "567", because the index
            // skips past the consumed word.
            if (i + 1 < line.Count && IsSplitThousands(line[i], line[i + 1]))
            {
                // The merged word keeps the left word's position and page, and its texts are
                // joined with a plain space that Grouped accepts.
                merged.Add(new TenderPdfWord($"{line[i].Text} {line[i + 1].Text}", line[i].X, line[i].Y, line[i].Page));
                i++;
                continue;
            }

            merged.Add(line[i]);
        }

        return merged;
    }

    public static bool LooksLikePostal(string? text) => Regex.IsMatch(Normalize(text), @"^\d{2}-\d{3}$");

    public static bool LooksLikeYear(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        // NumberStyles.None allows only digits, so signs and inner spaces fail.
        return trimmed.Length == 4 && (trimmed.StartsWith("19", StringComparison.Ordinal) || trimmed.StartsWith("20", StringComparison.Ordinal))
               && int.TryParse(trimmed, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // No-break, narrow no-break and thin spaces become plain spaces, then runs of whitespace
        // collapse to one.
        var normalized = text.Trim()
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ')
            .Replace('\u2009', ' ');
        return Regex.Replace(normalized, @"\s+", " ");
    }

    private static bool IsSplitThousands(TenderPdfWord left, TenderPdfWord right)
    {
        // The distance is measured between the words' X positions, not as a gap between word
        // edges.
        if (right.X - left.X > SpaceTolerance)
        {
            return false;
        }

        var leftText = Normalize(left.Text);
        var rightText = Normalize(right.Text);
        // The left word must be one to three digits and the right exactly three digits with
        // optional decimals, i.e. one thousands split.
        return Regex.IsMatch(leftText, @"^\d{1,3}$") && ThousandTail.IsMatch(rightText);
    }

    private static string StripSpaces(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    private static readonly Regex ThousandTail = new(@"^\d{3}(?:[,\.]\d+)?$", RegexOptions.Compiled);
}
