using Cysator.Domain;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace Cysator.Desktop.Tender;

/// <summary>
/// Читает слова PDF через <c>UglyToad.PdfPig</c>: либо стандартным извлекателем <c>GetWords</c>, либо
/// склеивая слова из букв по координатам. Координаты оставлены исходными (начало снизу, ось X растёт
/// вправо) — именно такие сравнивает <see cref="TenderPdfTemplate"/>.
/// </summary>
public static class TenderPdfPigReader
{
    public static IReadOnlyList<TenderPdfWord> ReadWords(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = PdfDocument.Open(pdf);
        var words = new List<TenderPdfWord>();
        var pageNo = 0;
        foreach (var page in document.GetPages())
        {
            pageNo++;
            // GetWords gives the box bottom as the y value. ReadLayout gives the baseline, so the
            // two differ by descenders.
            foreach (var word in page.GetWords())
                words.Add(new TenderPdfWord(word.Text, word.BoundingBox.Left, word.BoundingBox.Bottom, pageNo));
        }
        return words;
    }

    /// <summary>
    /// Слова, склеенные из букв, — и заодно вертикальные линии каждой страницы, по которым видны границы
    /// столбцов. Линии страницы запоминаются, только если их набралось не меньше пяти.
    /// </summary>
    public static TenderPdfLayout ReadLayout(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var document = PdfDocument.Open(pdf);
        var words = new List<TenderPdfWord>();
        var edges = new Dictionary<int, IReadOnlyList<double>>();
        var pageNo = 0;
        foreach (var page in document.GetPages())
        {
            pageNo++;
            words.AddRange(WordsFromLetters(page.Letters, pageNo));

            var xs = VerticalEdges(page.Paths);
            // Five is the minimum number of column borders for a page to count as a ruled table. A
            // page with fewer has no entry, so callers must expect it to be missing.
            if (xs.Count >= 5)
                edges[pageNo] = xs;
        }
        return new TenderPdfLayout(words, edges);
    }

    /// <summary>
    /// Буквы собираются в строки по базовой линии (допуск 2 pt), а внутри строки — в слова: слово рвётся на
    /// пробеле или при зазоре между буквами больше 1.3 pt.
    /// </summary>
    private static List<TenderPdfWord> WordsFromLetters(IReadOnlyList<Letter> letters, int pageNo)
    {
        var lines = new List<List<Letter>>();
        // Sorting by descending y walks the page from top to bottom. Each letter is compared with
        // the first letter of the current line, so a slowly drifting baseline cannot stretch one
        // line forever.
        foreach (var letter in letters.OrderByDescending(l => l.StartBaseLine.Y).ThenBy(l => l.StartBaseLine.X))
        {
            var last = lines.LastOrDefault();
            if (last is null || Math.Abs(last[0].StartBaseLine.Y - letter.StartBaseLine.Y) > 2)
                lines.Add([letter]);
            else
                last.Add(letter);
        }

        var words = new List<TenderPdfWord>();
        foreach (var line in lines)
        {
            var sorted = line.OrderBy(l => l.StartBaseLine.X).ToList();
            var sb = new System.Text.StringBuilder();
            var left = 0d;
            var baseline = 0d;
            var prevEnd = double.NaN;
            foreach (var letter in sorted)
            {
                // The gap is measured from where the previous letter ended, spaces included. The
                // first letter has no predecessor and gets zero.
                var gap = double.IsNaN(prevEnd) ? 0 : letter.StartBaseLine.X - prevEnd;
                if (sb.Length > 0 && (letter.Value == " " || gap > 1.3))
                {
                    words.Add(new TenderPdfWord(sb.ToString(), left, baseline, pageNo));
                    sb.Clear();
                }
                // Spaces and empty glyphs only split words. They still move prevEnd forward.
                if (letter.Value != " " && letter.Value.Length > 0)
                {
                    if (sb.Length == 0)
                    {
                        // A word's position is that of its first letter.
                        left = letter.StartBaseLine.X;
                        baseline = letter.StartBaseLine.Y;
                    }
                    sb.Append(letter.Value);
                }
                prevEnd = letter.EndBaseLine.X;
            }
            if (sb.Length > 0)
                words.Add(new TenderPdfWord(sb.ToString(), left, baseline, pageNo));
        }
        return words;
    }

    /// <summary>
    /// Вертикальные линии страницы с их вертикальным размахом. Отрезки с близкими x сливаются в одну группу;
    /// остаются только группы с размахом от 80 pt и суммарной высотой от 40 pt.
    /// </summary>
    private static List<double> VerticalEdges(IEnumerable<PdfPath> paths)
    {
        var groups = new List<(double X, double Lo, double Hi, double Height)>();
        foreach (var path in paths)
        foreach (var subpath in path)
        foreach (var command in subpath.Commands)
            if (command is PdfSubpath.Line { From: var from, To: var to }
                && Math.Abs(from.X - to.X) <= 0.8 && Math.Abs(from.Y - to.Y) >= 6)
            {
                var x = (from.X + to.X) / 2;
                var lo = Math.Min(from.Y, to.Y);
                var hi = Math.Max(from.Y, to.Y);
                var found = false;
                for (var i = 0; i < groups.Count; i++)
                {
                    var g = groups[i];
                    // Segments within 1.5 pt of a group's x join that group. Each segment joins
                    // the first matching group only.
                    if (Math.Abs(g.X - x) <= 1.5)
                    {
                        var height = g.Height + (hi - lo);
                        // The group x is the mean weighted by segment length. For example, a group
                        // at x=100 with height 50 plus a segment at 101 of length 50 gives x=100.5
                        // and height 100. Overlapping segments add to the height twice, while the
                        // span only grows.
                        groups[i] = ((g.X * g.Height + x * (hi - lo)) / height, Math.Min(g.Lo, lo), Math.Max(g.Hi, hi), height);
                        found = true;
                        break;
                    }
                }
                if (!found)
                    groups.Add((x, lo, hi, hi - lo));
            }

        // Requiring both an 80 pt span and 40 pt of drawn line drops short dividers and sparse
        // dashes. The borders come out left to right.
        return [.. groups.Where(g => g.Hi - g.Lo >= 80 && g.Height >= 40).Select(g => g.X).OrderBy(x => x)];
    }
}
