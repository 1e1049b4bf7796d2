/*
 * Parses DBW responses: the periods dictionary, whether a bare array or wrapped in "data", becomes
 * GusDbwPeriod rows. QuarterPeriod finds a calendar-quarter period by its Q symbol.
 * PickConstructionPriceVariableId scans area-variable JSON for the first variable whose folded
 * name contains both "budowlano" and "wskaznik". Rows missing an id or a name are skipped
 * everywhere, and unusable shapes give an empty list or null.
 */
namespace Cysator.Domain;

/// <summary>
/// Parsing and quarter lookup for GUS DBW catalogue endpoints:
/// periods dictionary and area variables.
/// </summary>
public static class GusDbwCatalog
{
    public const string PeriodsPath = "dictionaries/periods-dictionary";
    public const string AreaVariablePath = "area/area-variable";
    public const int ConstructionPriceAreaId = 9;
    public const int ConstructionPriceVariableId = 312;

    public static IReadOnlyList<GusDbwPeriod> ParsePeriods(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var data = document.RootElement;
        // A root that is not an array is searched for a "data" array. If none is found, data
        // becomes default, which leads to an empty result.
        if (data.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            data = data.TryGetProperty("data", out var wrapped) && wrapped.ValueKind == System.Text.Json.JsonValueKind.Array
                ? wrapped
                : default;
        }

        if (data.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return Array.Empty<GusDbwPeriod>();
        }

        var list = new List<GusDbwPeriod>();
        foreach (var row in data.EnumerateArray())
        {
            // Each row needs an integer id, given as a number or a numeric string, and a non-blank
            // symbol.
            var id = ReadInt(row, "id-okres");
            var symbol = Read(row, "symbol");
            if (id is null || symbol is null)
            {
                continue;
            }

            list.Add(new GusDbwPeriod(
                id.Value,
                symbol,
                Read(row, "opis"),
                Read(row, "nazwa-czestotliwosc"),
                Read(row, "nazwa-typ")));
        }

        return list;
    }

    public static GusDbwPeriod? QuarterPeriod(IEnumerable<GusDbwPeriod> periods, int quarter)
    {
        ArgumentNullException.ThrowIfNull(periods);
        // Quarters outside 1 to 4 return null.
        if (quarter is < 1 or > 4)
        {
            return null;
        }

        var symbol = "Q" + quarter.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // IsCalendarQuarter also requires an exact uppercase Q1 to Q4 symbol, so the
        // case-insensitive comparison never admits a lowercase symbol.
        return periods.FirstOrDefault(p =>
            p.IsCalendarQuarter && string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
    }

    public static int? PickConstructionPriceVariableId(string areaVariableJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(areaVariableJson);
        using var document = System.Text.Json.JsonDocument.Parse(areaVariableJson);
        var root = document.RootElement;
        if (root.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return null;
        }

        foreach (var variable in root.EnumerateArray())
        {
            var name = Read(variable, "nazwa-zmienna");
            var id = ReadInt(variable, "id-zmienna");
            if (id is null || name is null)
            {
                continue;
            }

            var folded = KnrSearchText.Fold(name);
            // The first variable in array order whose name contains both words wins.
            if (folded.Contains("budowlano", StringComparison.Ordinal)
                && folded.Contains("wskaznik", StringComparison.Ordinal))
            {
                return id;
            }
        }

        return null;
    }

    private static string? Read(System.Text.Json.JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop))
        {
            return null;
        }

        // Non-string or blank values read as null, and non-blank values are returned untrimmed.
        if (prop.ValueKind != System.Text.Json.JsonValueKind.String || string.IsNullOrWhiteSpace(prop.GetString()))
        {
            return null;
        }

        return prop.GetString();
    }

    private static int? ReadInt(System.Text.Json.JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop))
        {
            return null;
        }

        // String values must parse as integers and numbers must fit in Int32; anything else reads
        // as null.
        switch (prop.ValueKind)
        {
            case System.Text.Json.JsonValueKind.String:
                return int.TryParse(prop.GetString(), out var fromString) ? fromString : null;
            case System.Text.Json.JsonValueKind.Number when prop.TryGetInt32(out var fromNumber):
                return fromNumber;
            default:
                return null;
        }
    }
}
