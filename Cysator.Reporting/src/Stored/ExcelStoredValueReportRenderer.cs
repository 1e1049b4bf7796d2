/*
 * Builds an in-memory .xlsx preview of a stored cost estimate with four sheets. Render creates the
 * package and shared stylesheet, then appends sheets in a fixed order: the row-level estimate,
 * overheads, totals and the resource dictionary. The estimate sheet writes its own rows, because
 * its cells carry edit flags and raw source text that become cell notes. The other three sheets go
 * through one generic writer fed with text-or-number cells. Every sheet puts a banner in row 1 and
 * headers in row 2. The CellFormat indices used throughout (0–9) are positions in the stylesheet
 * BuildStyles returns, so the two must change together.
 */
using System.Globalization;
using System.Text;
using Cysator.Domain;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Cysator.Reporting.Stored;

/// <summary>
/// Eksporter podglądu Excel z pamięci. Tworzy wielokartowe .xlsx: Kosztorys, Narzuty, Sumy
/// i Zasoby z pliku, z wierszem banera na każdej karcie.
/// </summary>
public sealed class ExcelStoredValueReportRenderer
{
    /// <summary>
    /// Thirteen headers for A–M; AddKosztorys writes the row cells in this same column order, so a
    /// header cannot move without moving its cell.
    /// </summary>
    private static readonly string[] KosztorysHeaders =
    [
        "Lp.", "id", "Podstawa", "Opis", "j.m.", "Ilość", "Cena jedn.", "R", "M", "S", "Kp", "Z", "Wartość"
    ];

    /// <summary>
    /// The same thirteen plus two session columns (N, O), used only when the document has a
    /// session.
    /// </summary>
    private static readonly string[] SessionKosztorysHeaders =
    [
        "Lp.", "id", "Podstawa", "Opis", "j.m.", "Ilość", "Cena jedn.", "R", "M", "S", "Kp", "Z", "Wartość", "Przeliczone", "Różnica"
    ];

    /// <summary>
    /// Returns the workbook bytes together with a NeedsReview badge and a short Polish note that
    /// includes the same banner text the sheets carry.
    /// </summary>
    public StoredValueReportFile Render(StoredValueReportDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The SpreadsheetDocument is disposed at the end of the inner block, which writes the
        // package into the stream; ToArray is called only after that so the bytes are complete.
        using var stream = new MemoryStream();
        using (var spreadsheet = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = spreadsheet.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            // The stylesheet is built first because every cell below refers to its CellFormat
            // entries by index.
            stylesPart.Stylesheet = BuildStyles();
            stylesPart.Stylesheet.Save();
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            // Order matters: sheets are appended in this sequence with SheetIds 1–4, and
            // PrintTitles refers to them by zero-based position 0–3 and by name.
            AddKosztorys(workbookPart, sheets, document);
            AddNarzuty(workbookPart, sheets, document);
            AddSumy(workbookPart, sheets, document);
            AddZasoby(workbookPart, sheets, document);
            // Defines row 2 as the print title on each sheet, so the header row repeats on every
            // printed page.
            workbookPart.Workbook.DefinedNames = PrintTitles();
            workbookPart.Workbook.Save();
        }

        // BannerSuffix gives the disclaimer, plus the license line when one is set.
        var text = "Excel podglądu jest w pamięci. " + BannerSuffix(document) + ". To nie jest raport sesji.";
        return new StoredValueReportFile(stream.ToArray(), ReportStatusBadge.NeedsReview, text, document);
    }

