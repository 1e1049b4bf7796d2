/*
 * Finds a table's header row among positioned PDF words and uses it to read cells by horizontal
 * position. Words are grouped by page and clustered into rows by Y. The first row naming at least
 * two distinct known column roles becomes the header. Each header column then owns an X band
 * bounded by midpoints to its neighbours, and TextIn or WordIn pick a row's words inside that
 * band. TenderPdfLayout only carries words and per-page vertical rules, and none of these methods
 * reads it.
 */
namespace Cysator.Domain;

public sealed class TenderPdfLayout
{
    public TenderPdfLayout(
        IReadOnlyList<TenderPdfWord> words,
        IReadOnlyDictionary<int, IReadOnlyList<double>> verticalRules)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(verticalRules);
        Words = words;
        VerticalRules = verticalRules;
    }

    public IReadOnlyList<TenderPdfWord> Words { get; }

    /// <summary>Pionowe linie siatki per strona.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<double>> VerticalRules { get; }
}

/// <summary>Jedna kolumna wykryta z wiersza nagłówka PDF-a.</summary>
public sealed class TenderPdfColumn
{
    public TenderPdfColumn(TenderPdfColumnRole role, double x, string title)
    {
        Role = role;
        X = x;
        Title = title;
    }

    public TenderPdfColumnRole Role { get; }

    public double X { get; }

    public string Title { get; }
}

public static class TenderPdfColumns
{
    /// <summary>
    /// Maximum Y distance between a word and a row's first word for the word to join that row.
    /// </summary>
    private const double TolY = 4d;

    /// <summary>Pierwszy wiersz zawierający co najmniej dwa znane nagłówki kolumn (Norma/Zuzia/Rodos).</summary>
    public static TenderPdfHeader? FindHeader(IReadOnlyList<TenderPdfWord> words)
    {
        ArgumentNullException.ThrowIfNull(words);

        // Pages are visited in ascending page number and rows in Cluster's descending-Y order, so
        // the earliest qualifying row of the lowest page wins; null when no row qualifies.
        foreach (var page in words.GroupBy(w => w.Page).OrderBy(g => g.Key))
        {
            foreach (var line in Cluster(page.ToArray()))
            {
                var header = TryHeader(line);
                if (header is not null)
                {
                    return header;
                }
            }
        }

        return null;
    }

    /// <summary>Grupuje wyrazy w wiersze po Y (tolerancja 4 pt), każdy wiersz posortowany po X.</summary>
    public static IReadOnlyList<IReadOnlyList<TenderPdfWord>> Cluster(IReadOnlyList<TenderPdfWord> words)
    {
        // Sorting by descending Y means each row's first word has the row's largest Y, so that
        // anchor never changes as words are added.
        var ordered = words.OrderByDescending(w => w.Y).ThenBy(w => w.X).ToArray();
        var rows = new List<List<TenderPdfWord>>();

        foreach (var word in ordered)
        {
            // A word is compared with a row's first word only, not the nearest word, so a row
            // cannot drift: with Y values 100, 97 and 95, the first two share a row (gap 3) but 95
            // starts a new one (gap 5 from 100).
            var row = rows.LastOrDefault(r => Math.Abs(r[0].Y - word.Y) <= TolY);
            if (row is null)
            {
                rows.Add(new List<TenderPdfWord> { word });
                continue;
            }

            row.Add(word);
        }

        // Rows are re-sorted by X because words inside one 4-point band arrive ordered by Y first;
        // empty input gives an empty list.
        return rows.Select(r => (IReadOnlyList<TenderPdfWord>)r.OrderBy(w => w.X).ToArray()).ToArray();
    }

    /// <summary>Zbiera tekst leżący w przedziale X kolumny danej roli (środek kolumny ± połowa odstępu).</summary>
    public static string? TextIn(
        IReadOnlyList<TenderPdfWord> line,
        TenderPdfHeader header,
        TenderPdfColumnRole role)
    {
        // When a header repeats a role, only the first column with that role is used.
        var column = header.Columns.FirstOrDefault(c => c.Role == role);
        if (column is null)
        {
            return null;
        }

        var (lo, hi) = Band(header, column);
        // The band is half-open, so a word exactly on a midpoint belongs to the right-hand column;
        // several words are joined with single spaces.
        var parts = line.Where(w => w.X >= lo && w.X < hi).Select(w => w.Text).ToArray();
        return parts.Length == 0 ? null : string.Join(' ', parts);
    }

    /// <summary>Wyraz kolumny jako pojedynczy token (dla liczb: ilość, cena).</summary>
    public static TenderPdfWord? WordIn(
        IReadOnlyList<TenderPdfWord> line,
        TenderPdfHeader header,
        TenderPdfColumnRole role)
    {
        var column = header.Columns.FirstOrDefault(c => c.Role == role);
        if (column is null)
        {
            return null;
        }

        var (lo, hi) = Band(header, column);
        // Takes the last word in the band, which is the rightmost when the line is X-sorted as
        // Cluster returns it.
        return line.LastOrDefault(w => w.X >= lo && w.X < hi);
    }

    private static TenderPdfHeader? TryHeader(IReadOnlyList<TenderPdfWord> line)
    {
        var columns = new List<TenderPdfColumn>();
        foreach (var word in line)
        {
            var role = RoleOf(word.Text);
            if (role != TenderPdfColumnRole.Unknown)
            {
                // Every recognised word becomes a column, duplicates included, with its own X as
                // the column position.
                columns.Add(new TenderPdfColumn(role, word.X, word.Text));
            }
        }

        // Two distinct roles are required, so a line whose only known words are two "Nr" is not a
        // header.
        return columns.Select(c => c.Role).Distinct().Count() < 2 ? null : new TenderPdfHeader(columns);
    }

    private static TenderPdfColumnRole RoleOf(string text)
    {
        // Dots are stripped after folding, so dotted abbreviations are compared without their
        // dots.
        var folded = KnrSearchText.Fold(text).Replace(".", string.Empty, StringComparison.Ordinal);
        return folded switch
        {
            "lp" or "nr" or "l.p" => TenderPdfColumnRole.Number,
            "podstawa" or "podst" => TenderPdfColumnRole.Basis,
            "nazwa" or "opis" => TenderPdfColumnRole.Description,
            "kod" or "indeks" => TenderPdfColumnRole.Index,
            "jm" or "j.m" or "jedn" => TenderPdfColumnRole.Unit,
            "il" or "ilosc" => TenderPdfColumnRole.Quantity,
            "cj" or "c.j" or "cena" => TenderPdfColumnRole.Price,
            "wart." or "wart" or "wartosc" => TenderPdfColumnRole.Value,
            _ => TenderPdfColumnRole.Unknown
        };
    }

    private static (double Lo, double Hi) Band(TenderPdfHeader header, TenderPdfColumn column)
    {
        var xs = header.Columns.Select(c => c.X).OrderBy(x => x).ToArray();
        // IndexOf finds the first equal X, so two columns at the same X get the same band.
        var index = Array.IndexOf(xs, column.X);

        // Neighbouring columns split the gap at its midpoint; the leftmost column extends 40 units
        // left and the rightmost 80 units right. With columns at 50, 200 and 300: 50 gets [10,
        // 125), 200 gets [125, 250) and 300 gets [250, 380).
        var lo = index <= 0 ? column.X - 40 : (xs[index - 1] + column.X) / 2;
        var hi = index >= xs.Length - 1 ? column.X + 80 : (column.X + xs[index + 1]) / 2;
        return (lo, hi);
    }
}
