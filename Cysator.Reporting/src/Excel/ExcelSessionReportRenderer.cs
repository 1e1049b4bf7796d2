namespace Cysator.Reporting.Excel;

using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Cysator.Calculation;
using Cysator.Domain;

/// <summary>
/// Textual XLSX renderer for the session summary / Raport roboczy.
/// </summary>
public sealed class ExcelSessionReportRenderer : IReportRenderer
{
    private readonly IReadOnlyDictionary<int, string>? _catalogs;
    private readonly IReadOnlyDictionary<int, string>? _elements;
    private readonly string? _licenseNumber;

    /// <summary>Initializes the renderer; report text equals <see cref="SessionReportComposer"/>.</summary>
    /// <param name="catalogs">STABLE CYSATOR source id to Polish name for the WZORNIK catalog file.</param>
    /// <param name="elements">STABLE CYSATOR source id to Polish name for the WZORNIK element file.</param>
    /// <param name="licenseNumber">
    /// Decimal license number shown as the mandated provenance mark;
    /// null or non-positive shows nothing.
    /// </param>
    public ExcelSessionReportRenderer(
        IReadOnlyDictionary<int, string>? catalogs = null,
        IReadOnlyDictionary<int, string>? elements = null,
        string? licenseNumber = null)
    {
        _catalogs = catalogs;
        _elements = elements;
        _licenseNumber = licenseNumber;
    }

    /// <inheritdoc />
    public string FormatName => "Excel";

    /// <inheritdoc />
    public ReportRenderOutcome Render(WorkingEstimate working, CalculationResult calculation)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(calculation);

        // The spreadsheet uses the same composed text as the PDF, so both outputs carry identical
        // lines.
        var composition = SessionReportComposer.Compose(working, calculation, _catalogs, _elements, _licenseNumber);
        var content = WriteXlsx(composition.Text);
        return ReportRenderOutcome.RenderedFile(
            "Excel sesji jest w pamięci. Kwoty pochodzą z gotowego wyniku. To nie jest suma kosztorysu.",
            content);
    }

    private static byte[] WriteXlsx(string text)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            worksheetPart.Worksheet = new Worksheet(sheetData);
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            sheets.AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Sesja" });
            uint row = 1;
            // Each text line becomes one row in column A; row indexes start at 1 and increase with
            // no gaps, as sheet row references need.
            foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                var dataRow = new Row { RowIndex = row };
                // The reference is built with invariant culture so the cell address never picks up
                // locale-specific digits.
                var cell = new Cell { CellReference = "A" + row.ToString(CultureInfo.InvariantCulture), DataType = CellValues.InlineString };
                // Preserve keeps leading spaces and repeated spaces, which carry the report's
                // indentation.
                cell.AppendChild(new InlineString(new Text(line) { Space = SpaceProcessingModeValues.Preserve }));
                dataRow.AppendChild(cell);
                sheetData.AppendChild(dataRow);
                row++;
            }
            workbookPart.Workbook.Save();
        }
        // The stream is read only after the document is disposed, because the package is flushed
        // into the stream when it is disposed.
        return stream.ToArray();
    }
}
