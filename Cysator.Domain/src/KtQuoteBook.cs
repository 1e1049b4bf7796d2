/*
 * Builds an in-memory quotation catalogue from three semicolon-separated CSV texts: norm rows
 * grouped by code into norms with priced resource components, alias rows that map short
 * descriptions and units to norm codes, and owner median prices. Parse reads the norms first, then
 * the aliases, then adds each norm's own description as an alias, and finally reads the owner
 * prices; Embedded supplies all three from manifest resources. ReadRows is the shared CSV
 * tokenizer. Cell and TryDecimal turn absent columns into empty text and accept comma decimals
 * with spaced thousands.
 */
namespace Cysator.Domain;

/// <summary>
/// Documents is the number of source documents behind the median; only rows with at least two reach
/// this type.
/// </summary>
internal readonly record struct KtOwnerPrice(string Text, string Unit, decimal Price, int Documents);

public sealed class KtQuoteBook
{
    /// <summary>
    /// Each alias holds the cleaned matching text, the unit, the target norm code, and the source
    /// text with only its prefix and trailing dashes removed.
    /// </summary>
    private readonly List<(string Text, string Unit, string Code, string Source)> _aliases;
    private readonly List<KtOwnerPrice> _ownerPrices;

    private KtQuoteBook(IReadOnlyList<KtQuoteNorm> norms, List<(string, string, string, string)> aliases,
        List<KtOwnerPrice> ownerPrices)
    {
        Norms = norms;
        _aliases = aliases;
        _ownerPrices = ownerPrices;
    }

    public IReadOnlyList<KtQuoteNorm> Norms { get; }

    public static KtQuoteBook Embedded()
    {
        var assembly = typeof(KtQuoteBook).Assembly;
        return Parse(
            Read(assembly, "Cysator.Domain.KtNorms.v7.csv"),
            Read(assembly, "Cysator.Domain.KtNorms.aliases-v2.csv"),
            Read(assembly, "Cysator.Domain.KtNorms.owner-v1.csv"));
    }

    public static KtQuoteBook Parse(string normsCsv, string aliasesCsv, string? ownerCsv = null)
    {
        var norms = new List<KtQuoteNorm>();
        // Groups component rows under their norm code; the name and unit come from the first row
        // seen for a code, and later rows' values for these are ignored.
        var components = new Dictionary<string, (string Name, string Unit, List<KtQuoteComponent> Components)>(StringComparer.Ordinal);
        // Skip(1) drops the header; norm columns are read by fixed position, not by header name.
        foreach (var row in ReadRows(normsCsv).Skip(1))
        {
            var code = Cell(row, 0);
            if (!KtNormCatalog.IsCode(code)) continue;
            if (!components.TryGetValue(code, out var current))
            {
                current = (Cell(row, 1), Cell(row, 2), []);
                components[code] = current;
            }
            var resource = Cell(row, 4).Trim().ToUpperInvariant();
            // The code was already registered above, so a norm whose rows all fail this filter
            // still appears, with zero components.
            if (resource is not ("R" or "M" or "S") || !TryDecimal(Cell(row, 6), out var price) || price <= 0) continue;
            // Yield is optional: a zero, negative or unparsable cell gives null.
            decimal? yield = TryDecimal(Cell(row, 11), out var parsedYield) && parsedYield > 0
                ? parsedYield : null;
            current.Components.Add(new KtQuoteComponent(
                resource, Cell(row, 5), Cell(row, 7), price, yield));
        }

        foreach (var (code, row) in components)
            norms.Add(new KtQuoteNorm(code, row.Name, row.Unit, row.Components));

        var aliases = new List<(string, string, string, string)>();
        var aliasRows = ReadRows(aliasesCsv).ToList();
        if (aliasRows.Count > 0)
        {
            var header = aliasRows[0];
            // Alias columns are found by header name, so their order may vary; if any of the three
            // is missing, no alias rows are read, but norm descriptions are still added below.
            var textIndex = IndexOf(header, "opis_skrocony");
            var unitIndex = IndexOf(header, "jm");
            var codeIndex = IndexOf(header, "kod_KT_v6");
            if (textIndex >= 0 && unitIndex >= 0 && codeIndex >= 0)
            {
                foreach (var row in aliasRows.Skip(1))
                {
                    var code = Cell(row, codeIndex);
                    var sourceText = Cell(row, textIndex);
                    var text = CleanAlias(sourceText);
                    // Cleaned text shorter than 12 characters is rejected, which also drops rows
                    // with an empty description.
                    if (KtNormCatalog.IsCode(code) && text.Length >= 12)
                        aliases.Add((text, Cell(row, unitIndex), code, PrefixSource(sourceText)));
                }
            }
        }
        // Every norm also becomes its own alias, with its full description as both text and
        // source.
        foreach (var norm in norms)
            aliases.Add((norm.Description, norm.Unit, norm.Code, norm.Description));
        return new KtQuoteBook(norms, aliases, ReadOwnerPrices(ownerCsv));
    }

