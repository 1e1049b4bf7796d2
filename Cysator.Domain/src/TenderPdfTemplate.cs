/*
 * Turns PDF words into priced resource rows and reads facts that apply to the whole document.
 * Extract classifies the document and reads price level, labour rate and declared data source from
 * all words. Unless the kind extracts no prices, it then finds one header for the whole document
 * and walks every page's clustered lines. Section anchor lines switch the current resource type
 * and enable row extraction. Other lines pass junk filters and are read either through header
 * columns or by positional fallback, then checked for unit, price range and usable observation.
 */
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Ekstrakcja pozycji z tabel PDF w szablonach KNR: wiersze grupowane po Y, kolumny
/// wczytywane po współrzędnej X (nagłówek ustala rolę kolumny), liczby składane z
/// rozdzielonych odstępem grup tysięcznych ("21 601", "21 601,92").
/// </summary>
public static class TenderPdfTemplate
{
    /// <summary>
    /// Words with Y below this value count as the page head in DetectVendor.
    /// </summary>
    private const double HeaderBand = 80d;
    /// <summary>
    /// Resource type codes written into rows: M for RmsListing documents from the start and after a
    /// materials anchor, R after a labour anchor, S after an equipment anchor.
    /// </summary>
    private const string ListingTypeCode = "M";
    private const string LaborListingCode = "R";
    private const string EquipmentCode = "S";

    /// <summary>
    /// Główny kod producenta z obszaru nagłówka strony lub całego dokumentu:
    /// "Norma" dopiero po wykluczeniu Zuzia/Rodos.
    /// </summary>
    public static string? DetectVendor(IReadOnlyList<TenderPdfWord> words)
    {
        ArgumentNullException.ThrowIfNull(words);

        var head = words.Where(w => w.Y < HeaderBand).Select(w => KnrSearchText.Fold(w.Text)).ToArray();
        var whole = string.Join(' ', words.Select(w => KnrSearchText.Fold(w.Text)));

        // Names are checked in a fixed order, so a document mentioning both Zuzia and Norma is
        // reported as Zuzia; a name found anywhere in the joined text counts, not only in the head
        // band.
        if (head.Any(t => t.Contains("zuzia", StringComparison.Ordinal)) || whole.Contains("zuzia", StringComparison.Ordinal))
        {
            return "Zuzia";
        }

        if (head.Any(t => t.Contains("rodos", StringComparison.Ordinal)) || whole.Contains("rodos", StringComparison.Ordinal))
        {
            return "Rodos";
        }

        if (head.Any(t => t.Contains("norma", StringComparison.Ordinal)) || whole.Contains("norma", StringComparison.Ordinal))
        {
            return "Norma";
        }

        return null;
    }

    /// <summary>Wyciąga pozycje z wyrazów dokumentu PDF.</summary>
    public static TenderExtractResult Extract(IReadOnlyList<TenderPdfWord> words, TenderDocumentRecord document)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(document);

        // Empty input returns before classification, with the fifth argument true, unlike the
        // other two returns of this method.
        if (words.Count == 0)
        {
            return new TenderExtractResult(
                Array.Empty<TenderExtractedRow>(),
                null,
                null,
                null,
                true,
                null);
        }

        var kind = TenderDocumentClass.Classify(document.FileName, words);
        // Metadata is read from all words before the kind check, so documents that yield no prices
        // still report it.
        var priceLevel = ReadPriceLevel(words);
        var labor = ReadLaborRate(words);
        var source = ReadDeclaredSource(words);

        if (TenderDocumentClass.ExtractsNoPrices(kind))
        {
            return new TenderExtractResult(Array.Empty<TenderExtractedRow>(), priceLevel, labor, source, false, null);
        }

        // One header, the first found across all pages, is reused for every page.
        var header = TenderPdfColumns.FindHeader(words);
        // Only RmsListing documents start inside a resource table; other kinds read no rows until
        // an anchor line switches one on.
        var resourceTable = kind == TenderDocumentKind.RmsListing;
        var rows = new List<TenderExtractedRow>();
        string? currentType = resourceTable ? ListingTypeCode : null;

        foreach (var page in words.GroupBy(w => w.Page).OrderBy(g => g.Key))
        {
            var lines = TenderPdfColumns.Cluster(page.ToArray());
            // Line numbers are 1-based, restart on each page and count every clustered line,
            // anchors and skipped lines included.
            var lineNo = 0;

            foreach (var line in lines)
            {
                lineNo++;
                // Split thousands are merged first, so "21" and "601,92" become one token before
                // the line text and anchor checks are built.
                var merged = TenderPlNumber.MergeGrouped(line);
                var lineText = string.Join(' ', merged.Select(w => w.Text));
                var folded = KnrSearchText.Fold(lineText);

                // Kotwice między tabelami RMS.
                if (folded.Contains("zestawienie robocizn", StringComparison.Ordinal))
                {
                    // Anchors match substrings of the folded line, so longer word forms still hit.
                    // The anchor line itself never becomes a row, and the chosen type carries
                    // across pages until the next anchor.
                    currentType = LaborListingCode;
                    resourceTable = true;
                    continue;
                }

                if (folded.Contains("zestawienie material", StringComparison.Ordinal))
                {
                    currentType = ListingTypeCode;
                    resourceTable = true;
                    continue;
                }

                if (folded.Contains("zestawienie sprzet", StringComparison.Ordinal))
                {
                    currentType = EquipmentCode;
                    resourceTable = true;
                    continue;
                }

                // IsJunkLine runs after the anchor checks because it rejects any line containing
                // "zestawienie", which would otherwise swallow the anchors.
                if (!resourceTable || currentType is null || IsJunkLine(lineText)
                    || !TryResourceRow(merged, header, currentType, document, lineText, page.Key, lineNo, out var row))
                {
                    continue;
                }

                rows.Add(row);
            }
        }

