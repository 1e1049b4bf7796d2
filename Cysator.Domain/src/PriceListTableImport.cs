/*
 * Turns spreadsheet rows into price list items, together with the helpers that this needs:
 * case-folded item keys and calendar quarters whose year must be 1990–2100 and whose quarter must
 * be 1–4. Guess reads a header row and returns a column map. Preview then reads each row through
 * that map with Cell and TryDecimal, skips rows that are unusable and records a warning for each,
 * and builds one PriceObservation and one item per row through PriceAggregation.BuildItem. The
 * list goes through PriceListCysatorSeed.Merge before it is returned, and nothing is saved.
 */
using System.Globalization;

namespace Cysator.Domain;

/// <summary>Klucz pozycji cennika (typ + indeks + nazwa + jednostka, case-insensitive).</summary>
public static class PriceListKeys
{
    /// <summary>
    /// Each part is folded and the parts are joined with a newline, so items that differ only in
    /// what Fold normalizes get the same key. The separator keeps ("ab","c") apart from ("a","bc")
    /// as long as no folded part contains a newline.
    /// </summary>
    public static string Item(string type, string index, string name, string unit) =>
        KnrSearchText.Fold(type) + "\n" + KnrSearchText.Fold(index) + "\n" + KnrSearchText.Fold(name) + "\n" + KnrSearchText.Fold(unit);
}

/// <summary>Kwartał cennika (rok + numer kwartału 1..4).</summary>
public sealed class PriceListQuarter
{
    public PriceListQuarter(int year, int quarter)
    {
        // Next and Previous go through this check too, so Next() on 2100-Q4 and Previous() on
        // 1990-Q1 throw.
        if (year is < 1990 or > 2100)
        {
            throw new ArgumentOutOfRangeException(nameof(year));
        }

        if (quarter is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(quarter));
        }

