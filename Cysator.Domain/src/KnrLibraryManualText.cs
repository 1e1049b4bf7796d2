/*
 * Converts between editable text and resource lists for manual library entries. Parsing reads one
 * resource per non-blank line, given as type;name;unit;norm;price. It stops at the first bad line
 * with a message carrying that line's 1-based number, and treats blank input as success with an
 * empty list. Formatting writes the same fields joined by "; " with Polish number formats, which
 * TryDecimal reads back, keeping norms to six decimals and prices to two.
 */
using System.Globalization;

namespace Cysator.Domain;

public static class KnrLibraryManualText
{
    public static bool TryParseResourceLines(string? text, out IReadOnlyList<KnrLibraryResource> resources, out string? error)
    {
        var list = new List<KnrLibraryResource>();
        // The out list is assigned before any check, so on failure the caller still sees the
        // resources from lines parsed before the bad one.
        resources = list;
        error = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                continue;
            }
            var parts = line.Split(';');
            // Fewer than three fields is an error, while fields after the fifth are ignored.
            if (parts.Length < 3)
            {
                error = $"Wiersz {i + 1}: oczekiwano typ;nazwa;j.m.;norma;cena.";
                return false;
            }
            var type = CysatorStoredPreviewRules.RmsType(parts[0].Trim());
            if (type.Length == 0)
            {
                error = $"Wiersz {i + 1}: typ nakładu musi być R, M albo S.";
                return false;
            }
            var name = parts[1].Trim();
            if (name.Length == 0)
            {
                error = $"Wiersz {i + 1}: brak nazwy nakładu.";
                return false;
            }
            // The unit may be empty, and norm and price are optional.
            var unit = parts[2].Trim();
            decimal? baseNorm = null;
            string? raw = null;
            var origin = KnrNormOrigin.Manual;
            if (parts.Length > 3 && parts[3].Trim().Length > 0)
            {
                raw = parts[3].Trim();
                // The raw text is kept exactly as typed. Anything TryEvaluate rejects is tried
                // again as a plain decimal before the line is refused.
                if (CysatorSafeArithmeticExpression.TryEvaluate(raw, out var value))
                {
                    baseNorm = value;
                }
                else if (TryDecimal(raw, out value))
                {
                    baseNorm = value;
                }
                else
                {
                    error = $"Wiersz {i + 1}: nie udało się odczytać normy.";
                    return false;
                }
            }
            decimal? price = null;
            // A price is read only as a plain decimal, never as an expression.
            if (parts.Length > 4 && parts[4].Trim().Length > 0)
            {
                if (!TryDecimal(parts[4].Trim(), out var value))
                {
                    error = $"Wiersz {i + 1}: nie udało się odczytać ceny.";
                    return false;
                }
                price = value;
            }
            // A manual resource never carries a multiplier. Its price, when present, is stamped
            // with the current UTC time and the "ręczne" source.
            list.Add(new KnrLibraryResource(
                type,
                name,
                unit,
                baseNorm,
                raw,
                origin,
                false,
                price,
                price is null ? null : DateTimeOffset.UtcNow,
                price is null ? null : "ręczne"));
        }

        resources = list;
        return true;
    }
    public static string FormatResourceLines(IEnumerable<KnrLibraryResource> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        return string.Join(
            Environment.NewLine,
            resources.Select(r => string.Join(
                "; ",
                r.Type,
                r.Name,
                r.Unit,
                r.BaseNorm?.ToString("0.######", culture) ?? string.Empty,
                r.ReferencePrice?.ToString("0.00", culture) ?? string.Empty)));
    }
    /// <summary>
    /// Tries the Polish culture first, so "1,5" gives 1.5. Text such as "1.5" fails there and is
    /// then parsed with the invariant culture.
    /// </summary>
    private static bool TryDecimal(string raw, out decimal value) =>
        decimal.TryParse(raw, NumberStyles.Number, CultureInfo.GetCultureInfo("pl-PL"), out value)
        || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
