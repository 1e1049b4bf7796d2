using System.Text;
using System.Text.RegularExpressions;
using Cysator.Calculation;
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Reporting;
using Cysator.Reporting.Excel;
using Cysator.Reporting.Pdf;
using Cysator.Reporting.Stored;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Cysator.Tests.Reporting;

public class ReportRenderingTests
{
    private static SourceEstimate ImportSample() => new CysatorImportScaffold().Import(TestEstimateFile.Bytes());

    private static List<string> SheetTexts(byte[] xlsx, string sheetName)
    {
        using var spreadsheet = SpreadsheetDocument.Open(new MemoryStream(xlsx), false);
        var workbook = spreadsheet.WorkbookPart!;
        var sheet = workbook.Workbook.Descendants<Sheet>().Single(s => s.Name == sheetName);
        var part = (WorksheetPart)workbook.GetPartById(sheet.Id!);
        return part.Worksheet.Descendants<Cell>().Select(c => c.InnerText).ToList();
    }

    private static int PdfPageCount(byte[] pdf) =>
        Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Type\s*/Page(?![a-z])").Count;

    [Fact]
    public void Stored_summary_takes_vat_and_gross_from_the_checksum_section()
    {
        var text = TestEstimateFile.Text + "[SUMA KONTROLNA]\r\nVAT=230,00\r\nwbr=1230,00\r\n";
        var summary = StoredValueReportComposer.ComposeSummary(new CysatorImportScaffold().Import(TestEstimateFile.Bytes(text)).ReadonlyEstimate);

        Assert.Equal((230.00m, 1230.00m), (summary.VatAmount, summary.Brutto));
    }

    [Fact]
    public void Stored_value_report_composes_and_renders_as_xlsx_and_pdf()
    {
        var source = ImportSample();
        var document = StoredValueReportComposer.Compose(new StoredValueReportRequest
        {
            Estimate = source.ReadonlyEstimate,
            Observation = source.StructuralObservation,
            Working = null,
            FileName = "proba.cysator",
            IncludeResourceDetails = true,
            PrintedAt = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero),
            ProductName = "KT Kosztorysy",
            LicenseNumber = "123-456-789",
        });

        var excel = new ExcelStoredValueReportRenderer().Render(document);
        Assert.Equal(ReportStatusBadge.NeedsReview, excel.Status);
        Assert.Contains("To nie jest raport sesji", excel.Message);
        var kosztorys = SheetTexts(excel.Content, "Kosztorys");
        Assert.Contains(TestEstimateFile.FirstPositionName, kosztorys);
        Assert.Contains("Robotnicy", kosztorys);
        Assert.Contains(kosztorys, t => t.StartsWith("Kosztorys — ", StringComparison.Ordinal));
        using (var spreadsheet = SpreadsheetDocument.Open(new MemoryStream(excel.Content), false))
        {
            // Each note is tied to the row and column of its comment's cell.
            var part = spreadsheet.WorkbookPart!.WorksheetParts.Single(p => p.WorksheetCommentsPart is not null);
            var cells = part.WorksheetCommentsPart!.Comments!.Descendants<Comment>().Select(c => c.Reference!.Value!).ToList();
            var vml = new StreamReader(part.VmlDrawingParts.Single().GetStream()).ReadToEnd();
            var notes = Regex.Matches(vml, @"<x:Row>(\d+)</x:Row><x:Column>(\d+)</x:Column>")
                .Select(m => $"{(char)('A' + int.Parse(m.Groups[2].Value))}{int.Parse(m.Groups[1].Value) + 1}");
            Assert.NotEmpty(cells);
            Assert.Equal(cells, notes);
        }

        var pdf = new PdfStoredValueReportRenderer().Render(document);
        Assert.Null(pdf.Status);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf.Content, 0, 4));
        Assert.True(pdf.PageCount >= 2);
        Assert.Equal(pdf.PageCount, PdfPageCount(pdf.Content));
        // The text is drawn with an embedded font (DejaVu Sans on Linux: fonts-dejavu-core).
        Assert.Contains("/FontName", Encoding.Latin1.GetString(pdf.Content));
    }

    [Fact]
    public void Session_report_renders_the_composed_L1_text_as_xlsx_and_pdf()
    {
        var working = WorkingEstimate.FromSource(ImportSample());
        var calculation = new L1CalculationEngine().Calculate(working, new CalculationSettings(23m));
        var text = SessionReportComposer.Compose(working, calculation, licenseNumber: "123-456-789").Text;

        var excel = new ExcelSessionReportRenderer(licenseNumber: "123-456-789").Render(working, calculation);
        Assert.True(excel.IsRendered);
        Assert.Equal(text.Split(Environment.NewLine), SheetTexts(excel.Content!, "Sesja"));
        Assert.StartsWith(ReportLicenseMark.Prefix, text);

        var pdf = new PdfSessionReportRenderer(licenseNumber: "123-456-789").Render(working, calculation);
        Assert.True(pdf.IsRendered);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf.Content!, 0, 4));
        Assert.Equal(1, PdfPageCount(pdf.Content!));
    }
}
