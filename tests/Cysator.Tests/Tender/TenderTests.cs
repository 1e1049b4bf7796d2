/*
 * Covers the tender tooling. It reads priced rows out of PDF, CSV and XLSX attachments and
 * auto-approves extracted prices near a group median. It also reads a bill of quantities from a
 * ruled PDF and quotes it into an estimate file that imports again. Input documents are built in
 * memory with PdfPig's writer and the Open XML SDK, so text positions and cell types stay under
 * the test's control. The search tests replace each network access with scripted transports and a
 * workspace in a temporary directory. They then check which URLs were fetched, which links went to
 * manual handling, and how a 429 answer ends a run.
 */
using System.Text;
using Cysator.Desktop.Tender;
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Cysator.Tests.Tender;

public class TenderDocumentTests
{
    /// <summary>
    /// A fixed document record given to the extractor as the origin of the extracted rows.
    /// </summary>
    private static readonly TenderDocumentRecord Record = new("d1", 1, "https://bip.gmina.pl/k.pdf", "BZP 1", null, "Gmina",
        null, null, null, DateTimeOffset.UtcNow, "ab12", "zestawienie.pdf");

    /// <summary>A PDF with text at positions; each row is a list of (x, text), rows go down the page by 20 pt.</summary>
    internal static byte[] Pdf(double[]? rules, params (double X, string Text)[][] rows)
    {
        // Text is 9 pt Helvetica and row i sits at y = 760 − 20·i, so the third row is at 720.
        // Rules are vertical lines from y 520 to 740 at each given x, crossing the table rows.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (var i = 0; i < rows.Length; i++)
            foreach (var (x, text) in rows[i])
                page.AddText(text, 9, new PdfPoint(x, 760 - 20 * i), font);
        // Without rules the page holds text only, and the extractor must split the columns from
        // the x positions alone.
        foreach (var x in rules ?? [])
            page.DrawLine(new PdfPoint(x, 520), new PdfPoint(x, 740));
        return builder.Build();
    }