        Year = year;
        Quarter = quarter;
    }

    public int Year { get; }

    public int Quarter { get; }

    /// <summary>Etykieta wersji, np. <c>2026-Q2</c>.</summary>
    public string Label => $"{Year}-Q{Quarter}";

    /// <summary>
    /// The first month of the quarter is (Quarter-1)*3+1, so Q3 begins on 1 July at 00:00 UTC.
    /// </summary>
    public DateTimeOffset UtcStart => new(Year, (Quarter - 1) * 3 + 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <returns>Pierwszy dzień kolejnego kwartału (exclusive).</returns>
    public DateTimeOffset UtcEndExclusive => Next().UtcStart;

    public PriceListQuarter Next() => Quarter == 4
        ? new PriceListQuarter(Year + 1, 1)
        : new PriceListQuarter(Year, Quarter + 1);

    public PriceListQuarter Previous() => Quarter == 1
        ? new PriceListQuarter(Year - 1, 4)
        : new PriceListQuarter(Year, Quarter - 1);

    /// <summary>
    /// Uses Year and Month as seen in the value's own offset, not in UTC. Month 11 gives (10/3)+1 =
    /// 4.
    /// </summary>
    public static PriceListQuarter FromDate(DateTimeOffset date) =>
        new(date.Year, ((date.Month - 1) / 3) + 1);

    public static bool TryParse(string? text, out PriceListQuarter? quarter)
    {
        quarter = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // "2026-Q2" splits into ["2026","","2"]. Only the first and last parts are read, so
        // "2026Q2" and "2026-2" are accepted as well.
        var parts = text.Trim().Split('-', 'Q', 'q');
        if (parts.Length < 2
            || !int.TryParse(parts[0], out var year)
            || !int.TryParse(parts[^1], out var quarterNumber)
            || quarterNumber is < 1 or > 4)
        {
            return false;
        }

        // The quarter is already known to be 1–4, but the constructor still rejects a year outside
        // 1990–2100, and that case returns false instead of throwing.
        try
        {
            quarter = new PriceListQuarter(year, quarterNumber);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}

/// <summary>Mapowanie kolumn arkusza importu na pola <see cref="PriceListItem"/>.</summary>
public sealed class PriceListColumnMap
{
    /// <summary>
    /// Indices are zero-based. A null index, or one outside a row's length, reads as an empty cell
    /// through Cell, which means it cannot throw.
    /// </summary>
    public int? Name { get; init; }

    public int? Index { get; init; }

    public int? Unit { get; init; }

    public int? Price { get; init; }

    public int? Supplier { get; init; }

    public int? Date { get; init; }

    /// <remarks>Pusta komórka lub brak mapowania = <c>M</c> (materiał).</remarks>
    public int? Type { get; init; }

    /// <remarks>Mnożnik do bazy jm (np. 0,001 z kg → t).</remarks>
    public int? UnitFactor { get; init; }
}

/// <summary>Wynik podglądu importu — jeszcze niezapisany do bazy.</summary>
public sealed class PriceListTableImportResult
{
    public PriceListTableImportResult(IReadOnlyList<PriceListItem> items, IReadOnlyList<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(warnings);
        Items = items;
        Warnings = warnings;
    }

    public IReadOnlyList<PriceListItem> Items { get; }

    public IReadOnlyList<string> Warnings { get; }
}

/// <summary>
/// Czysty parser mapowania tabelowego importu. Typ pozycji pochodzi z kolumny
/// mapowanej przez <see cref="PriceListColumnMap.Type"/>; pusty wpada jako materiał.
/// </summary>
public static class PriceListTableImport
{
    public static PriceListTableImportResult Preview(
        IReadOnlyList<IReadOnlyList<string>> rows,
        PriceListColumnMap map,
        bool headerRow,
        PriceObservationKind kind,
        DateTimeOffset fallbackDate)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(map);
        var warnings = new List<string>();
        var items = new List<PriceListItem>();
        // The header row is skipped only when rows is not empty. Warnings count rows from 1 and
        // include the header, so they match the spreadsheet's row numbers.
        for (var rowIndex = headerRow && rows.Count > 0 ? 1 : 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            var name = Cell(row, map.Name);
            var index = Cell(row, map.Index);
            var unit = Cell(row, map.Unit);
            // If the mapped cell is missing or normalizes to an empty string, the item is typed
            // "M".
            var recordType = CysatorStoredPreviewRules.RmsType(Cell(row, map.Type));
            if (recordType.Length == 0)
            {
                recordType = "M";
            }

            // A row needs a name or an index, and it needs a price that parses. A row that fails
            // either check adds one warning and is dropped.
            if (name.Length == 0 && index.Length == 0)
            {
                warnings.Add($"Wiersz {rowIndex + 1}: brak nazwy i indeksu.");
                continue;
            }

            if (!TryDecimal(Cell(row, map.Price), out var price))
            {
                warnings.Add($"Wiersz {rowIndex + 1}: brak ceny.");
                continue;
            }

            // Mnożnik przelicznika do bazy (np. 0,001 gdy arkusz podaje ceny za kg, a baza t).
            var unitFactor = 1m;
            // The factor is used only when the cell parses to a positive number. An empty,
            // unreadable, zero or negative cell leaves it at 1.
            if (map.UnitFactor is { } factorColumn
                && Cell(row, factorColumn).Length > 0
                && TryDecimal(Cell(row, factorColumn), out var parsedFactor)
                && parsedFactor > 0m)
            {
                unitFactor = parsedFactor;
            }

            var observedAt = fallbackDate;
            if (map.Date is { } dateColumn)
            {
                // pl-PL is tried first and assumes local time. Invariant culture is tried second
                // and assumes UTC. If neither parses, fallbackDate is used and no warning is
                // added.
                if (DateTimeOffset.TryParse(Cell(row, dateColumn), CultureInfo.GetCultureInfo("pl-PL"), DateTimeStyles.AssumeLocal, out var parsed)
                    || DateTimeOffset.TryParse(Cell(row, dateColumn), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                {
                    observedAt = parsed;
                }
            }

            var supplier = Cell(row, map.Supplier);
            // An empty unit becomes "j.m." only in the observation; the item below keeps the raw
            // unit. The source label is fixed for Manual and is the enum name for any other kind.
            var observation = new PriceObservation(
                price,
                unit.Length == 0 ? "j.m." : unit,
                unitFactor,
                supplier.Length == 0 ? null : supplier,
                observedAt,
                kind,
                kind == PriceObservationKind.Manual ? "ręczne / import tabeli" : kind.ToString());
            // Every row gets a new GUID, so two rows with the same key are separate items until
            // the merge.
            items.Add(PriceAggregation.BuildItem(Guid.NewGuid().ToString("D"), recordType, index, name, unit, [observation]));
        }

        return new PriceListTableImportResult(PriceListCysatorSeed.Merge(items), warnings);
    }

    /// <summary>
    /// Domyślne dopasowanie nagłówków (PL/EN) do pól <see cref="PriceListColumnMap"/>.
    /// Niemapowalne kolumny zostają <see langword="null"/>.
    /// </summary>
    public static PriceListColumnMap Guess(IReadOnlyList<string> header)
    {
        ArgumentNullException.ThrowIfNull(header);
        return new PriceListColumnMap
        {
            Name = Find(header, "nazwa", "name", "material", "towar"),
            Index = Find(header, "indeks", "index", "kod", "id", "eto", "kmb"),
            Unit = Find(header, "jm", "j.m.", "jednostka", "unit"),
            Price = Find(header, "cena", "netto", "price"),
            Supplier = Find(header, "dostawca", "firma", "supplier", "zrodlo", "źródło"),
            Date = Find(header, "data", "date"),
            Type = Find(header, "typ", "rms", "type"),
            UnitFactor = Find(header, "przelicznik", "factor", "kg"),
        };
    }

    /// <summary>
    /// Columns are searched from left to right, and the first column whose folded text contains any
    /// needle wins. Column order therefore beats needle order. Several fields can also map to one
    /// column, for example "Cena za kg", which matches both Price and UnitFactor.
    /// </summary>
    private static int? Find(IReadOnlyList<string> header, params string[] needles)
    {
        for (var i = 0; i < header.Count; i++)
        {
            var folded = KnrSearchText.Fold(header[i]);
            foreach (var needle in needles)
            {
                if (folded.Contains(KnrSearchText.Fold(needle), StringComparison.Ordinal))
                {
                    return i;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the trimmed cell text, or an empty string when the index is null, negative or past
    /// the end of the row.
    /// </summary>
    private static string Cell(IReadOnlyList<string> row, int? index) =>
        index is { } value && value >= 0 && value < row.Count ? row[value].Trim() : string.Empty;

    /// <summary>
    /// pl-PL is tried first, so "12,50" means 12.50. Text that pl-PL rejects, such as "12.50",
    /// falls back to invariant culture.
    /// </summary>
    private static bool TryDecimal(string raw, out decimal value) =>
        decimal.TryParse(raw, NumberStyles.Number, CultureInfo.GetCultureInfo("pl-PL"), out value)
        || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
