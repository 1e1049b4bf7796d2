/*
 * Folds text for matching that ignores case and accents; ContainsFolded runs an ordinal substring
 * test on folded values.
 */
using System.Globalization;
using System.Text;

namespace Cysator.Domain;

public static class KnrSearchText
{
    public static string Fold(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter plus a nonspacing mark, which the loop
        // drops; ł has no such decomposition, so it is mapped to l by hand, and "Łódź" folds to
        // "lodz".
        var normalized = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (ch is 'ł' or 'Ł')
            {
                builder.Append('l');
                continue;
            }

            if (ch == '\0' || CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(ch));
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    public static bool ContainsFolded(string? haystack, string? needle)
    {
        var folded = Fold(needle);
        if (folded.Length == 0)
        {
            return true;
        }

        return Fold(haystack).Contains(folded, StringComparison.Ordinal);
    }
}