        return new TenderExtractResult(rows, priceLevel, labor, source, false, null);
    }

    /// <summary>"IV kw. 2026" z nagłówka dokumentu, np. Zuzia: jaki był poziom cen.</summary>
    public static string? ReadPriceLevel(IReadOnlyList<TenderPdfWord> words)
    {
        var text = string.Join(' ', words.Select(w => w.Text));
        // Returns the first match: for "Poziom cen III kw. 2025" it yields "III kw. 2025". Double
        // spaces are collapsed once and the ends trimmed.
        var match = Regex.Match(text, @"(I{1,3}V?|IV|I)\s*kw\.?\s*\d{4}", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.Replace("  ", " ", StringComparison.Ordinal).Trim() : null;
    }

    /// <summary>Założona robocizna r-g przy wycenie kosztorysu (nagłówek zbiorczy).</summary>
    public static decimal? ReadLaborRate(IReadOnlyList<TenderPdfWord> words)
    {
        var text = string.Join(' ', words.Select(w => w.Text));
        // Takes the first decimal number found within 12 non-digit characters after an "r-g" that
        // starts a word ("r-godz." too); whole numbers without a decimal part are not matched.
        var match = Regex.Match(text, @"\br\s*-?\s*g[^\d]{0,12}(\d+[,\.]\d+)", RegexOptions.IgnoreCase);
        // For "Stawka r-g 32,50 zł" the group is "32,50", parsed to 32.50; a group that TryParse
        // rejects gives null.
        return match.Success && TenderPlNumber.TryParse(match.Groups[1].Value, out var value) ? value : null;
    }

    /// <summary>Deklarowane STATYSTYCZNE dane (SEKOCENBUD/ORGBUD) w nagłówku dokumentu.</summary>
    public static string? ReadDeclaredSource(IReadOnlyList<TenderPdfWord> words)
    {
        var folded = KnrSearchText.Fold(string.Join(' ', words.Select(w => w.Text)));
        // SEKOCENBUD takes precedence when both names appear.
        if (folded.Contains("sekocenbud", StringComparison.Ordinal))
        {
            return "SEKOCENBUD";
        }

        if (folded.Contains("orgbud", StringComparison.Ordinal))
        {
            return "ORGBUD";
        }

        return null;
    }

    private static bool TryResourceRow(
        IReadOnlyList<TenderPdfWord> line,
        TenderPdfHeader? header,
        string type,
        TenderDocumentRecord document,
        string snippet,
        int page,
        int lineNo,
        out TenderExtractedRow row)
    {
        // The out row is only meaningful when the method returns true.
        row = null!;

        // Lines with fewer than three words after merging never become rows.
        if (line.Count < 3)
        {
            return false;
        }

        string? index, name, unitRaw, priceRaw;

        // The column path is used for tables that have a price column;
        // anything else uses positional guessing.
        if (header is not null && header.HasPrice)
        {
            // Wykazy: kolumny Lp. | Podstawa | Nazwa | J.m. | Cena.
            index = TenderPdfColumns.TextIn(line, header, TenderPdfColumnRole.Index)
                    ?? TenderPdfColumns.TextIn(line, header, TenderPdfColumnRole.Number);
            // The index falls back to the Number column, and a missing Description column leaves
            // the name empty rather than rejecting the line.
            name = TenderPdfColumns.TextIn(line, header, TenderPdfColumnRole.Description) ?? string.Empty;
            unitRaw = TenderPdfColumns.TextIn(line, header, TenderPdfColumnRole.Unit);
            priceRaw = TenderPdfColumns.TextIn(line, header, TenderPdfColumnRole.Price);
        }
        else if (!TryFallback(line, out index, out name, out unitRaw, out priceRaw))
        {
            return false;
        }

        // A line must pass every check in order: a canonical unit, a parseable price within that
        // unit's range, a usable observation (positive price, no takeoff marks), and no junk in
        // index, name or snippet.
        if (!TenderUnits.TryCanonical(unitRaw, out var unit))
        {
            return false;
        }

        if (!TenderPlNumber.TryParse(priceRaw, out var price) || !TenderUnits.IsPriceInRange(unit, price))
        {
            return false;
        }

        if (!TenderPriceAcceptance.IsUsableObservation(index, name, snippet, price))
        {
            return false;
        }

        if (IsJunkName(index, name, snippet))
        {
            return false;
        }

        // A missing index is stored as an empty string, and a constant 1m is passed after the
        // price.
        row = new TenderExtractedRow(type, index ?? string.Empty, name, unit, price, 1m, document, snippet, page, lineNo);
        return true;
    }

    /// <summary>Pierwszy token = podstawa/indeks, jednostka tuż przed ceną jednostkową.</summary>
    private static bool TryFallback(
        IReadOnlyList<TenderPdfWord> line,
        out string? index,
        out string name,
        out string? unitRaw,
        out string? priceRaw)
    {
        // The first word is taken as the index; a header-like index is rejected at the end.
        index = line[0].Text;
        name = string.Empty;
        unitRaw = null;
        priceRaw = null;

        // The unit must sit at or beyond 55% of the largest X, e.g. with a rightmost X of 500,
        // unit words before 275 are ignored.
        var rightmost = line.Max(w => w.X);

        // J.m. = najbardziej prawy poprawny wyraz jednostki w prawej części wiersza;
        // cena = skrajna prawa liczba za nim.
        TenderPdfWord? unitCandidate = null;
        // Later matches overwrite earlier ones, so in an X-sorted line the rightmost qualifying
        // unit wins.
        foreach (var w in line)
        {
            if (TenderUnits.TryCanonical(w.Text, out _) && w.X >= rightmost * 0.55)
            {
                unitCandidate = w;
            }
        }

        if (unitCandidate is null)
        {
            return false;
        }

        var unit = unitCandidate.Value;
        unitRaw = unit.Text;

        // Words right of the unit are scanned from the right, so the price is the rightmost
        // parseable number; the half-point margin keeps the unit itself out.
        foreach (var w in Enumerable.Reverse(line.Where(w => w.X > unit.X + 0.5).ToArray()))
        {
            if (TenderPlNumber.TryParse(w.Text, out _))
            {
                priceRaw = w.Text;
                break;
            }
        }

        if (priceRaw is null)
        {
            return false;
        }

        // These copies are needed because out parameters cannot be captured by the lambda below.
        var unitText = unitRaw;
        var priceText = priceRaw;
        // The name is every word after the first except those whose text equals the unit or price
        // text, so repeats of that text are dropped too, while other numbers right of the unit
        // stay in.
        name = string.Join(' ', line.Skip(1).Select(w => w.Text).Where(t => t != unitText && t != priceText));

        return !LooksLikeHeader(index) && name.Length > 0;
    }

    private static bool IsJunkLine(string text)
    {
        var folded = KnrSearchText.Fold(text);
        // Rejects titles, source stamps, page footers, quarter stamps such as "iv kw", and any
        // postal-code-shaped "dd-ddd" in the raw text.
        return folded.Contains("zestawienie", StringComparison.Ordinal)
            || folded.Contains("sekocenbud", StringComparison.Ordinal)
            || folded.Contains("orgbud", StringComparison.Ordinal)
            || folded.Contains("tabela przedmiaru", StringComparison.Ordinal)
            || folded.Contains("sporzadzil", StringComparison.Ordinal)
            || Regex.IsMatch(folded, @"\bstrona\b")
            || Regex.IsMatch(folded, @"(^|\s)(i{1,3}v?|iv|v)\s*kw")
            || Regex.IsMatch(text, @"\b\d{2}-\d{3}\b");
    }

    /// <summary>Odsiew zdegradowanych wierszy PDF-owych: adres, kod pocztowy, odwołanie KNR, nagłówki kolumn.</summary>
    private static bool IsJunkName(string? index, string name, string snippet)
    {
        var foldedIndex = KnrSearchText.Fold(index ?? string.Empty);
        var hay = KnrSearchText.Fold((index ?? string.Empty) + " " + name + " " + snippet);

        // Address markers are searched in the folded combination of index, name and snippet; the
        // folded index alone is also compared with short street-type prefixes.
        if (hay.Contains(" ul ", StringComparison.Ordinal) || hay.Contains(" al.", StringComparison.Ordinal)
            || hay.StartsWith("al.", StringComparison.Ordinal) || foldedIndex is "al" or "ul" or "os" or "pl")
        {
            return true;
        }

        // Also rejects a postal-code index, postal codes in the name, "dddd/dd" values as index or
        // name, a "knr" or "knnr" word anywhere, and header words as index or name.
        return TenderPlNumber.LooksLikePostal(index)
               || Regex.IsMatch(name, @"\b\d{2}-\d{3}\b")
               || Regex.IsMatch(index ?? string.Empty, @"^\d{4}/\d{2}$") || Regex.IsMatch(hay, @"\bkn+r\b")
               || Regex.IsMatch(name, @"^\d{4}/\d{2}$")
               || LooksLikeHeader(index ?? string.Empty)
               || LooksLikeHeader(name);
    }

    private static bool LooksLikeHeader(string text)
    {
        var folded = KnrSearchText.Fold(text);
        // The whole folded text must equal one of these words; text that only contains one of them
        // does not count.
        return folded is "lp" or "nr" or "jm" or "indeks" or "nazwa" or "ilosc" or "cena"
            or "opis" or "zestawienie" or "podstawa";
    }
}
