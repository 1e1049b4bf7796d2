using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Pozycje przedmiaru z warstwy tekstu PDF: nagłówek tabeli (<see cref="TenderPdfColumns.FindHeader"/>)
/// ustala kolumny Lp., Podstawa, Opis, j.m. i Ilość (albo Razem), a pionowe linie siatki strony — gdy są —
/// granice komórek. Pozycja zaczyna się wierszem z numerem w kolumnie Lp.; kolejne wiersze bez numeru
/// dopisują opis i podstawę, a ilością pozycji jest ostatnia liczba w kolumnie ilości (w przedmiarach z
/// wyliczeniami to wiersz „razem”).
/// </summary>
public static class PrzedmiarBillReader
{
    private static readonly Regex PositionNumber = new(@"^\d+(\.\d+)*\.?$|^d\.\d+(\.\d+)*\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IEnumerable<PrzedmiarBillLine> Read(TenderPdfLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var header = TenderPdfColumns.FindHeader(layout.Words);
        if (header is null || !header.HasWorksDescription)
        {
            return [];
        }

        var pages = layout.Words.GroupBy(w => w.Page).OrderBy(g => g.Key)
            .Select(g => (Page: g.Key, Lines: TenderPdfColumns.Cluster(g.ToArray()).Select(TenderPlNumber.MergeGrouped).ToArray()))
            .ToArray();
        // Without a quantity column the "Razem" column of the header row takes its place.
        if (!header.HasQuantity)
        {
            var razem = pages.SelectMany(p => p.Lines).FirstOrDefault(IsHeaderLine(header))
                ?.LastOrDefault(w => KnrSearchText.Fold(w.Text) == "razem");
            if (razem is not { } total)
            {
                return [];
            }

            header = new TenderPdfHeader([.. header.Columns, new TenderPdfColumn(TenderPdfColumnRole.Quantity, total.X, total.Text)]);
        }

        var numbered = header.Columns.Any(c => c.Role == TenderPdfColumnRole.Number);
        var result = new List<PrzedmiarBillLine>();
        Draft? draft = null;
        var started = false;
        foreach (var (page, lines) in pages)
        {
            var rules = layout.VerticalRules.TryGetValue(page, out var edges) ? edges : null;
            foreach (var line in lines)
            {
                // Lines above the first header are the title page and the investor's data; a
                // header repeated on later pages is skipped.
                if (IsHeaderLine(header)(line))
                {
                    started = true;
                    continue;
                }

                if (!started || IsJunk(line))
                {
                    continue;
                }

                var description = Cell(line, header, TenderPdfColumnRole.Description, rules);
                var number = Cell(line, header, TenderPdfColumnRole.Number, rules);
                // Without a Lp. column every described line after a quantity starts the next position.
                var described = description is not null && !IsMeasurement(description);
                var starts = numbered
                    ? number is not null && PositionNumber.IsMatch(number.Split(' ')[0])
                    : described && (draft is null || draft.Quantity is not null);
                if (starts)
                {
                    Flush(draft, result);
                    draft = new Draft();
                }

                if (draft is null)
                {
                    continue;
                }

                // Measurement lines ("4*5", "razem") carry numbers, not words of the description.
                if (described)
                {
                    draft.Name.Add(description!);
                }

                if (Cell(line, header, TenderPdfColumnRole.Basis, rules) is { } basis)
                {
                    draft.Basis.Add(basis);
                }

                if (draft.Unit is null && Cell(line, header, TenderPdfColumnRole.Unit, rules) is { } unit)
                {
                    draft.Unit = unit;
                }

                var quantity = LastWord(line, header, TenderPdfColumnRole.Quantity, rules);
                if (quantity is not null && TenderPlNumber.TryParse(quantity, out var value))
                {
                    draft.Quantity = value;
                }
            }
        }

        Flush(draft, result);
        return result;
    }

    private sealed class Draft
    {
        public List<string> Name { get; } = [];
        public List<string> Basis { get; } = [];
        public string? Unit { get; set; }
        public decimal? Quantity { get; set; }
    }

    /// <summary>A position is kept only with a name of at least three characters and a positive
    /// quantity; a position without a unit is counted in pieces, as in <see cref="PrzedmiarOcrBill"/>.</summary>
    private static void Flush(Draft? draft, List<PrzedmiarBillLine> result)
    {
        if (draft is null || draft.Quantity is not > 0m)
        {
            return;
        }

        var name = string.Join(' ', draft.Name).Trim();
        if (name.Length < 3)
        {
            return;
        }

        var basis = string.Join(' ', draft.Basis).Trim();
        result.Add(new PrzedmiarBillLine(name, draft.Unit ?? "szt", draft.Quantity.Value,
            BasisCode: basis.Length == 0 ? null : basis));
    }

    /// <summary>A line holding at least two of the header's own titles at their own places.</summary>
    private static Func<IReadOnlyList<TenderPdfWord>, bool> IsHeaderLine(TenderPdfHeader header) =>
        line => line.Count(w => header.Columns.Any(c => Math.Abs(c.X - w.X) < 0.5 && c.Title == w.Text)) >= 2;

    private static bool IsJunk(IReadOnlyList<TenderPdfWord> line)
    {
        var folded = KnrSearchText.Fold(string.Join(' ', line.Select(w => w.Text)));
        return Regex.IsMatch(folded, @"\bstrona\b");
    }

    private static bool IsMeasurement(string text)
    {
        var folded = KnrSearchText.Fold(text).Trim();
        return folded is "razem" or "suma"
            || TenderPlNumber.TryParse(folded, out _)
            || QuantityExpression.TryEvaluate(folded, out _)
            || Regex.IsMatch(folded, @"^[\d\s.,*/+()=x-]+$");
    }

    /// <summary>Words of a column: the grid cell holding the header title when the page has ruled
    /// columns, else the header band of <see cref="TenderPdfColumns"/>.</summary>
    private static string? Cell(IReadOnlyList<TenderPdfWord> line, TenderPdfHeader header, TenderPdfColumnRole role, IReadOnlyList<double>? rules)
    {
        if (RuledCell(header, role, rules) is not { } cell)
        {
            return TenderPdfColumns.TextIn(line, header, role);
        }

        var parts = line.Where(w => w.X >= cell.Lo && w.X < cell.Hi).Select(w => w.Text).ToArray();
        return parts.Length == 0 ? null : string.Join(' ', parts);
    }

    private static string? LastWord(IReadOnlyList<TenderPdfWord> line, TenderPdfHeader header, TenderPdfColumnRole role, IReadOnlyList<double>? rules)
    {
        if (RuledCell(header, role, rules) is not { } cell)
        {
            return TenderPdfColumns.WordIn(line, header, role)?.Text;
        }

        return line.LastOrDefault(w => w.X >= cell.Lo && w.X < cell.Hi).Text;
    }

    private static (double Lo, double Hi)? RuledCell(TenderPdfHeader header, TenderPdfColumnRole role, IReadOnlyList<double>? rules)
    {
        var column = header.Columns.FirstOrDefault(c => c.Role == role);
        if (rules is null || column is null)
        {
            return null;
        }

        for (var i = 0; i + 1 < rules.Count; i++)
        {
            if (column.X >= rules[i] && column.X < rules[i + 1])
            {
                return (rules[i], rules[i + 1]);
            }
        }

        return null;
    }
}
