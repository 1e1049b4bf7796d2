/*
 * Renders a stored-value cost report into an in-memory PDF of A4 landscape pages (842 × 595
 * points) with SkiaSharp, and returns the bytes with the page count. Render lays out every page
 * first as a list of drawing actions: a title page, the main table split by PaginateTable, then
 * appendix pages built by PaginateAppendix. Because of this, the total page count is known before
 * any page is drawn, and every footer can print "n / total". Pagination and drawing use the same
 * row-height formula (lines × 1.35 × font size + 4, at least 16) and the same wrapping, so page
 * breaks decided in advance match what is drawn.
 */
using Cysator.Domain;
using SkiaSharp;

namespace Cysator.Reporting.Stored;

/// <summary>Czysty PDF domenowy do bajtów.</summary>
public sealed class PdfStoredValueReportRenderer
{
    /// <summary>
    /// Page size is in PDF points. Margin sets the left and right edges, which leaves a content
    /// width of 842 − 2 × 28 = 786 for every table.
    /// </summary>
    private const float PageWidth = 842f;
    private const float PageHeight = 595f;
    private const float Margin = 28f;
    /// <summary>
    /// This band at the bottom is kept clear for DrawFooter, so ContentBottom is 595 − 42 = 553.
    /// The appendix summary reserve also includes it.
    /// </summary>
    internal const float FooterHeight = 42f;

    /// <summary>
    /// Main-table column titles. Their order must match Cells and ColumnLayout index for index, and
    /// index 3 is the wrapped description column.
    /// </summary>
    private static readonly string[] Headers =
        ["Lp.", "id", "Podstawa", "Opis", "j.m.", "Ilość", "Cena jedn.", "R", "M", "S", "Kp", "Z", "Wartość"];

    /// <summary>
    /// Session mode adds two columns, giving 15 headers that pair with the 15 session widths in
    /// ColumnLayout and the two extra session cells.
    /// </summary>
    private static readonly string[] SessionHeaders = Headers.Concat(["Przeliczone", "Różnica"]).ToArray();

    /// <summary>
    /// Returns the finished PDF bytes, the page count and a status message built from the
    /// disclaimer. A null document throws.
    /// </summary>
    public StoredValueReportFile Render(StoredValueReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        using var stream = new MemoryStream();
        // An empty title falls back to the product name, so the PDF metadata always gets a title
        // string.
        var metadata = new SKDocumentPdfMetadata
        {
            Title = document.Title.Length > 0 ? document.Title : document.ProductName,
            Subject = document.Disclaimer,
            Author = document.ProductName,
            Creator = document.ProductName,
            Keywords = $"{document.Disclaimer}; {document.FileName}",
            EncodingQuality = 100
        };

        using var pdf = SKDocument.CreatePdf(stream, metadata);
        // Fonts and paints are created once and shared by every page action. The using
        // declarations dispose them when Render returns, after all pages are drawn.
        using var typeface = StoredReportTypeface.Load();
        using var font = new SKFont(typeface.Typeface, 9f);
        using var titleFont = new SKFont(typeface.Typeface, 16f);
        using var headingFont = new SKFont(typeface.Typeface, 11f);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var headerFill = new SKPaint { Color = new SKColor(31, 78, 121), IsAntialias = true };
        using var headerText = new SKPaint { Color = SKColors.White, IsAntialias = true };
        using var elementFill = new SKPaint { Color = new SKColor(214, 234, 248), IsAntialias = true };
        using var subtotalFill = new SKPaint { Color = new SKColor(238, 242, 245), IsAntialias = true };
        using var dirtyFill = new SKPaint { Color = new SKColor(255, 243, 191), IsAntialias = true };
        using var grid = new SKPaint { Color = new SKColor(176, 176, 176), IsAntialias = true, StrokeWidth = 0.6f, Style = SKPaintStyle.Stroke };
        using var rule = new SKPaint { Color = new SKColor(31, 78, 121), IsAntialias = true, StrokeWidth = 1.2f };

        // Pages are collected as deferred actions instead of being drawn at once, because the
        // footer needs the total page count, which exists only after both paginators have run. The
        // title page is always first.
        var pageActions = new List<Action<SKCanvas, int, int>>
        {
            (canvas, number, total) =>
            {
                DrawTitlePage(canvas, document, titleFont, headingFont, font, paint, rule);
                DrawFooter(canvas, document, number, total, font, paint);
            }
        };

        // Each table chunk becomes one page. The foreach variable is fresh on each iteration, so
        // each lambda keeps its own chunk.
        foreach (var chunk in PaginateTable(document, font))
        {
            pageActions.Add((canvas, number, total) =>
            {
                DrawTablePage(canvas, document, chunk, font, headerFill, headerText, elementFill, subtotalFill, dirtyFill, grid, paint);
                DrawFooter(canvas, document, number, total, font, paint);
            });
        }

        // Each appendix chunk becomes one page after all table pages.
        foreach (var chunk in PaginateAppendix(document, font))
        {
            pageActions.Add((canvas, number, total) =>
            {
                DrawAppendixPage(canvas, document, chunk, font, headingFont, headerFill, headerText, grid, paint);
                DrawFooter(canvas, document, number, total, font, paint);
            });
        }

        // Only the title page exists when there are no rows and no overheads, totals or notes. An
        // empty table page is then added, so the PDF always has at least two pages.
        if (pageActions.Count == 1)
        {
            pageActions.Add((canvas, number, total) =>
            {
                DrawEmptyTable(canvas, document, font, headerFill, headerText, grid, paint);
                DrawFooter(canvas, document, number, total, font, paint);
            });
        }

        // The total is fixed before the loop, and pages are numbered from 1.
        var pageCount = pageActions.Count;
        for (var i = 0; i < pageActions.Count; i++)
        {
            // Every page has the same landscape size. BeginPage and EndPage must pair around each
            // action.
            var canvas = pdf.BeginPage(PageWidth, PageHeight);
            pageActions[i](canvas, i + 1, pageCount);
            pdf.EndPage();
        }

        // Close finishes writing the PDF into the stream. Reading the stream before this would
        // give incomplete bytes.
        pdf.Close();

        var bytes = stream.ToArray();
        return new StoredValueReportFile(
            bytes,
            pageCount,
            $"PDF podglądu jest w pamięci. {document.Disclaimer}. To nie jest raport sesji.",
            document);
    }