    /// <summary>
    /// Linear scan with case-sensitive ordinal comparison; the first norm with the code wins.
    /// </summary>
    public KtQuoteNorm? Find(string code)
        => Norms.FirstOrDefault(row => string.Equals(row.Code, code, StringComparison.Ordinal));

    internal IReadOnlyList<(string Text, string Unit, string Code, string Source)> Aliases => _aliases;
    internal IReadOnlyList<KtOwnerPrice> OwnerPrices => _ownerPrices;

    private static string Read(System.Reflection.Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Brak zasobu " + name + ".");
        // The true argument turns on byte-order-mark detection, so the BOM is not returned as
        // text.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    private static int IndexOf(IReadOnlyList<string> header, string name)
    {
        for (var index = 0; index < header.Count; index++)
            if (string.Equals(header[index].Trim().TrimStart('\uFEFF'), name, StringComparison.Ordinal)) return index;
        return -1;
    }

    private static string Cell(IReadOnlyList<string> row, int index)
        => index < 0 || index >= row.Count ? string.Empty : row[index].Trim();

    private static string CleanAlias(string text)
    {
        var result = text.Trim();
        if (result.StartsWith("(own)", StringComparison.OrdinalIgnoreCase)) result = result[5..].Trim();
        // Drops the last word when the text ends in a dash: "(own) Wall plaster 15 mm-" becomes
        // "Wall plaster 15"; without a space the text is kept whole.
        if (result.EndsWith('-'))
        {
            var space = result.LastIndexOf(' ');
            if (space > 0) result = result[..space].Trim();
        }
        return result;
    }

    private static string PrefixSource(string text)
    {
        var result = text.Trim();
        if (result.StartsWith("(own)", StringComparison.OrdinalIgnoreCase)) result = result[5..].Trim();
        // Unlike CleanAlias, this keeps the last word and trims only dashes and spaces: "(own)
        // Wall plaster 15 mm-" gives "Wall plaster 15 mm".
        return result.TrimEnd('-', ' ');
    }

    private static List<KtOwnerPrice> ReadOwnerPrices(string? ownerCsv)
    {
        var result = new List<KtOwnerPrice>();
        var rows = ReadRows(ownerCsv).ToList();
        if (rows.Count == 0) return result;
        var header = rows[0];
        var textIndex = IndexOf(header, "opis");
        var unitIndex = IndexOf(header, "jm");
        var countIndex = IndexOf(header, "n_kosztorysow");
        var priceIndex = IndexOf(header, "cj_mediana");
        if (textIndex < 0 || unitIndex < 0 || countIndex < 0 || priceIndex < 0) return result;
        // The key joins unit and text with a newline, so the same text in different units stays
        // separate; among duplicates the row with more documents wins, and ties keep the earlier
        // row.
        var byText = new Dictionary<string, KtOwnerPrice>(StringComparer.Ordinal);
        foreach (var row in rows.Skip(1))
        {
            var text = Cell(row, textIndex);
            if (text.Length < 12 || !TryDecimal(Cell(row, countIndex), out var documents) || documents < 2
                || !TryDecimal(Cell(row, priceIndex), out var price) || price <= 0) continue;
            // The count is parsed as a decimal and truncated by the cast: "2,7" passes the check
            // as 2.7 and is stored as 2; values beyond int range throw OverflowException.
            var item = new KtOwnerPrice(text, Cell(row, unitIndex), price, (int)documents);
            var key = item.Unit + "\n" + item.Text;
            if (!byText.TryGetValue(key, out var current) || item.Documents > current.Documents) byText[key] = item;
        }
        result.AddRange(byText.Values);
        return result;
    }

    private static bool TryDecimal(string text, out decimal value)
        => decimal.TryParse(text.Replace(" ", string.Empty, StringComparison.Ordinal).Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);

    private static IEnumerable<string[]> ReadRows(string? text)
    {
        // Null or empty text yields no rows, which is what makes the owner CSV optional.
        if (string.IsNullOrEmpty(text)) yield break;
        var row = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        // A semicolon ends a cell, LF ends a row and CR is dropped; inside quotes every character
        // is literal, and a doubled quote stands for one quote.
        var body = text.TrimStart('\uFEFF');
        for (var index = 0; index < body.Length; index++)
        {
            var character = body[index];
            if (quoted)
            {
                if (character == '"')
                {
                    if (index + 1 < body.Length && body[index + 1] == '"') { cell.Append('"'); index++; }
                    else quoted = false;
                }
                else cell.Append(character);
                continue;
            }
            // A quote outside a quoted section opens one even mid-cell, and the quoted characters
            // join the current cell.
            if (character == '"') quoted = true;
            else if (character == ';') { row.Add(cell.ToString()); cell.Clear(); }
            else if (character == '\n') { row.Add(cell.ToString()); cell.Clear(); yield return row.ToArray(); row.Clear(); }
            else if (character != '\r') cell.Append(character);
        }
        // Flushes a final row that has no trailing newline; text ending in a newline produces no
        // extra empty row.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); yield return row.ToArray(); }
    }
}