    /// <summary>
    /// Writes the estimate sheet. Each document row becomes one sheet row from row 3, styled by row
    /// kind. It collects notes for cells whose raw source text should be visible, and adds a notes
    /// part only when at least one note exists.
    /// </summary>
    private static void AddKosztorys(WorkbookPart workbookPart, Sheets sheets, StoredValueReportDocument document)
    {
        var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        // With a session the sheet gains the columns N and O; the widths, headers, row cells and
        // filter range below all branch on the same flag.
        var headers = document.HasSession ? SessionKosztorysHeaders : KosztorysHeaders;
        // The description column narrows from 42 to 34 with a session, leaving width for the two
        // extra columns.
        var columns = new Columns(
            Col(1, 8), Col(2, 8), Col(3, 22), Col(4, document.HasSession ? 34 : 42), Col(5, 8),
            Col(6, 12), Col(7, 12), Col(8, 10), Col(9, 10), Col(10, 10), Col(11, 10), Col(12, 10), Col(13, 14));
        if (document.HasSession)
        {
            columns.AppendChild(Col(14, 14));
            columns.AppendChild(Col(15, 12));
        }

        // Row 1 is the banner in style 4; row 2 holds the headers in style 1.
        var banner = new Row { RowIndex = 1U };
        banner.AppendChild(Inline("A1", "Kosztorys — " + BannerSuffix(document), 4));
        sheetData.AppendChild(banner);

        var headerRow = new Row { RowIndex = 2U };
        for (var i = 0; i < headers.Length; i++)
        {
            headerRow.AppendChild(Inline(Ref(i + 1, 2U), headers[i], 1));
        }

        sheetData.AppendChild(headerRow);
        // Cell reference and note text pairs, filled while rows are written and turned into cell
        // notes at the end.
        var comments = new List<(string CellRef, string Text)>();
        var rowIndex = 3U;
        foreach (var row in document.Rows)
        {
            // The outline level is clamped to 0–7, the range Excel allows for row grouping; a
            // level of 9 is written as 7, and a negative level as 0.
            var sheetRow = new Row { RowIndex = rowIndex, OutlineLevel = (byte)Math.Clamp(row.OutlineLevel, 0, 7) };
            // Element rows use style 2 and subtotal rows style 5; any other kind falls back to the
            // plain bordered style 0.
            var style = row.Kind switch
            {
                StoredValueReportRowKind.Element => 2,
                StoredValueReportRowKind.Subtotal => 5,
                _ => 0
            };
            // Lp, id and basis are written as plain text and never get notes.
            sheetRow.AppendChild(Inline(Ref(1, rowIndex), row.Lp, style));
            sheetRow.AppendChild(Inline(Ref(2, rowIndex), row.FileId, style));
            sheetRow.AppendChild(Inline(Ref(3, rowIndex), row.Basis, style));
            // WriteCell adds a "źródło:" note only for edited cells; the non-edited source notes
            // are added below, so each cell gets at most one note.
            sheetRow.AppendChild(WriteCell(Ref(4, rowIndex), row.Description, style, comments));
            sheetRow.AppendChild(WriteCell(Ref(5, rowIndex), row.Unit, style, comments));
            sheetRow.AppendChild(WriteCell(Ref(6, rowIndex), row.Quantity, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(7, rowIndex), row.UnitPrice, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(8, rowIndex), row.Labor, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(9, rowIndex), row.Material, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(10, rowIndex), row.Equipment, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(11, rowIndex), row.Kp, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(12, rowIndex), row.Z, style, comments, numeric: true));
            sheetRow.AppendChild(WriteCell(Ref(13, rowIndex), row.Value, style, comments, numeric: true));
            // Same rule as AddSourceComment, applied to the value column M: source text is shown
            // as a note only when the value was not edited.
            var rowValueSource = row.Value.SourceRaw;
            if (rowValueSource is { Length: > 0 } && !row.Value.IsEdited)
            {
                comments.Add((Ref(13, rowIndex), rowValueSource));
            }

            // Source notes for R, M, S, Kp and Z when unedited; description, unit, quantity and
            // unit price get notes only through WriteCell when edited.
            AddSourceComment(comments, Ref(8, rowIndex), row.Labor);
            AddSourceComment(comments, Ref(9, rowIndex), row.Material);
            AddSourceComment(comments, Ref(10, rowIndex), row.Equipment);
            AddSourceComment(comments, Ref(11, rowIndex), row.Kp);
            AddSourceComment(comments, Ref(12, rowIndex), row.Z);
            if (document.HasSession)
            {
                sheetRow.AppendChild(WriteCell(Ref(14, rowIndex), row.Calculated, style, comments, numeric: true));
                sheetRow.AppendChild(WriteCell(Ref(15, rowIndex), row.Difference, style, comments, numeric: true));
                AddSourceComment(comments, Ref(14, rowIndex), row.Calculated);
                AddSourceComment(comments, Ref(15, rowIndex), row.Difference);
            }

            sheetData.AppendChild(sheetRow);
            rowIndex++;
        }

        // rowIndex is one past the last written row, so 10 data rows end at rowIndex 13 and
        // lastRow 12; with no rows lastRow stays 2 and the filter covers only the header.
        var lastRow = Math.Max(2U, rowIndex - 1U);
        var lastColumn = document.HasSession ? "O" : "M";
        // The filter spans the header and data rows, for example A2:O12 with a session; this sheet
        // is the tab marked selected.
        sheetPart.Worksheet = BuildWorksheet(columns, sheetData, $"A2:{lastColumn}{lastRow.ToString(CultureInfo.InvariantCulture)}", selected: true);
        // The worksheet must be assigned before AttachComments, which appends to it and throws
        // when it is missing.
        if (comments.Count > 0)
        {
            AttachComments(sheetPart, comments);
        }

        sheets.AppendChild(new Sheet
        {
            Id = workbookPart.GetIdOfPart(sheetPart),
            SheetId = 1,
            Name = "Kosztorys"
        });
    }

