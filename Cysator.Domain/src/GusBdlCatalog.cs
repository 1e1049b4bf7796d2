/*
 * Parses BDL JSON responses, turning the variable catalogue into GusBdlVariable rows and data
 * series into yearly points. It also picks variables by substring over folded names. A missing or
 * non-array "results" property yields an empty list, and malformed rows are skipped. GusBdlLookup
 * combines these calls: parse the catalogue, pick the variables, parse their series, then read
 * values per year.
 */
namespace Cysator.Domain;

/// <summary>
/// Parsing of GUS BDL catalogue `results` rows and deterministic selection of the
/// two valorisation variables (construction output index, average construction
/// wage): exact folded substring, first hit.
/// </summary>
public static class GusBdlCatalog
{
    /// <summary>
    /// Pick compares these needles with ordinal Contains against KnrSearchText.Fold output, so they
    /// must already be in folded form.
    /// </summary>
    public const string ConstructionPriceNeedle = "wskaznik cen produkcji budowlano-montazowej";
    public const string ConstructionWageNeedle = "przecietne wynagrodzenie";

    public static IReadOnlyList<GusBdlVariable> ParseVariables(string json)
    {
        // Null or whitespace input throws, and invalid JSON fails inside JsonDocument.Parse.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var variables = new List<GusBdlVariable>();
        if (!document.RootElement.TryGetProperty("results", out var results)
            || results.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return variables;
        }

        foreach (var element in results.EnumerateArray())
        {
            // Rows without an integer id, or without a non-blank name, are dropped.
            if (!element.TryGetProperty("id", out var idProp) || !idProp.TryGetInt32(out var id))
            {
                continue;
            }

            var name = ReadString(element, "name");
            if (name is not { Length: > 0 })
            {
                continue;
            }

            variables.Add(new GusBdlVariable(id, name, ReadString(element, "measureUnitName")));
        }

        return variables;
    }

    public static GusBdlVariable? PickConstructionPrice(IEnumerable<GusBdlVariable> variables)
        => Pick(variables, ConstructionPriceNeedle, null);

    /// <summary>
    /// The wage variable must also contain "budownict", so a wage variable lacking it is passed
    /// over.
    /// </summary>
    public static GusBdlVariable? PickConstructionWage(IEnumerable<GusBdlVariable> variables)
        => Pick(variables, ConstructionWageNeedle, "budownict");

    /// <summary>
    /// One value per year: the last row read for a year wins (BDL may return
    /// revised rows in `withHistory=1` / multiple `values[]` entries).
    /// </summary>
    public static IReadOnlyList<GusBdlSeriesPoint> ParseSeries(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var raw = new List<GusBdlSeriesPoint>();
        if (!document.RootElement.TryGetProperty("results", out var results)
            || results.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return raw;
        }

        // Each result contributes its "values" array, and results without one are skipped.
        foreach (var unit in results.EnumerateArray())
        {
            if (!unit.TryGetProperty("values", out var values)
                || values.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                continue;
            }

            foreach (var point in values.EnumerateArray())
            {
                var yearRaw = ReadScalar(point, "year");
                // "val" is preferred over "value". Both JSON numbers and strings are accepted and
                // parsed with invariant culture, and points with an unparseable year or value are
                // skipped.
                var valueRaw = ReadScalar(point, "val") ?? ReadScalar(point, "value");
                if (yearRaw is null
                    || valueRaw is null
                    || !int.TryParse(yearRaw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var year)
                    || !decimal.TryParse(valueRaw, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    continue;
                }

                DateTimeOffset? produced = null;
                // The point's own lastUpdate takes precedence over the result-level one, and an
                // unparseable date leaves ProducedAt null.
                var produceRaw = ReadString(point, "lastUpdate") ?? ReadString(unit, "lastUpdate");
                if (produceRaw is not null && DateTimeOffset.TryParse(produceRaw, out var parsed))
                {
                    produced = parsed;
                }

                raw.Add(new GusBdlSeriesPoint(year, value, produced));
            }
        }

        // Last takes the row read last within each year. For example, 2022=105.1 followed by
        // 2022=105.4 keeps 105.4. The output is sorted by year ascending.
        return raw
            .GroupBy(p => p.Year)
            .Select(g => g.Last())
            .OrderBy(p => p.Year)
            .ToArray();
    }

    /// <summary>
    /// The exact year wins; otherwise the last point at or before the year is used. With points
    /// ordered ascending, as ParseSeries returns them, this is the latest earlier year: points 2021
    /// and 2023 asked for 2022 give the 2021 value. If every point is later than the year, the
    /// result is null.
    /// </summary>
    public static decimal? ValueForYear(IEnumerable<GusBdlSeriesPoint> points, int year)
    {
        var exact = points.LastOrDefault(p => p.Year == year);
        if (exact is not null)
        {
            return exact.Value;
        }

        // fallback: most recent observation at or before the requested period
        return points.LastOrDefault(p => p.Year <= year)?.Value;
    }

    /// <summary>
    /// Returns the first variable in input order whose folded name contains the needle and, when
    /// given, the extra fragment. If none qualifies, it returns null.
    /// </summary>
    public static GusBdlVariable? Pick(
        IEnumerable<GusBdlVariable> variables,
        string foldedNeedle,
        string? requiredExtra)
    {
        ArgumentNullException.ThrowIfNull(variables);
        foreach (var variable in variables)
        {
            var folded = KnrSearchText.Fold(variable.Name);
            if (!folded.Contains(foldedNeedle, StringComparison.Ordinal))
            {
                continue;
            }

            if (requiredExtra is not null && !folded.Contains(requiredExtra, StringComparison.Ordinal))
            {
                continue;
            }

            return variable;
        }

        return null;
    }

    /// <summary>
    /// A missing, non-string or blank property reads as null.
    /// </summary>
    private static string? ReadString(System.Text.Json.JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop)
            || prop.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        var value = prop.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text, so decimal.TryParse sees the digits exactly as
    /// sent.
    /// </summary>
    private static string? ReadScalar(System.Text.Json.JsonElement element, string name)
    {
        if (element.TryGetProperty(name, out var prop)
            && prop.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            return prop.GetRawText();
        }

        return ReadString(element, name);
    }
}