    private static byte[] Xlsx(params string[][] rows)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            var strings = workbook.AddNewPart<SharedStringTablePart>();
            strings.SharedStringTable = new SharedStringTable();
            var sheet = workbook.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            // Text that parses as an invariant decimal becomes a numeric cell, so "1900" and "1.5"
            // are numbers; everything else goes through the shared string table.
            foreach (var row in rows)
                data.Append(new Row(row.Select(value => decimal.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? new Cell { CellValue = new CellValue(value) }
                    : new Cell { DataType = CellValues.SharedString, CellValue = new CellValue(AddShared(strings, value)) })));
            sheet.Worksheet = new Worksheet(data);
            workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Ceny" }));
        }

        // The stream is read only after the using block, because the SDK writes the package into
        // it when the document is disposed.
        return stream.ToArray();
    }

    private static string AddShared(SharedStringTablePart part, string text)
    {
        part.SharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
        // Returns the new item's zero-based index, the count after appending minus one, as text,
        // since a shared-string cell holds that index as its value.
        return (part.SharedStringTable.ChildElements.Count - 1).ToString();
    }

    [Theory]
    [InlineData("zestawienie.pdf")]
    [InlineData("zestawienie-wartosci.pdf")]
    [InlineData("ceny.csv")]
    [InlineData("ceny.xlsx")]
    public void Extractor_takes_priced_rows_from_a_pdf_listing_a_csv_and_a_workbook(string fileName)
    {
        // Needed for code page 1250, which .NET does not provide without this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var bytes = Path.GetExtension(fileName) switch
        {
            ".pdf" when fileName == "zestawienie.pdf" => Pdf(null,
                [(50, "Zestawienie materialow")],
                [(50, "Lp."), (80, "Indeks"), (150, "Nazwa"), (350, "j.m."), (420, "Cena")],
                [(50, "1"), (80, "1900"), (150, "Zaprawa tynkarska"), (350, "kg"), (420, "1,50")]),
            // With quantity and value columns the price is still read from the price column.
            ".pdf" => Pdf(null,
                [(50, "Zestawienie materialow")],
                [(50, "Lp."), (80, "Indeks"), (150, "Nazwa"), (300, "j.m."), (350, "Ilosc"), (420, "Cena"), (480, "Wartosc")],
                [(50, "1"), (80, "1900"), (150, "Zaprawa tynkarska"), (300, "kg"), (350, "40,00"), (420, "1,50"), (480, "60,00")]),
            // windows-1250, quoted field with the separator inside.
            ".csv" => CodePagesEncodingProvider.Instance.GetEncoding(1250)!.GetBytes("Typ;Indeks;Nazwa;j.m.;Cena netto\r\nM;1900;\"Zaprawa tynkarska\";kg;1,50\r\nM;1901;\"Cegła; pełna\";szt;2,10\r\n"),
            _ => Xlsx(["Typ", "Indeks", "Nazwa", "j.m.", "Cena netto"], ["M", "1900", "Zaprawa tynkarska", "kg", "1.5"]),
        };

        var result = TenderDocumentExtractor.Extract(bytes, fileName, Record, new CysatorImportScaffold());

        Assert.Null(result.FailureReason);
        var row = Assert.Single(result.Rows, r => r.Name == "Zaprawa tynkarska");
        // All four formats must agree on type M, index 1900, unit kg and price 1,50, whether the
        // source held the text "1,50" or the number 1.5.
        Assert.Equal(("M", "1900", "kg", 1.50m), (row.Type, row.Index, row.Unit, row.Price));
        if (fileName.EndsWith(".csv"))
            Assert.Contains(result.Rows, r => r.Name == "Cegła; pełna" && r.Price == 2.10m);
    }

    [Fact]
    public void Auto_approve_takes_rows_near_the_median_of_two_documents_and_sends_an_outlier_to_review()
    {
        static TenderDocumentRecord Doc(string sha, string notice) => new("d-" + sha, 1, "https://bip.gmina.pl/" + sha + ".pdf", notice,
            null, "Gmina", null, null, null, DateTimeOffset.UtcNow, sha, sha + ".pdf");
        static TenderExtractedRow Row(TenderDocumentRecord document, decimal price) =>
            new("M", "1900", "Zaprawa tynkarska", "kg", price, 1m, document, "1900 Zaprawa tynkarska kg");
        var (first, second) = (Doc("aa11", "BZP 1"), Doc("bb22", "BZP 2"));
        var item = new PriceListItem("m-1900", "M", "1900", "Zaprawa tynkarska", "kg", 1.50m, [], 0, null, null);

        // The outlier comes from the same document as an accepted row.
        var decision = TenderAutoApprove.Decide([Row(first, 1.50m), Row(second, 1.55m), Row(first, 4.50m)], [item]);

        Assert.Equal([1.50m, 1.55m], decision.AutoApproved.Select(r => r.Price));
        Assert.Equal((4.50m, "odstająca od mediany grupy"), (Assert.Single(decision.Review).Row.Price, decision.Review[0].Reason));
    }

    [Fact]
    public void Bill_reader_takes_numbered_positions_with_continued_descriptions_from_a_ruled_pdf()
    {
        // Each text x sits just right of one rule (text at 40 inside 35–60, 160 inside 150–390),
        // so every cell falls inside a single column.
        var pdf = Pdf([35, 60, 150, 390, 450, 520],
            [(40, "Przedmiar robot")],
            [(40, "Lp."), (70, "Podstawa"), (160, "Opis"), (400, "j.m."), (460, "Ilosc")],
            [(40, "1"), (70, "KNR 2-02"), (160, "Tynk cementowo-wapienny"), (400, "m2"), (460, "20,00")],
            [(70, "0803-03"), (160, "scian wewnetrznych")],
            [(40, "2"), (160, "Malowanie scian farba"), (400, "m2")],
            [(160, "4*5+15,5"), (460, "35,50")],
            [(40, "3"), (160, "Pozycja bez ilosci"), (400, "szt")]);

        var lines = PrzedmiarBillReader.Read(TenderPdfPigReader.ReadLayout(pdf)).ToList();

        // The third position has no quantity and is dropped, leaving two lines.
        Assert.Equal(2, lines.Count);
        // A row without a number continues the position above it: its description joins the name
        // and its basis text joins the basis code, each with a space.
        Assert.Equal(("Tynk cementowo-wapienny scian wewnetrznych", "m2", 20m, "KNR 2-02 0803-03"),
            (lines[0].Name, lines[0].Unit, lines[0].Quantity, lines[0].BasisCode));
        // The second position's quantity arrives on the next row beside the measurement text
        // 4*5+15,5, which does not join the name.
        Assert.Equal(("Malowanie scian farba", 35.5m), (lines[1].Name, lines[1].Quantity));
    }

    [Fact]
    public async Task Batch_quote_turns_a_pdf_bill_into_an_estimate_file_that_imports()
    {
        var pdf = Pdf(null,
            [(40, "Lp."), (160, "Opis"), (400, "j.m."), (460, "Ilosc")],
            [(40, "1"), (160, "Xyzzy qwerty testowe"), (400, "m2"), (460, "12,00")]);
        var library = new LearnedQuoteLibrary();
        // The library knows this exact description in m2 at 20. The bill's 12 m2 gives 12 × 20 =
        // 240 netto and, at 8% VAT, 259,20 brutto.
        library.Remember("Xyzzy qwerty testowe", "m2", 20m, "ai");

        var unknown = Pdf(null,
            [(40, "Lp."), (160, "Opis"), (400, "j.m."), (460, "Ilosc")],
            [(40, "1"), (160, "Pozycja spoza biblioteki"), (400, "szt"), (460, "3,00")]);

        // The search for the unknown line times out; only that file fails.
        var report = await PrzedmiarBatchQuote.RunAsync([new("slow.pdf", unknown), new("bill.pdf", pdf)], library, null!, 5, CancellationToken.None,
            vatPercent: 8m, kpPercent: 0m, zPercent: 0m, askHit: (_, _, _) => throw new TaskCanceledException("timeout"), mode: QuoteCalcMode.Uproszczona);

        // Files come back in input order. The timed-out file has no estimate bytes, while the
        // other file still completes.
        Assert.Equal(["slow.pdf", "bill.pdf"], report.Files.Select(f => f.Name));
        Assert.Null(report.Files[0].Cysator);
        var file = report.Files[1];
        Assert.Equal((1, 1, 240m, 259.2m), (file.Positions, file.Priced, file.Netto, file.Brutto));
        // The quote's estimate bytes must import with the standard importer and keep the position
        // name.
        var position = Assert.Single(new CysatorImportScaffold().Import(file.Cysator!).ReadonlyEstimate.Elements[0].Positions);
        Assert.Equal("Xyzzy qwerty testowe", position.Name);
    }
}

