/*
 * Supplies relative paths and query dictionaries for BDL variable search and per-variable data
 * requests, which the transport combines into calls. Ids and years are formatted with invariant
 * culture, so for example DataPath(123) gives "data/by-variable/123".
 */
namespace Cysator.Domain;

/// <summary>
/// Relative paths and query parameters for GUS BDL requests.
/// </summary>
public static class GusBdlQueries
{
    public const string VariablesPath = "variables";
    public const string DataByVariablePath = "data/by-variable";

    /// <summary>
    /// A page size of 20 caps the rows that TryResolveVariable can scan for a known id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SearchVariables(string search)
        => new Dictionary<string, string>
        {
            ["search"] = search,
            ["lang"] = "pl",
            ["format"] = "json",
            ["page-size"] = "20"
        };

    public static string DataPath(int variableId)
        => DataByVariablePath + "/" + variableId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static IReadOnlyDictionary<string, string> SeriesYears(int fromYear, int toYear)
        => new Dictionary<string, string>
        {
            ["lang"] = "pl",
            ["format"] = "json",
            ["unit-level"] = "0",
            ["from"] = fromYear.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["to"] = toYear.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
}