    /// <summary>
    /// Overhead lines become one row each; rate and amount are numeric when a parsed number exists
    /// and text otherwise.
    /// </summary>
    private static void AddNarzuty(WorkbookPart workbookPart, Sheets sheets, StoredValueReportDocument document)
    {
        var headers = new[] { "Nazwa", "Skrót", "Stawka %", "Podstawa", "Wartość" };
        var rows = document.Overheads.Select(o => new[]
        {
            TextCell(o.Name),
            TextCell(o.Abbreviation),
            NumberOrText(o.RateNumber, o.Rate),
            TextCell(o.Basis),
            NumberOrText(o.AmountNumber, o.Amount)
        }).ToArray();
        // Sheet id 2; the five widths match the five headers by position.
        AddTypedSheet(workbookPart, sheets, 2, "Narzuty", headers,
            rows,
            new[] { 28d, 10d, 12d, 16d, 14d },
            BannerSuffix(document));
    }

    /// <summary>
    /// Builds the totals sheet. It writes one row per section from the file, then summary rows for
    /// net and VAT, brutto when present, two session rows when a session exists, and one multiplier
    /// row when multipliers exist. Each row has nine cells, matching the headers.
    /// </summary>
    private static void AddSumy(WorkbookPart workbookPart, Sheets sheets, StoredValueReportDocument document)
    {
        var headers = new[] { "Lp.", "Dział", "R", "M", "S", "Kp", "Z", "Wartość", "Uwaga" };
        var rows = new List<StoredExcelCell[]>();
        foreach (var dzial in document.DzialTotals)
        {
            rows.Add(new[]
            {
                TextCell(dzial.Lp), TextCell(dzial.Name), NumberOrText(dzial.Labor.Number, dzial.Labor.Text),
                NumberOrText(dzial.Material.Number, dzial.Material.Text),
                NumberOrText(dzial.Equipment.Number, dzial.Equipment.Text),
                NumberOrText(dzial.Narzuty.Number, dzial.Narzuty.Text),
                NumberOrText(dzial.Z.Number, dzial.Z.Text),
                NumberOrText(dzial.Value.Number, dzial.Value.Text),
                TextCell(string.Empty)
            });
        }

        // Net total from the file in the "Wartość" column; when its text is empty the fallback "—"
        // shows if no number is present either.
        rows.Add(new[]
        {
            TextCell(string.Empty), TextCell("Podsumowanie kosztorysu — netto (suma wa działów z pliku)"),
            TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty),
            NumberOrText(document.Summary.Netto, document.Summary.NettoText.Length > 0 ? document.Summary.NettoText : "—"),
            TextCell(string.Empty)
        });
        // With a VAT amount, the value goes under "Wartość" and the note reads as taken from the
        // file; without it the value cell is empty and VatNote explains why.
        rows.Add(new[]
        {
            TextCell(string.Empty), TextCell("VAT"), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty),
            document.Summary.VatAmount is { } vat
                ? NumberOrText(vat, CysatorPolishNumberFormat.Format(vat))
                : TextCell(string.Empty),
            TextCell(document.Summary.VatAmount is null ? document.Summary.VatNote : "VAT (z pliku)")
        });
        // The brutto row is added only when the file supplied a brutto amount.
        if (document.Summary.Brutto is { } brutto)
        {
            rows.Add(new[]
            {
                TextCell(string.Empty), TextCell("Brutto (z pliku)"), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty),
                NumberOrText(brutto, CysatorPolishNumberFormat.Format(brutto)), TextCell(string.Empty)
            });
        }

        // Session rows sit after the file totals. The VAT amount goes in the fifth column (header
        // "S") and brutto under "Wartość", so both fit on one row.
        if (document.Session is { } session)
        {
            rows.Add(new[]
            {
                TextCell(string.Empty),
                TextCell("Podsumowanie sesji — netto (suma linii " + session.Result.Level + ")"),
                TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty),
                NumberOrText(session.Netto, CysatorPolishNumberFormat.Format(session.Netto)),
                TextCell(session.DisplayCaption + " — Suma linii sesji — nie L3 kosztorysu.")
            });
            rows.Add(new[]
            {
                TextCell(string.Empty),
                TextCell("Sesja " + session.Result.Level + " — VAT / brutto"),
                TextCell(string.Empty), TextCell(string.Empty),
                NumberOrText(session.VatAmount, CysatorPolishNumberFormat.Format(session.VatAmount)),
                TextCell(string.Empty), TextCell(string.Empty),
                NumberOrText(session.Brutto, CysatorPolishNumberFormat.Format(session.Brutto)),
                TextCell(session.Provenance + " — " + session.RefusalSummary)
            });
        }

        // Only the first multiplier set is written, with its labor, material and equipment factors
        // under the R, M and S headers.
        if (document.Multipliers.Count > 0)
        {
            var multiplier = document.Multipliers[0];
            rows.Add(new[]
            {
                TextCell(string.Empty),
                TextCell("Mnożniki RMS (z pliku, raz)"), NumberOrText(multiplier.LaborNumber, multiplier.Labor),
                NumberOrText(multiplier.MaterialNumber, multiplier.Material), NumberOrText(multiplier.EquipmentNumber, multiplier.Equipment),
                TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty), TextCell(string.Empty)
            });
        }

        AddTypedSheet(workbookPart, sheets, 3, "Sumy", headers, rows,
            new[] { 8d, 40d, 12d, 12d, 12d, 12d, 12d, 14d, 42d },
            BannerSuffix(document));
    }

    /// <summary>
    /// Adds the raw source as a note only for unedited cells with non-empty source text; edited
    /// cells get their note from WriteCell instead.
    /// </summary>
    private static void AddSourceComment(List<(string CellRef, string Text)> comments, string cellRef, StoredValueReportCell cell)
    {
        if (!cell.IsEdited && cell.SourceRaw is { Length: > 0 } raw)
        {
            comments.Add((cellRef, raw));
        }
    }


    /// <summary>
    /// Dictionary resources, one row each; the purchase and catalog prices are numeric when parsed,
    /// text otherwise.
    /// </summary>
    private static void AddZasoby(WorkbookPart workbookPart, Sheets sheets, StoredValueReportDocument document)
    {
        var headers = new[] { "Typ", "Id", "Nazwa", "j.m.", "Cena zak. (ce)", "Cena kat. (cw)" };
        var rows = document.Dictionary.Select(r => new[]
        {
            TextCell(r.Type), TextCell(r.SourceId), TextCell(r.Name), TextCell(r.Unit),
            NumberOrText(r.PurchasePriceNumber, r.PurchasePrice), NumberOrText(r.CatalogPriceNumber, r.CatalogPrice)
        }).ToArray();
        // The sheet name must stay identical to the one PrintTitles uses for sheet position 3.
        AddTypedSheet(workbookPart, sheets, 4, "Zasoby (RMS ZEST)", headers,
            rows,
            new[] { 8d, 10d, 36d, 10d, 14d, 14d },
            BannerSuffix(document));
    }

    /// <summary>
    /// Used in every banner and in the Render note; a null, empty or whitespace license line is
    /// left out together with its separator.
    /// </summary>
    private static string BannerSuffix(StoredValueReportDocument document) =>
        string.IsNullOrWhiteSpace(document.LicenseLine)
            ? document.Disclaimer
            : document.Disclaimer + " · " + document.LicenseLine;

    /// <summary>
    /// Generic writer for the three simple sheets: it sets column widths, the banner and header
    /// rows, then data rows from row 3. A cell with a number becomes numeric style 6, and otherwise
    /// the cell's text is written in style 0.
    /// </summary>
    private static void AddTypedSheet(
        WorkbookPart workbookPart,
        Sheets sheets,
        uint sheetId,
        string name,
        IReadOnlyList<string> headers,
        IReadOnlyList<StoredExcelCell[]> rows,
        IReadOnlyList<double> widths,
        string disclaimer)
    {
        var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        var columns = new Columns();
        // Column count comes from widths, separately from headers; each width sets column i+1.
        for (var i = 0; i < widths.Count; i++)
        {
            columns.AppendChild(Col((uint)(i + 1), widths[i]));
        }

        var banner = new Row { RowIndex = 1U };
        banner.AppendChild(Inline("A1", name + " — " + disclaimer, 4));
        sheetData.AppendChild(banner);
        var headerRow = new Row { RowIndex = 2U };
        for (var i = 0; i < headers.Count; i++)
        {
            headerRow.AppendChild(Inline(Ref(i + 1, 2U), headers[i], 1));
        }

        sheetData.AppendChild(headerRow);
        var rowIndex = 3U;
        foreach (var data in rows)
        {
            var sheetRow = new Row { RowIndex = rowIndex };
            // Every row gets exactly one cell per header: short rows are padded with empty text,
            // and extra cells are ignored.
            for (var i = 0; i < headers.Count; i++)
            {
                var cell = i < data.Length ? data[i] : TextCell(string.Empty);
                // When a number is present the text is not written.
                sheetRow.AppendChild(cell.Number is { } number
                    ? NumberCell(Ref(i + 1, rowIndex), number, 6)
                    : Inline(Ref(i + 1, rowIndex), cell.Text, 0));
            }

            sheetData.AppendChild(sheetRow);
            rowIndex++;
        }

        // Works for up to 26 headers; nine headers give 'I', so the filter reads A2:I<lastRow>.
        var lastColumn = (char)('A' + headers.Count - 1);
        var lastRow = Math.Max(2U, rowIndex - 1U);
        sheetPart.Worksheet = BuildWorksheet(columns, sheetData, $"A2:{lastColumn}{lastRow.ToString(CultureInfo.InvariantCulture)}", selected: false);
        sheets.AppendChild(new Sheet
        {
            Id = workbookPart.GetIdOfPart(sheetPart),
            SheetId = sheetId,
            Name = name
        });
    }

    /// <summary>
    /// Builds a worksheet whose children follow the order the SpreadsheetML schema requires
    /// (properties, views, format, columns, data, filter, margins, page setup); the notes drawing
    /// link appended later belongs after these.
    /// </summary>
    private static Worksheet BuildWorksheet(
        Columns columns,
        SheetData sheetData,
        string autoFilter,
        bool selected) =>
        new(
            new SheetProperties(
                new OutlineProperties { SummaryBelow = false, SummaryRight = false },
                new PageSetupProperties { FitToPage = true }),
            new SheetViews(new SheetView { TabSelected = selected, WorkbookViewId = 0, Pane = new Pane
            {
                VerticalSplit = 2, TopLeftCell = "A3", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen
            }}),
            new SheetFormatProperties { DefaultRowHeight = 15, OutlineLevelRow = 2 },
            columns,
            sheetData,
            new AutoFilter { Reference = autoFilter },
            new PageMargins { Left = .4, Right = .4, Top = .5, Bottom = .5, Header = .2, Footer = .2 },
            new PageSetup { PaperSize = 9, Orientation = OrientationValues.Landscape, FitToWidth = 1, FitToHeight = 0 });

    /// <summary>
    /// LocalSheetId is the sheet's zero-based position, not its SheetId, so these entries must
    /// follow the append order in Render.
    /// </summary>
    private static DefinedNames PrintTitles() => new(
        Title(0, "Kosztorys"), Title(1, "Narzuty"), Title(2, "Sumy"), Title(3, "Zasoby (RMS ZEST)"));

    /// <summary>
    /// The name is quoted because names such as "Zasoby (RMS ZEST)" contain spaces.
    /// </summary>
    private static DefinedName Title(uint sheetId, string name) => new(
        "'" + name + "'!$2:$2") { Name = "_xlnm.Print_Titles", LocalSheetId = sheetId };

    /// <summary>
    /// Picks the style from the cell: an edited cell uses 3, otherwise the row's base style.
    /// Numeric columns with a parsed number are written as numbers; all other cells are written as
    /// inline text.
    /// </summary>
    private static Cell WriteCell(string cellRef, StoredValueReportCell cell, int baseStyle, List<(string CellRef, string Text)> comments, bool numeric = false)
    {
        // An edited cell overrides the row style, so an edited value in a subtotal row shows the
        // edited style rather than style 5.
        var style = cell.IsEdited ? 3 : baseStyle;
        if (cell.IsEdited && cell.SourceRaw is { Length: > 0 } raw)
        {
            comments.Add((cellRef, "źródło: " + raw));
        }

        // Maps each text style to its numeric twin with the same font and fill plus the #,##0.00
        // format: 3→7, 0→6, 2→8, 5→9, anything else →6.
        return numeric && cell.Number is { } number
            ? NumberCell(cellRef, number, style == 3 ? 7 : style == 0 ? 6 : style == 2 ? 8 : style == 5 ? 9 : 6)
            : Inline(cellRef, cell.Text, style);
    }

    /// <summary>
    /// Invariant culture gives a '.' decimal separator as the file format expects, so 1234.5m is
    /// stored as "1234.5" whatever the machine's culture.
    /// </summary>
    private static Cell NumberCell(string cellRef, decimal number, int style) => new()
    {
        CellReference = cellRef,
        StyleIndex = (uint)style,
        CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture)),
        DataType = CellValues.Number
    };

    /// <summary>
    /// Inline strings avoid a shared string table. Null text becomes empty, and preserved spacing
    /// keeps leading and trailing spaces.
    /// </summary>
    private static Cell Inline(string cellRef, string text, int style) => new()
    {
        CellReference = cellRef,
        StyleIndex = (uint)style,
        DataType = CellValues.InlineString,
        InlineString = new InlineString(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
    };

    /// <summary>
    /// A simple sheet cell: a number when one is present, otherwise the text.
    /// </summary>
    private readonly record struct StoredExcelCell(string Text, decimal? Number);

    private static StoredExcelCell TextCell(string text) => new(text, null);

    /// <summary>
    /// The text is kept as the fallback when the number is null.
    /// </summary>
    private static StoredExcelCell NumberOrText(decimal? number, string text) => new(text, number);

    /// <summary>
    /// Adds a comments part with one note per collected entry and the VML drawing needed to display
    /// those notes. It then links the drawing from the worksheet, which must already be assigned.
    /// </summary>
    private static void AttachComments(WorksheetPart worksheetPart, IReadOnlyList<(string CellRef, string Text)> comments)
    {
        var commentsPart = worksheetPart.AddNewPart<WorksheetCommentsPart>();
        var list = new CommentList();
        foreach (var (cellRef, text) in comments)
        {
            list.AppendChild(new Comment
            {
                Reference = cellRef,
                AuthorId = 0U,
                CommentText = new CommentText(
                    new Run(
                        new RunProperties(new FontSize { Val = 9D }, new RunFont { Val = "Tahoma" }),
                        new Text(text) { Space = SpaceProcessingModeValues.Preserve }))
            });
        }

        // A single author entry; every note refers to it through AuthorId 0.
        commentsPart.Comments = new Comments(
            new Authors(new Author("KosztownyTajski")), list);

        // The drawing gets one shape per note, in the same order as the comment list.
        var vmlPart = worksheetPart.AddNewPart<VmlDrawingPart>();
        using (var writer = new StreamWriter(vmlPart.GetStream(FileMode.Create, FileAccess.Write)))
        {
            writer.Write(BuildVml(comments));
        }

        // Appended last so it lands after page setup, the position the schema gives the legacy
        // drawing.
        var worksheet = worksheetPart.Worksheet
            ?? throw new InvalidOperationException("brak arkusza");
        worksheet.AppendChild(new LegacyDrawing { Id = worksheetPart.GetIdOfPart(vmlPart) });
    }

    /// <summary>
    /// Writes VML markup with one hidden note shape per comment. Each shape's anchor, row and
    /// column come from parsing its cell reference.
    /// </summary>
    private static string BuildVml(IReadOnlyList<(string CellRef, string Text)> comments)
    {
        var vml = new StringBuilder();
        vml.Append("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">");
        vml.Append("<o:shapelayout v:ext=\"edit\"><o:idmap v:ext=\"edit\" data=\"1\"/></o:shapelayout>");
        vml.Append("<v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\" path=\"m,l,21600r21600,l21600,xe\"><v:stroke joinstyle=\"miter\"/><v:path gradientshapeok=\"t\" o:connecttype=\"rect\"/></v:shapetype>");
        for (var i = 0; i < comments.Count; i++)
        {
            // Shape ids count up from 1025, one per comment, so they stay unique within the
            // drawing.
            var shapeId = 1025 + i;
            var (column, row) = ParseCellRef(comments[i].CellRef);
            // The anchor lists left column, offset, top row, offset, right column, offset, bottom
            // row and offset. For H5 (column 7, row 4) it is "8, 15, 3, 2, 10, 15, 7, 16", placing
            // the box beside the cell; the top row is clamped so row 0 does not go negative.
            var anchor = string.Join(", ", new[] { column + 1, 15, Math.Max(0, row - 1), 2, column + 3, 15, row + 3, 16 }
                .Select(v => v.ToString(CultureInfo.InvariantCulture)));
            vml.Append("<v:shape id=\"_x0000_s")
                .Append(shapeId.ToString(CultureInfo.InvariantCulture))
                .Append("\" type=\"#_x0000_t202\" style=\"position:absolute;margin-left:50pt;margin-top:50pt;width:120pt;height:60pt;z-index:1;visibility:hidden\" fillcolor=\"#ffffe1\" o:insetmode=\"auto\">")
                .Append("<v:fill color2=\"#ffffe1\"/><v:shadow on=\"t\" color=\"black\" obscured=\"t\"/><v:path o:connecttype=\"none\"/><v:textbox style=\"mso-direction-alt:auto\"><div style=\"text-align:left\"></div></v:textbox>")
                .Append("<x:ClientData ObjectType=\"Note\"><x:MoveWithCells/><x:SizeWithCells/><x:Anchor>")
                .Append(anchor)
                .Append("</x:Anchor><x:Row>")
                .Append(row.ToString(CultureInfo.InvariantCulture))
                .Append("</x:Row><x:Column>")
                .Append(column.ToString(CultureInfo.InvariantCulture))
                .Append("</x:Column></x:ClientData></v:shape>");
        }

        vml.Append("</xml>");
        return vml.ToString();
    }

    /// <summary>
    /// Min equals Max, so each Column element sets the width of one column.
    /// </summary>
    private static Column Col(uint index, double width) =>
        new() { Min = index, Max = index, Width = width, CustomWidth = true };

    /// <summary>
    /// Turns a reference such as "AB12" into zero-based (27, 11). It expects uppercase letters
    /// followed by a row number.
    /// </summary>
    private static (int Column, int Row) ParseCellRef(string cellRef)
    {
        var column = 0;
        var i = 0;
        while (i < cellRef.Length && char.IsLetter(cellRef[i]))
        {
            // Base-26 letters with A=1: "AB" gives 1*26+2 = 28, and subtracting one later yields
            // 27.
            column = column * 26 + (cellRef[i] - 'A' + 1);
            i++;
        }

        // The rest after the letters must parse as an integer, and both parts are returned
        // zero-based.
        return (column - 1, int.Parse(cellRef[i..], CultureInfo.InvariantCulture) - 1);
    }

    /// <summary>
    /// One-based column and row to a reference: (13, 3) gives "M3", and (27, 3) gives "AA3".
    /// </summary>
    private static string Ref(int column, uint row)
    {
        string columnRef;
        if (column <= 26)
        {
            columnRef = ((char)('A' + column - 1)).ToString();
        }
        else
        {
            // Columns above 26 get the "A" prefix, so 28 becomes "AB"; all columns here are at
            // most 15.
            columnRef = "A" + (char)('A' + column - 27);
        }

        return columnRef + row.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the shared stylesheet, where position is meaning. The first two fills are the
    /// reserved none and gray125 entries. CellFormat 0 is the wrapped body, 1 the header, 2 element
    /// rows, 3 edited cells, 4 the unbordered banner and 5 subtotals. Formats 6–9 are right-aligned
    /// numeric twins of 0, 3, 2 and 5 using custom format 164.
    /// </summary>
    private static Stylesheet BuildStyles() =>
        new(
            new NumberingFormats(new NumberingFormat { NumberFormatId = 164U, FormatCode = "#,##0.00" }) { Count = 1 },
            new Fonts(
                new Font(new FontSize { Val = 11D }, new FontName { Val = "Calibri" }),
                new Font(new Bold(), new FontSize { Val = 11D }, new FontName { Val = "Calibri" }, new Color { Rgb = "FFFFFFFF" }),
                new Font(new Bold(), new FontSize { Val = 11D }, new FontName { Val = "Calibri" }),
                new Font(new FontSize { Val = 11D }, new FontName { Val = "Calibri" }, new Color { Rgb = "FF1F4E79" })) { Count = 4 },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FF1F4E79" }, BackgroundColor = new BackgroundColor { Indexed = 64 } }),
                new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FFD6EAF8" }, BackgroundColor = new BackgroundColor { Indexed = 64 } }),
                new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FFFFF3BF" }, BackgroundColor = new BackgroundColor { Indexed = 64 } }),
                new Fill(new PatternFill { PatternType = PatternValues.Solid, ForegroundColor = new ForegroundColor { Rgb = "FFEEF2F5" }, BackgroundColor = new BackgroundColor { Indexed = 64 } })) { Count = 6 },
            new Borders(new Border(
                    new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()),
                new Border(
                    new LeftBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFB0B0B0" } },
                    new RightBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFB0B0B0" } },
                    new TopBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFB0B0B0" } },
                    new BottomBorder { Style = BorderStyleValues.Thin, Color = new Color { Rgb = "FFB0B0B0" } },
                    new DiagonalBorder())) { Count = 2 },
            new CellStyleFormats(new CellFormat { FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 },
            new CellFormats(
                new CellFormat { FontId = 0, FillId = 0, BorderId = 1, FormatId = 0, ApplyBorder = true, Alignment = new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Center } },
                new CellFormat { FontId = 1, FillId = 2, BorderId = 1, FormatId = 0, ApplyFont = true, ApplyFill = true, ApplyBorder = true },
                new CellFormat { FontId = 2, FillId = 3, BorderId = 1, FormatId = 0, ApplyFont = true, ApplyFill = true, ApplyBorder = true },
                new CellFormat { FontId = 0, FillId = 4, BorderId = 1, FormatId = 0, ApplyFill = true, ApplyBorder = true },
                new CellFormat { FontId = 3, FillId = 0, BorderId = 0, FormatId = 0, ApplyFont = true },
                new CellFormat { FontId = 2, FillId = 5, BorderId = 1, FormatId = 0, ApplyFont = true, ApplyFill = true, ApplyBorder = true },
                new CellFormat { FontId = 0, FillId = 0, BorderId = 1, FormatId = 0, NumberFormatId = 164, ApplyNumberFormat = true, ApplyBorder = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Right } },
                new CellFormat { FontId = 0, FillId = 4, BorderId = 1, FormatId = 0, NumberFormatId = 164, ApplyNumberFormat = true, ApplyFill = true, ApplyBorder = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Right } },
                new CellFormat { FontId = 2, FillId = 3, BorderId = 1, FormatId = 0, NumberFormatId = 164, ApplyNumberFormat = true, ApplyFont = true, ApplyFill = true, ApplyBorder = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Right } },
                new CellFormat { FontId = 2, FillId = 5, BorderId = 1, FormatId = 0, NumberFormatId = 164, ApplyNumberFormat = true, ApplyFont = true, ApplyFill = true, ApplyBorder = true, Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Right } })
                { Count = 10 },
            new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 })
            { Count = 1 });
}