public class TenderSearchTests
{
    /// <summary>
    /// Three BZP notices. The first is a construction notice in PL14 whose HTML body links two CSV
    /// files on one host (one under /private/) and a search page holding the ocid. The second has a
    /// CPV outside 45 and the third is in PL02.
    /// </summary>
    private const string Bzp = """
        [{"noticeNumber":"2026/BZP 00000001/01","tenderId":"ocds-148610-aaa","orderObject":"Remont szkoły","organizationName":"Gmina Wola",
          "organizationProvince":"PL14","cpvCode":"45453000-7 (Roboty remontowe)","publicationDate":"2026-03-02T10:00:00",
          "htmlBody":"<a href=\"https://bip.wola.pl/docs/kosztorys.csv\">kosztorys</a> <a href=\"https://bip.wola.pl/private/kosztorys2.csv\">x</a> https://ezamowienia.gov.pl/mp-client/search/list/ocds-148610-aaa"},
         {"noticeNumber":"2026/BZP 00000002/01","orderObject":"Projekt","organizationName":"Gmina Wola","organizationProvince":"PL14","cpvCode":"71320000-7"},
         {"noticeNumber":"2026/BZP 00000003/01","orderObject":"Droga","organizationName":"Gmina Zdrój","organizationProvince":"PL02","cpvCode":"45233142-6"}]
        """;

