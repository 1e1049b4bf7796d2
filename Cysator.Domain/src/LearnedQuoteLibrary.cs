/*
 * Remembers one price per prepared item name and unit, letting a higher-ranked price source
 * replace a lower one but never the reverse. Remember derives the key itself through
 * PrzedmiarKtQuote.MemoryQuery, while TryPrice expects the caller to pass that prepared query.
 * Loading JSON replays every saved item through Remember, so reloaded rows face the same ranking
 * and rounding.
 */
using System.Text.Json;

namespace Cysator.Domain;

public sealed class LearnedQuoteLibrary
{
    private readonly record struct LearnedRow(string Name, string Unit, decimal Price, string Source, int Rank);
    public const string FolderName = "biblioteka-wycen";
    public const string FileName = "pozycje.json";
    private readonly Dictionary<string, LearnedRow> _rows = new(StringComparer.Ordinal);

    public int Count => _rows.Count;

    public bool TryPrice(string preparedQuery, string unit, out decimal price)
    {
        price = 0m;
        // An empty query or a missing key returns false with the price left at 0.
        if (preparedQuery.Length == 0 || !_rows.TryGetValue(Key(preparedQuery, unit), out var row) || row.Price <= 0)
            return false;
        price = row.Price;
        return true;
    }

    public bool Remember(string name, string unit, decimal price, string source)
    {
        if (price <= 0m) return false;
        var rank = Rank(source);
        var query = PrzedmiarKtQuote.MemoryQuery(name);
        if (rank == 0 || query.Length == 0) return false;
        var key = Key(query, unit);
        // An equal rank keeps the stored price, so "ai" (2) replaces "regula" (1) but not an
        // earlier "ai" entry.
        if (_rows.TryGetValue(key, out var old) && old.Rank >= rank) return false;
        // The price is rounded half away from zero, so 12.345 is stored as 12.35; the stored name
        // is the trimmed original, not the query.
        _rows[key] = new LearnedRow(name.Trim(), unit, decimal.Round(price, 2, MidpointRounding.AwayFromZero), source, rank);
        return true;
    }

    public string ToJson()
    {
        // Sorting by name and then unit makes the output independent of insertion order.
        var items = _rows.Values.OrderBy(row => row.Name, StringComparer.Ordinal)
            .ThenBy(row => row.Unit, StringComparer.Ordinal)
            .Select(row => new SavedItem(row.Name, row.Unit, row.Price, row.Source))
            .ToArray();
        return JsonSerializer.Serialize(new Saved(items));
    }

    public static LearnedQuoteLibrary FromJson(string? json)
        => TryFromJson(json, out var library) ? library : new LearnedQuoteLibrary();

    public static bool TryFromJson(string? json, out LearnedQuoteLibrary library)
    {
        library = new LearnedQuoteLibrary();
        // Blank input counts as success and gives an empty library.
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json);
            if (saved?.Items is null) return false;
            foreach (var item in saved.Items)
                library.Remember(item.Name ?? string.Empty, item.Unit ?? string.Empty, item.Price, item.Source ?? string.Empty);
            return true;
        }
        catch (JsonException) { library = new LearnedQuoteLibrary(); return false; }
    }

    private static string Key(string preparedQuery, string unit)
        => preparedQuery + "\x1F" + PrzedmiarKtQuote.MemoryUnit(unit);

    /// <summary>
    /// An unknown source gets rank 0, which Remember rejects.
    /// </summary>
    private static int Rank(string source) => source switch
    {
        "norma" => 4,
        "mediana" => 3,
        "ai" => 2,
        "regula" => 1,
        _ => 0
    };

    private sealed record Saved(SavedItem[] Items);
    private sealed record SavedItem(string Name, string Unit, decimal Price, string Source);
}
