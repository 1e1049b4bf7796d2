/*
 * Extracts one VAT percentage either from free text or from an AI JSON reply. Free text is scanned
 * for every word starting with "stawk" or "VAT" followed within 24 non-digits by a percentage. The
 * JSON form reads only the first "rate" field. Both accept 0 to 100 with at most two decimals,
 * using a comma or a dot.
 */
using System.Text.RegularExpressions;

namespace Cysator.Domain;

public static partial class QuoteVatHint
{
    public static decimal? FromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        decimal? found = null;
        foreach (Match match in RatePattern().Matches(text))
        {
            if (!TryPercent(match.Groups[1].Value, out var rate)) continue;
            // The first valid rate is kept, and any different later rate returns null rather than
            // guessing. "VAT 23%" and "VAT 8%" in one text give null, while two mentions of 23%
            // give 23.
            if (found is null)
            {
                found = rate;
            }
            else if (found != rate)
            {
                return null;
            }
        }
        return found;
    }

    public static decimal? FromAiJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = AiRatePattern().Match(text);
        // An explicit JSON null, or no rate field at all, yields no rate.
        if (!m.Success
            || m.Groups[1].Value.Equals("null", System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return TryPercent(m.Groups[1].Value, out var rate) ? rate : null;
    }

    private static bool TryPercent(string raw, out decimal rate)
    {
        rate = 0;
        // Commas become dots so "8,5" parses as 8.5 under the invariant culture.
        if (!decimal.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return false;
        var parts = raw.Replace(',', '.').Split('.');
        if (parsed < 0m || parsed > 100m || (parts.Length == 2 && parts[1].Length > 2)) return false;
        rate = parsed;
        return true;
    }

    [GeneratedRegex(@"(?:stawk\w*|VAT)\D{0,24}(\d{1,3}(?:[.,]\d{1,2})?)\s*%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RatePattern();

    [GeneratedRegex(@"""rate""\s*:\s*(null|\d{1,3}(?:[.,]\d{1,2})?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AiRatePattern();
}