    /// <summary>
    /// One TED notice with English and Polish titles in region PL911, which the filter maps to
    /// mazowieckie.
    /// </summary>
    private const string Ted = """{"notices":[{"ND":"12345-2026","PD":"2026-03-02+01:00","TI":{"eng":"Poland-Warsaw: works","pol":"Polska-Warszawa: Roboty"},"CY":["POL"],"OL":"POL","RC":["PL911"]}],"totalNoticeCount":1}""";

    private static TenderSearchQuery Query(params string[] voivodeships) =>
        new(voivodeships, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow, "45");

    [Fact]
    public void Catalog_parses_bzp_and_ted_and_keeps_construction_in_the_asked_voivodeships()
    {
        var bzp = TenderNoticeCatalog.ParseBzp(Bzp);
        var kept = TenderNoticeCatalog.FilterConstruction(bzp.Concat(TenderNoticeCatalog.ParseTed(Ted)), Query("mazowieckie")).ToList();

        // Only the BZP construction notice from PL14 and the TED notice remain, in input order,
        // and the TED title is taken from its Polish text.
        Assert.Equal(["2026/BZP 00000001/01", "12345-2026"], kept.Select(n => n.NoticeId));
        var first = kept[0];
        Assert.Equal(("Gmina Wola", "mazowieckie", "45453000-7", "Remont szkoły"), (first.Buyer, first.Voivodeship, first.Cpv, first.Title));
        // Three attachments: both CSV links and the search link, before any robots.txt check.
        Assert.Equal(3, first.Attachments.Count);
        // With no explicit id, the ocid is read from the search link among the attachments.
        Assert.Equal("ocds-148610-aaa", TenderNoticeCatalog.ResolveOcid(null, first.Attachments, null));
        Assert.Equal(("Polska-Warszawa: Roboty", "mazowieckie"), (kept[1].Title, kept[1].Voivodeship));
        Assert.Empty(TenderNoticeCatalog.ParseBzp("<html>błąd</html>"));
        // The description counts the array entries of the sample.
        Assert.StartsWith("BZP próbka: tablica 3", TenderNoticeCatalog.DescribeBzpSample(Bzp));
        // "śląskie" does not take in dolnośląskie (PL02).
        Assert.Empty(TenderNoticeCatalog.FilterConstruction(bzp, Query("śląskie")));
    }

    private sealed class Search : ITenderSearchTransport
    {
        private int _calls;
        /// <summary>
        /// Only the first BZP request gets the sample; later requests get an empty array.
        /// </summary>
        public TenderHttpResult GetBzp(IReadOnlyDictionary<string, string> query) => TenderHttpResult.OkText(_calls++ == 0 ? Bzp : "[]");
        public TenderHttpResult PostTed(string jsonBody) => TenderHttpResult.OkText(Ted);
    }

    private sealed class Download : ITenderDownloadTransport
    {
        public List<Uri> Asked { get; } = [];
        /// <summary>
        /// Records each requested URI and answers every one with the same one-row CSV.
        /// </summary>
        public TenderHttpResult GetBytes(Uri uri)
        {
            Asked.Add(uri);
            return TenderHttpResult.OkBytes(Encoding.UTF8.GetBytes("Typ;Indeks;Nazwa;j.m.;Cena netto\nM;1900;Zaprawa tynkarska;kg;1,50\n"), "text/csv");
        }
    }