    /// <summary>
    /// Draws the cover page top-down from baseline 64, advancing y by fixed steps after each line.
    /// Empty title, object and file fields show a placeholder or a dash instead of a blank.
    /// </summary>
    private static void DrawTitlePage(
        SKCanvas canvas,
        StoredValueReportDocument document,
        SKFont titleFont,
        SKFont headingFont,
        SKFont regular,
        SKPaint paint,
        SKPaint rule)
    {
        var y = 64f;
        canvas.DrawText(document.ProductName, Margin, y, titleFont, paint);
        y += Margin;
        canvas.DrawText("KOSZTORYS", Margin, y, headingFont, paint);
        y += 22f;
        var titleLine = document.Title.Length > 0 ? document.Title : "(brak nazwy w pliku)";
        canvas.DrawText(titleLine, Margin, y, titleFont, paint);
        y += 26f;
        canvas.DrawLine(Margin, y, PageWidth - Margin, y, rule);

        y += 22f;
        canvas.DrawText($"Obiekt: {(document.ObjectName.Length > 0 ? document.ObjectName : "—")}", Margin, y, headingFont, paint);
        y += 18f;
        canvas.DrawText($"Plik: {(document.FileName.Length > 0 ? document.FileName : "—")}", Margin, y, regular, paint);
        y += 16f;
        // The timestamp uses a fixed pl-PL culture, so the output does not depend on the machine's
        // locale.
        canvas.DrawText(
            "Data wydruku: " + document.PrintedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")),
            Margin,
            y,
            regular,
            paint);

        y += Margin;
        canvas.DrawText(document.Disclaimer, Margin, y, headingFont, paint);
        y += 18f;
        canvas.DrawText("Sumy, R/M/S i narzuty pochodzą z pliku. Edycja na / jm / ob nie przelicza wartości.", Margin, y, regular, paint);
        y += 16f;
        canvas.DrawText("Komórki zmienione w kopii roboczej oznaczono * ; źródło w przypisie.", Margin, y, regular, paint);

        y += 22f;
        canvas.DrawText("Podsumowanie kosztorysu", Margin, y, headingFont, paint);
        y += 18f;
        canvas.DrawText($"Wartość netto (suma wa działów z pliku): {(document.Summary.NettoText.Length > 0 ? document.Summary.NettoText : "—")}", Margin, y, regular, paint);
        y += 16f;
        // A VAT amount from the file is printed formatted. When it is absent, the summary's VAT
        // note takes the same line instead.
        if (document.Summary.VatAmount is { } vatAmount)
        {
            canvas.DrawText($"VAT (z pliku): {CysatorPolishNumberFormat.Format(vatAmount)}", Margin, y, regular, paint);
        }
        else
        {
            canvas.DrawText(document.Summary.VatNote, Margin, y, regular, paint);
        }

        y += 16f;
        // Brutto is optional. When it is missing, its line stays blank.
        if (document.Summary.Brutto is { } brutto)
            canvas.DrawText($"Brutto (z pliku): {CysatorPolishNumberFormat.Format(brutto)}", Margin, y, regular, paint);
    }

    /// <summary>
    /// Draws an optional license line, the disclaimer on the left and a right-aligned "Strona n /
    /// total", with the last two sharing one baseline at 579.
    /// </summary>
    private static void DrawFooter(
        SKCanvas canvas,
        StoredValueReportDocument document,
        int page,
        int total,
        SKFont font,
        SKPaint paint)
    {
        // The footer text line sits near the bottom edge, with the license line directly above it.
        const float baselineY = PageHeight - 16f;

        // The license line is skipped when it is null, empty or whitespace. Otherwise it sits 14
        // points above the base line, at 565.
        if (!string.IsNullOrWhiteSpace(document.LicenseLine))
        {
            canvas.DrawText(document.LicenseLine, Margin, baselineY - 14f, font, paint);
        }

        canvas.DrawText(document.Disclaimer, Margin, baselineY, font, paint);
        // Invariant culture keeps the page numbers free of locale-specific formatting.
        var text = $"Strona {page.ToString(System.Globalization.CultureInfo.InvariantCulture)} / {total.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // Measuring the text puts the right end of the page number exactly at PageWidth − Margin =
        // 814.
        var width = font.MeasureText(text);
        canvas.DrawText(text, PageWidth - Margin - width, baselineY, font, paint);
    }