    /// <summary>
    /// By default disallows everything under /private/ for every user agent.
    /// </summary>
    private sealed class Robots(string text = "User-agent: *\nDisallow: /private/\n") : IRobotsTxtTransport
    {
        public List<Uri> Asked { get; } = [];
        public TenderHttpResult GetText(Uri robotsTxtUri)
        {
            Asked.Add(robotsTxtUri);
            return TenderHttpResult.OkText(text);
        }
    }

    private sealed class Documents(TenderDocumentListResult list) : ITenderDocumentSource
    {
        public TenderEzamowieniaConfig TryLoadConfig() => TenderEzamowieniaConfig.Known;
        public TenderDocumentListResult ListDocuments(string ocid) => list;
        /// <summary>
        /// Downloads through the document list always fail, so any fetched file must come from a
        /// direct link.
        /// </summary>
        public TenderHttpResult Download(string ocid, string documentId) => TenderHttpResult.Failed("nie ma");
    }

    private static TenderWorkspace Workspace()
    {
        var workspace = new TenderWorkspace(new FileSystemTenderSourceStore(Directory.CreateTempSubdirectory("tender").FullName));
        // One voivodeship and a one-day lookback, which matches the sample notices.
        workspace.SaveSettings(new TenderSettings(["mazowieckie"], false, null, PriceListQuarter.FromDate(DateTimeOffset.UtcNow), lookbackDays: 1));
        return workspace;
    }

    [Theory]
    [InlineData("User-agent: *\nDisallow: /private/\n")]
    // Consecutive User-agent lines share one group of rules.
    [InlineData("User-agent: KosztownyTajski\nUser-agent: innybot\nDisallow: /private/\n")]
    public void Run_finds_notices_downloads_what_robots_allow_and_queues_review(string robotsTxt)
    {
        var workspace = Workspace();
        var download = new Download();
        var robots = new Robots(robotsTxt);

        Assert.True(workspace.RunNow(new Search(), download, robots, DateTimeOffset.UtcNow,
            documents: new Documents(TenderDocumentListResult.Ok([]))));

        // Only the allowed CSV is downloaded, and robots.txt is read once for the host both links
        // share.
        Assert.Equal(new Uri("https://bip.wola.pl/docs/kosztorys.csv"), Assert.Single(download.Asked));
        Assert.Equal(new Uri("https://bip.wola.pl/robots.txt"), Assert.Single(robots.Asked));
        // The disallowed link is queued for manual handling with a reason naming robots.txt; with
        // the second robots text, the Disallow after two User-agent lines still blocks it.
        Assert.Contains(workspace.Manual, m => m.Url.EndsWith("/private/kosztorys2.csv") && m.Reason.Contains("robots.txt"));
        var fetched = Assert.Single(workspace.Fetched);
        Assert.Equal(("kosztorys.csv", "Kosztorys", 1), (fetched.FileName, fetched.KindLabel, fetched.PriceCount));
        // The downloaded CSV yields one price, which lands in the review queue.
        Assert.Equal("Zaprawa tynkarska", Assert.Single(workspace.Review).Row.Name);
        // Two notices are counted: the BZP one kept by the filter and the TED one.
        Assert.Equal(2, workspace.Runs[0].Notices);
        Assert.Null(workspace.LastError);
    }

    [Fact]
    public void Run_stops_when_the_document_list_answers_429()
    {
        var workspace = Workspace();
        var download = new Download();

        workspace.RunNow(new Search(), download, new Robots(), DateTimeOffset.UtcNow,
            documents: new Documents(TenderDocumentListResult.Failed("HTTP 429 — za dużo zapytań", 429)));

        // The 429 from the document list ends the run before even the direct CSV link is
        // downloaded. The run is still recorded once, with the backoff message as the last error.
        Assert.Empty(download.Asked);
        Assert.Empty(workspace.Fetched);
        Assert.Equal("HTTP 429 — przerwano przebieg (backoff).", workspace.LastError);
        Assert.Single(workspace.Runs);
    }
}