    /// <summary>
    /// Splits the rows greedily, in document order, into page-sized chunks. The budget per page is
    /// 553 − 72 = 481 points. At 9 points a one-line row is 9 × 1.35 + 4 = 16.15, so 29 such rows
    /// fit (468.35) and the 30th (484.5) starts a new chunk. No rows give an empty list.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<StoredValueReportRow>> PaginateTable(
        StoredValueReportDocument document,
        SKFont font)
    {
        var chunks = new List<IReadOnlyList<StoredValueReportRow>>();
        if (document.Rows.Count == 0) return chunks;

        var usableHeight = ContentBottom() - TableStartY();
        var current = new List<StoredValueReportRow>();
        var used = 0f;

        foreach (var row in document.Rows)
        {
            // The height uses the same description width that DrawTablePage wraps with, session or
            // not, so chunk boundaries match the drawn rows.
            var rowHeight = RowHeight(row.Description.Text, font, session: document.HasSession);
            // Because of the current.Count > 0 guard, a row taller than the whole budget is still
            // placed, alone on its page, rather than producing an empty chunk.
            if (used + rowHeight > usableHeight && current.Count > 0)
            {
                chunks.Add(current.ToArray());
                current = [];
                used = 0f;
            }

            current.Add(row);
            used += rowHeight;
        }

        // The last partial chunk is emitted here. It is never empty.
        if (current.Count > 0) chunks.Add(current.ToArray());

        return chunks;
    }

    // Appendix paginator: pack overheads / division totals / notes into pages: a chunk
    // is filled with whole rows and a row is bumped to the next page when it would exceed
    // the usable height. The summary block reserve is accounted for after the totals.
    private static IReadOnlyList<AppendixChunk> PaginateAppendix(
        StoredValueReportDocument document,
        SKFont font)
    {
        // A fixed height budget per appendix page, separate from the 481-point table budget.
        const float usable = 489f;

        var chunks = new List<AppendixChunk>();
        var currentOverheads = new List<StoredValueReportOverhead>();
        var currentTotals = new List<StoredValueReportDzialTotal>();
        var currentNotes = new List<string>();
        var used = 0f;

        // Emits the pending lists as one chunk, then resets them and the used height. When all
        // three lists are empty it does nothing, so repeated flushes never create blank pages.
        // ShowSummary starts false and is set only after all chunks exist.
        void Flush()
        {
            if (currentOverheads.Count == 0 && currentTotals.Count == 0 && currentNotes.Count == 0)
            {
                return;
            }

            chunks.Add(new AppendixChunk(
                currentOverheads.ToArray(),
                currentTotals.ToArray(),
                currentNotes.ToArray(),
                document.Summary,
                document.Multipliers,
                showSummary: false));
            currentOverheads.Clear();
            currentTotals.Clear();
            currentNotes.Clear();
            used = 0f;
        }

        // Starts a new chunk when extra would overflow the budget, but only if something is
        // already on the current one. On a fresh chunk an oversized item is accepted, so packing
        // always moves forward.
        void Ensure(float extra)
        {
            if (used + extra > usable && used > 0f)
            {
                Flush();
            }
        }

        const float contentWidth = PageWidth - 2 * Margin;
        // These widths must come from the same weights that DrawAppendixPage passes to
        // DrawSimpleTable, or the wrapped heights here would differ from the drawn ones. Example:
        // 786 × 3 / 8.2 ≈ 287.6 for overhead names and 786 × 3 / 9.2 ≈ 256.3 for division names.
        var overheadNameWidth = ColumnWidths(5, contentWidth, [3f, 1f, 1.2f, 1.6f, 1.4f])[0];
        var divNameWidth = ColumnWidths(8, contentWidth, [0.6f, 3f, 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 1.1f])[1];

        if (document.Overheads.Count > 0)
        {
            // Header row + first body row (so header is never alone).
            Ensure(16f + 22f);
            used += 22f; // header + small spacing before first body row

            foreach (var overhead in document.Overheads)
            {
                var rowHeight = SimpleRowHeight(overhead.Name, font, overheadNameWidth);
                Ensure(rowHeight);
                // Both conditions hold only right after Ensure has flushed, which is the one case
                // where the header space must be charged again.
                if (currentOverheads.Count == 0 && used == 0f)
                {
                    used += 22f; // re-emit header on the new chunk.
                }

                currentOverheads.Add(overhead);
                used += rowHeight;
            }
        }

        if (document.DzialTotals.Count > 0)
        {
            // The gap before the totals heading is 22 points, plus 16 more when overheads share
            // the chunk. This matches the extra 16 points DrawAppendixPage adds between the two
            // tables.
            var separator = 22f + (currentOverheads.Count > 0 ? 16f : 0f);
            Ensure(separator + 16f); // header for the table.
            used += separator;

            // Space kept after the last total for the summary lines: 16 for the multipliers line,
            // plus FooterHeight, plus 80 for the session block. Example: with multipliers and a
            // session this is 16 + 42 + 80 = 138.
            var summaryReserve = (document.Multipliers.Count > 0 ? 16f : 0f)
                + FooterHeight + (document.HasSession ? 80f : 0f);
            var totalIndex = 0;

            foreach (var dzial in document.DzialTotals)
            {
                var rowHeight = SimpleRowHeight(dzial.Name, font, divNameWidth);
                // For the last total only, the reserve is added to the row height. This moves that
                // row to a new chunk whenever the summary would not fit below it, so the summary
                // stays on the page that shows the final totals.
                Ensure(rowHeight + (++totalIndex == document.DzialTotals.Count ? summaryReserve : 0f));
                if (currentTotals.Count == 0 && used == 0f)
                {
                    used += 22f;
                }

                currentTotals.Add(dzial);
                used += rowHeight;
            }

            // After the check on the last row this normally does not flush. It then charges the
            // reserve, so any notes that follow are measured below the summary.
            Ensure(summaryReserve);
            used += summaryReserve;
        }

        var notes = CollectNotes(document);
        foreach (var note in notes)
        {
            var rowHeight = SimpleRowHeight(note, font, contentWidth);
            // Only the first note in a chunk pays for the "Przypisy" heading gap: 22 points, plus
            // 16 when a table comes before it on the same chunk.
            var separator = currentNotes.Count == 0
                ? 22f + ((currentOverheads.Count > 0 || currentTotals.Count > 0) ? 16f : 0f)
                : 0f;
            Ensure(separator + rowHeight);
            used += separator;

            currentNotes.Add(note);
            used += rowHeight;
        }

        // Emits whatever is still pending. With no overheads, totals or notes, the result is an
        // empty list.
        Flush();

        // Scans backwards so that exactly one chunk, the last one holding totals, draws the
        // summary. If no chunk has totals, none does.
        for (var i = chunks.Count - 1; i >= 0; i--)
        {
            if (chunks[i].Totals.Count > 0)
            {
                chunks[i].ShowSummary = true;
                break;
            }
        }

        return chunks;
    }

    /// <summary>
    /// The content of one appendix page. Every chunk holds the same document-wide Summary and
    /// Multipliers. ShowSummary is settable because the chunk that shows them is chosen only after
    /// pagination ends.
    /// </summary>
    private sealed class AppendixChunk
    {
        public AppendixChunk(
            IReadOnlyList<StoredValueReportOverhead> overheads,
            IReadOnlyList<StoredValueReportDzialTotal> totals,
            IReadOnlyList<string> notes,
            StoredValueReportSummary summary,
            IReadOnlyList<StoredValueReportMultiplier> multipliers,
            bool showSummary)
        {
            Overheads = overheads;
            Totals = totals;
            Notes = notes;
            Summary = summary;
            Multipliers = multipliers;
            ShowSummary = showSummary;
        }

        public IReadOnlyList<StoredValueReportOverhead> Overheads { get; }
        public IReadOnlyList<StoredValueReportDzialTotal> Totals { get; }
        public IReadOnlyList<string> Notes { get; }
        public StoredValueReportSummary Summary { get; }
        public IReadOnlyList<StoredValueReportMultiplier> Multipliers { get; }
        public bool ShowSummary { get; set; }
    }

    /// <summary>
    /// Uses the same height rule as RowHeight, but for any column width, minus 6 points of cell
    /// padding and never narrower than 8. Example: two wrapped lines at 9 points give 2 × 12.15 + 4
    /// = 28.3.
    /// </summary>
    private static float SimpleRowHeight(string text, SKFont font, float columnWidth)
    {
        var lines = Wrap(text, font, Math.Max(8f, columnWidth - 6f)).Count();
        // Wrap yields at least one line, so this floor only guards the count.
        if (lines <= 0) lines = 1;
        return Math.Max(16f, lines * (font.Size * 1.35f) + 4f);
    }

    /// <summary>
    /// Builds footnote lines in a fixed order. First comes one general note if any resource row has
    /// a raw source on its R, M or S cell. Then, row by row, come notes for the description, unit,
    /// quantity and value cells. Notes are not deduplicated, so each edited cell adds its own line.
    /// </summary>
    private static IReadOnlyList<string> CollectNotes(StoredValueReportDocument document)
    {
        var notes = new List<string>();

        if (document.Rows.Any(row => row.Kind == StoredValueReportRowKind.Resource
                                     && (HasResourceSource(row.Labor) || HasResourceSource(row.Material) || HasResourceSource(row.Equipment))))
        {
            notes.Add("R/M/S nakładów = zapisane RMS wa/wb, nie il×ce.");
        }

        foreach (var row in document.Rows)
        {
            foreach (var cell in new[] { row.Description, row.Unit, row.Quantity, row.Value })
            {
                if (cell.IsEdited)
                {
                    // An edited cell cites its raw source when there is one, or gets a generic
                    // note otherwise. These pair with the * markers DrawTablePage appends.
                    notes.Add(cell.SourceRaw is { Length: > 0 }
                        ? $"* źródło: {cell.SourceRaw}"
                        : "* komórka edytowana w kopii roboczej");
                }
                else if (cell.Text == "—")
                {
                    // A cell shown as a bare dash gets a note only when it has a raw source. A
                    // dash without a source adds nothing.
                    if (cell.SourceRaw is { Length: > 0 }) notes.Add($"— {cell.SourceRaw}");
                }
            }
        }

        return notes;
    }

    private static bool HasResourceSource(StoredValueReportCell cell) => cell.SourceRaw is { Length: > 0 };

    /// <summary>
    /// Draws one table chunk: a caption at baseline 40, the header row at 56 and rows from 72,
    /// which is the start TableStartY assumes. Rows stack without checking the page bottom, because
    /// PaginateTable has already limited the chunk's height.
    /// </summary>
    private static void DrawTablePage(
        SKCanvas canvas,
        StoredValueReportDocument document,
        IReadOnlyList<StoredValueReportRow> rows,
        SKFont font,
        SKPaint headerFill,
        SKPaint headerText,
        SKPaint elementFill,
        SKPaint subtotalFill,
        SKPaint dirtyFill,
        SKPaint grid,
        SKPaint paint)
    {
        var y = 40f;
        canvas.DrawText($"Kosztorys — {document.Disclaimer}", Margin, y, font, paint);
        y += 16f;

        var layout = ColumnLayout(document.HasSession);

        DrawHeaderRow(canvas, layout, TableHeaders(document.HasSession), y, font, headerFill, headerText, grid);
        y += 16f;

        foreach (var row in rows)
        {
            var descWidth = layout[3].Width - 6f;
            // The wrap width equals DescriptionWidth for the same mode. Passing the resulting line
            // count to RowHeight avoids wrapping a second time.
            var descLines = Wrap(row.Description.Text, font, descWidth).ToArray();
            if (descLines.Length == 0) descLines = [string.Empty];
            var rowHeight = RowHeight(row.Description.Text, font, descLines.Length, document.HasSession);

            // Element and subtotal rows get a full-width background. Other kinds are left
            // unfilled.
            var fill = row.Kind switch
            {
                StoredValueReportRowKind.Element => elementFill,
                StoredValueReportRowKind.Subtotal => subtotalFill,
                _ => null
            };

            if (fill is not null)
            {
                canvas.DrawRect(new SKRect(Margin, y, PageWidth - Margin, y + rowHeight), fill);
            }

            // Cells and layout have equal lengths, 13 or 15, because both are built from the same
            // session flag.
            var cells = Cells(row, document.HasSession);
            for (var i = 0; i < layout.Length; i++)
            {
                var column = layout[i];
                var cell = cells[i];

                // Pale yellow for edited cells; default grid otherwise.
                if (cell.IsEdited)
                {
                    canvas.DrawRect(new SKRect(column.X, y, column.X + column.Width, y + rowHeight), dirtyFill);
                }

                // The grid stroke is drawn after any edited-cell fill, so the border stays visible
                // on top.
                canvas.DrawRect(new SKRect(column.X, y, column.X + column.Width, y + rowHeight), grid);
                if (i == 3)
                {
                    // Description column: first baseline at y + font.Size + 2; subsequent lines step by 1.35 * font.Size.
                    var textY = y + font.Size + 2f;
                    // Resource rows are indented by 10 points inside the description cell.
                    var indent = row.Kind == StoredValueReportRowKind.Resource ? 10f : 0f;
                    foreach (var line in descLines)
                    {
                        // The edit marker is appended to every non-empty wrapped line of an edited
                        // description.
                        var annotated = cell.IsEdited && line.Length > 0 ? line + "*" : line;
                        canvas.DrawText(annotated, column.X + 3f + indent, textY, font, paint);
                        textY += font.Size * 1.35f;
                    }
                }
                else
                {
                    var text = cell.IsEdited && cell.Text.Length > 0 ? cell.Text + "*" : cell.Text;
                    var baselineY = y + font.Size + 2f;
                    float textX;
                    // Right-aligned text ends 3 points before the cell's right edge, found by
                    // measuring its width.
                    if (column.RightAlign)
                    {
                        var w = font.MeasureText(text);
                        textX = column.X + column.Width - 3f - w;
                    }
                    else
                    {
                        textX = column.X + 3f;
                    }

                    canvas.DrawText(text, textX, baselineY, font, paint);
                }
            }

            y += rowHeight;
        }
    }

    /// <summary>
    /// Used only when there are neither rows nor appendix content. It draws the caption and the
    /// header of the non-session table, with no body rows.
    /// </summary>
    private static void DrawEmptyTable(
        SKCanvas canvas,
        StoredValueReportDocument document,
        SKFont font,
        SKPaint headerFill,
        SKPaint headerText,
        SKPaint grid,
        SKPaint paint)
    {
        var y = 40f;
        canvas.DrawText($"Kosztorys — {document.Disclaimer}", Margin, y, font, paint);
        y += 16f;
        DrawHeaderRow(canvas, ColumnLayout(false), Headers, y, font, headerFill, headerText, grid);
    }

    /// <summary>
    /// Draws one appendix chunk top-down: the overheads table, then the totals table with the
    /// optional summary and session block, then the notes. It starts at y = FooterHeight, which is
    /// 42.
    /// </summary>
    private static void DrawAppendixPage(
        SKCanvas canvas,
        StoredValueReportDocument document,
        AppendixChunk chunk,
        SKFont font,
        SKFont heading,
        SKPaint headerFill,
        SKPaint headerText,
        SKPaint grid,
        SKPaint paint)
    {
        var y = FooterHeight;

        if (chunk.Overheads.Count > 0)
        {
            canvas.DrawText($"Narzuty — {document.Disclaimer}", Margin, y, heading, paint);
            y += 18f;
            // DrawSimpleTable returns the y just below its last row, so each section stacks under
            // the previous one.
            y = DrawSimpleTable(canvas, y, font, headerFill, headerText, grid, paint,
                ["Nazwa", "Skrót", "Stawka %", "Podstawa", "Wartość"],
                chunk.Overheads.Select(o => new[] { o.Name, o.Abbreviation, o.Rate, o.Basis, o.Amount }).ToArray(),
                weights: [3f, 1f, 1.2f, 1.6f, 1.4f],
                wrapColumn: 0,
                rightAlignColumns: [2, 4]);
            y += 12f;
        }

        if (chunk.Totals.Count > 0)
        {
            if (chunk.Overheads.Count > 0)
            {
                y += 16f;
            }

            canvas.DrawText($"Sumy — {document.Disclaimer}", Margin, y, heading, paint);
            y += 18f;
            y = DrawSimpleTable(canvas, y, font, headerFill, headerText, grid, paint,
                ["Lp.", "Dział", "R", "M", "S", "Kp", "Z", "Wartość"],
                chunk.Totals.Select(t => new[] { t.Lp, t.Name, t.Labor.Text, t.Material.Text, t.Equipment.Text, t.Narzuty.Text, t.Z.Text, t.Value.Text }).ToArray(),
                weights: [0.6f, 3f, 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 1.1f],
                wrapColumn: 1,
                rightAlignColumns: [2, 3, 4, 5, 6, 7]);
            y += 12f;

            // The summary, multipliers and session lines appear only on the chunk that
            // PaginateAppendix marked, which is the last one with totals.
            if (chunk.ShowSummary)
            {
                if (chunk.Multipliers.Count > 0)
                {
                    // Only the first multiplier entry is printed.
                    var multiplier = chunk.Multipliers[0];
                    canvas.DrawText($"Mnożniki RMS (z pliku, raz): R {multiplier.Labor} | M {multiplier.Material} | S {multiplier.Equipment}", Margin, y, font, paint);
                    y += 16f;
                }

                canvas.DrawText(
                    $"Podsumowanie kosztorysu — netto {(chunk.Summary.NettoText.Length > 0 ? chunk.Summary.NettoText : "—")}",
                    Margin, y, font, paint);
                y += 14f;
                canvas.DrawText(
                    chunk.Summary.VatAmount is { } vatAmount
                        ? $"VAT (z pliku): {CysatorPolishNumberFormat.Format(vatAmount)}"
                        : chunk.Summary.VatNote,
                    Margin, y, font, paint);
                y += 12f;
                if (chunk.Summary.Brutto is { } brutto)
                {
                    canvas.DrawText($"Brutto (z pliku): {CysatorPolishNumberFormat.Format(brutto)}", Margin, y, font, paint);
                    y += 12f;
                }

                // The session block appears only when the document has a session. Its figures use
                // the same number formatting as the file values.
                if (document.Session is { } session)
                {
                    y += 10f;
                    canvas.DrawText($"Podsumowanie sesji — {session.DisplayCaption}", Margin, y, heading, paint);
                    y += 16f;
                    canvas.DrawText($"Suma linii sesji — nie L3 kosztorysu. {session.RefusalSummary}", Margin, y, font, paint);
                    y += 14f;
                    canvas.DrawText(
                        $"netto {CysatorPolishNumberFormat.Format(session.Netto)} | VAT {CysatorPolishNumberFormat.Format(session.VatAmount)} | brutto {CysatorPolishNumberFormat.Format(session.Brutto)}",
                        Margin, y, font, paint);
                    y += 14f;
                    canvas.DrawText(session.Provenance, Margin, y, font, paint);
                    y += 12f;
                }
            }
        }

        if (chunk.Notes.Count > 0)
        {
            if (chunk.Overheads.Count > 0 || chunk.Totals.Count > 0)
            {
                y += 16f;
            }

            canvas.DrawText("Przypisy", Margin, y, heading, paint);
            y += 16f;
            // Each note is drawn as a single line, stepping down 1.4 × font size, which is 12.6
            // points at 9 points.
            foreach (var note in chunk.Notes)
            {
                canvas.DrawText(note, Margin, y, font, paint);
                y += font.Size * 1.4f;
            }
        }
    }

    /// <summary>
    /// Draws a 16-point header band and bordered rows across the 786-point content width, and
    /// returns the y below the last row. Only wrapColumn can span several lines. When wrapColumn is
    /// set, every row uses the wrapped height; otherwise rows are a fixed 16.
    /// </summary>
    private static float DrawSimpleTable(
        SKCanvas canvas,
        float y,
        SKFont font,
        SKPaint headerFill,
        SKPaint headerText,
        SKPaint grid,
        SKPaint paint,
        IReadOnlyList<string> headers,
        IReadOnlyList<string[]> rows,
        IReadOnlyList<float>? weights = null,
        int wrapColumn = -1,
        IReadOnlyList<int>? rightAlignColumns = null)
    {
        const float contentWidth = PageWidth - 2 * Margin;
        var totalCols = headers.Count;
        var widths = ColumnWidths(totalCols, contentWidth, weights);

        canvas.DrawRect(new SKRect(Margin, y, PageWidth - Margin, y + 16), headerFill);
        var x = Margin;
        for (var i = 0; i < totalCols; i++)
        {
            canvas.DrawRect(new SKRect(x, y, x + widths[i], y + 16), grid);
            canvas.DrawText(headers[i], x + 3, y + 12, font, headerText);
            x += widths[i];
        }

        y += 16f;
        foreach (var row in rows)
        {
            // When there is no wrap column, or it lies past the row's cells, the row gets one
            // empty line, which gives a one-line height of 16.15 at 9 points.
            var wrapped = wrapColumn >= 0 && wrapColumn < row.Length ? Wrap(row[wrapColumn], font, widths[wrapColumn] - 6f).ToArray() : [];
            if (wrapped.Length == 0) wrapped = [string.Empty];
            var rowHeight = wrapColumn >= 0
                ? Math.Max(16f, wrapped.Length * (font.Size * 1.35f) + 4f)
                : 16f;

            x = Margin;
            for (var i = 0; i < totalCols; i++)
            {
                canvas.DrawRect(new SKRect(x, y, x + widths[i], y + rowHeight), grid);
                // Rows shorter than the header list are padded with empty cells.
                var cell = i < row.Length ? row[i] : string.Empty;
                if (i == wrapColumn)
                {
                    var textY = y + font.Size + 2f;
                    foreach (var line in wrapped)
                    {
                        canvas.DrawText(line, x + 3f, textY, font, paint);
                        textY += font.Size * 1.35f;
                    }
                }
                else
                {
                    var rightAlign = rightAlignColumns is not null && rightAlignColumns.Contains(i);
                    var textX = rightAlign ? x + widths[i] - 3f - font.MeasureText(cell) : x + 3f;
                    // Cells that do not wrap use a fixed baseline 12 points below the row top.
                    canvas.DrawText(cell, textX, y + 12, font, paint);
                }
                x += widths[i];
            }

            y += rowHeight;
        }

        return y;
    }

    /// <summary>
    /// Splits total into count widths in proportion to weights. Null weights, or a count mismatch,
    /// fall back to equal widths. Example: weights [1, 3] over 786 give 196.5 and 589.5.
    /// </summary>
    private static float[] ColumnWidths(int count, float total, IReadOnlyList<float>? weights)
    {
        var widths = new float[count];
        if (weights is null || weights.Count != count)
        {
            var equal = total / count;
            for (var i = 0; i < count; i++) widths[i] = equal;
            return widths;
        }

        var sum = weights.Sum();
        for (var i = 0; i < count; i++) widths[i] = total * (weights[i] / sum);
        return widths;
    }

    /// <summary>
    /// headers must have at least as many entries as columns. Each header label sits at y + 12
    /// inside the 16-point band.
    /// </summary>
    private static void DrawHeaderRow(
        SKCanvas canvas,
        Column[] columns,
        IReadOnlyList<string> headers,
        float y,
        SKFont font,
        SKPaint headerFill,
        SKPaint headerText,
        SKPaint grid)
    {
        canvas.DrawRect(new SKRect(Margin, y, PageWidth - Margin, y + 16), headerFill);
        for (var i = 0; i < columns.Length; i++)
        {
            var column = columns[i];
            canvas.DrawRect(new SKRect(column.X, y, column.X + column.Width, y + 16), grid);
            canvas.DrawText(headers[i], column.X + 3f, y + 12, font, headerText);
        }
    }

    private static IReadOnlyList<string> TableHeaders(bool session)
    {
        if (!session)
        {
            return Headers;
        }

        return SessionHeaders;
    }

    /// <summary>
    /// The order matches Headers. Lp, id and basis are wrapped as cells that are never marked
    /// edited. The remaining entries are the row's own cells, with their edit state.
    /// </summary>
    private static StoredValueReportCell[] Cells(StoredValueReportRow row, bool session)
    {
        var values = new List<StoredValueReportCell>
        {
            // Lp — raw verbatim, never editable.
            new(row.Lp, isEdited: false),
            new(row.FileId, isEdited: false),
            new(row.Basis, isEdited: false),
            row.Description,
            row.Unit,
            row.Quantity,
            row.UnitPrice,
            row.Labor,
            row.Material,
            row.Equipment,
            row.Kp,
            row.Z,
            row.Value
        };

        if (session)
        {
            values.Add(row.Calculated);
            values.Add(row.Difference);
        }

        return values.ToArray();
    }

    /// <summary>
    /// Every column has a fixed width except the description (index 3), which takes what remains of
    /// the 786 points, with a floor of 110, or 80 in session mode. Without a session it gets 786 −
    /// 492 = 294; with one, 786 − 526 = 260.
    /// </summary>
    private static Column[] ColumnLayout(bool session)
    {
        var widths = session
            ? new[] { 22f, 28f, 68f, 0f, 26f, 38f, 42f, 32f, 32f, 32f, 36f, 36f, 46f, 46f, 42f }
            : [24f, 32f, 80f, 0f, 28f, 42f, 46f, 36f, 36f, 36f, 40f, 40f, 52f];
        var fixedSum = widths.Sum();
        var avail = PageWidth - 2 * Margin;
        widths[3] = Math.Max(session ? 80f : 110f, avail - (fixedSum - widths[3]));

        var x = Margin;
        var columns = new Column[widths.Length];
        for (var i = 0; i < widths.Length; i++)
        {
            // Columns from Ilość (index 5) onward are right-aligned.
            var rightAlign = i >= 5;
            columns[i] = new Column(x, widths[i], rightAlign);
            x += widths[i];
        }

        return columns;
    }

    /// <summary>
    /// The lowest y that table rows may reach: 595 − 42 = 553.
    /// </summary>
    internal static float ContentBottom() => PageHeight - FooterHeight;

    // First y-coordinate of the table's content rows: the title band at 40, the header
    // row at 56, rows from 72. Used by `PaginateTable` as the top edge of the per-page
    // content budget.
    internal static float TableStartY() => 72f;

    // Contract: every page the paginator emits has its content rows strictly above the
    // footer band, in other words
    //   y(last_row_of_page) + RowHeight(last_row) <= PageHeight - FooterHeight.
    public static bool PaginatedRowsFitAboveFooter(StoredValueReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        using var typeface = StoredReportTypeface.Load();
        using var font = new SKFont(typeface.Typeface, 9f);
        // Recomputes each chunk's total height with its own 9-point font, the same size Render
        // uses, and allows half a point over the 481-point budget. A single row taller than the
        // budget makes the result false.
        var limit = ContentBottom() - TableStartY();
        foreach (var chunk in PaginateTable(document, font))
        {
            var usedHeight = 0f;
            foreach (var row in chunk)
            {
                usedHeight += RowHeight(row.Description.Text, font, session: document.HasSession);
            }

            if (usedHeight > limit + 0.5f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Height of a main-table row from its description's line count. wrapCount skips re-wrapping
    /// when the caller has already wrapped the text. Example at 9 points: one line gives max(16,
    /// 12.15 + 4) = 16.15, and three lines give 3 × 12.15 + 4 = 40.45.
    /// </summary>
    internal static float RowHeight(string description, SKFont font, int? wrapCount = null, bool session = false)
    {
        var lineCount = wrapCount ?? Wrap(description, font, DescriptionWidth(session)).Count();
        lineCount = Math.Max(1, lineCount);
        return Math.Max(16f, lineCount * (font.Size * 1.35f) + 4f);
    }

    /// <summary>
    /// Text width inside the description cell after 3 points of padding on each side: 288 without a
    /// session and 254 with one.
    /// </summary>
    private static float DescriptionWidth(bool session = false) => ColumnLayout(session)[3].Width - 6f;

    /// <summary>
    /// X is the absolute left edge on the page, so it already includes the margin.
    /// </summary>
    private readonly record struct Column(float X, float Width, bool RightAlign);

    /// <summary>
    /// Greedy word wrapping. Each step emits the longest prefix that fits, broken at the last space
    /// inside it, or mid-word when there is no space. Null or empty input yields one empty line,
    /// and every other input yields at least one line.
    /// </summary>
    private static IEnumerable<string> Wrap(string line, SKFont font, float maxWidth)
    {
        if (string.IsNullOrEmpty(line))
        {
            yield return string.Empty;
            yield break;
        }

        var rest = line;
        while (rest.Length > 0)
        {
            if (font.MeasureText(rest) <= maxWidth)
            {
                yield return rest;
                break;
            }

            var fit = rest.Length;
            // Shrinks the prefix one character at a time until it fits. It stops at one character,
            // so a single glyph wider than maxWidth is still emitted and the loop always advances.
            while (fit > 1 && font.MeasureText(rest[..fit]) > maxWidth)
            {
                fit--;
            }

            // Searches backwards through the fitting prefix for a space. Example: if "ab cd ef"
            // fits only as "ab cd e", the space at index 5 gives the line "ab cd" and leaves "ef".
            var breakAt = rest.LastIndexOf(' ', fit - 1, fit);
            // When there is no space, or the only one is at index 0, the line breaks hard at fit.
            if (breakAt <= 0) breakAt = Math.Max(1, fit);
            yield return rest[..breakAt].TrimEnd();
            // Leading spaces are dropped so the next line does not start with blanks.
            rest = rest[breakAt..].TrimStart();
        }
    }
}
