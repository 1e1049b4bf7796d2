/*
 * Covers desktop workspaces that read and write local files. These are the KNR library's manual
 * norms, the own price list seeded from an estimate and extended by a CSV table, and the
 * next-quarter price list valorised from GUS BDL data served by FakeHttp. The tender
 * access-request letter and the quote workshop calculations are covered as well. Most checks load
 * a new workspace over the same path, so results must survive a save and reload. Failure cases
 * check that nothing on disk or in the document list changes.
 */
using System.Net;
using System.Text;
using Cysator.Desktop.KnrLibrary;
using Cysator.Desktop.PriceList;
using Cysator.Desktop.Tender;
using Cysator.Domain;
using Cysator.Persistence;

namespace Cysator.Tests.Jobs;

/// <summary>KNR library, own price list, access-request letter, quote workshop.</summary>
public class CatalogAndToolJobsTests
{
    // ---- KNR library ----

    [Fact]
    public void Manual_norm_is_added_edited_and_removed_in_the_library_file()
    {
        var path = Path.Combine(TestDirectory.Create(), "knr-library.json");
        var library = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        Assert.True(library.Load());
        // As KnrLibraryEditorDialog builds it from its boxes.
        Assert.True(KnrLibraryManualText.TryParseResourceLines("R;Robotnicy;r-g;0,5\nM;Zaprawa;kg;2*6", out var resources, out _));
        var manual = KnrLibraryExtractor.CreateManual("KNR 2-02 0803 03", "KNR", "2-02", "0803-03", "Wydawca", "Tynk ręczny", "m2", resources);
        // Loads the file through a fresh workspace and expects exactly one position, so each check
        // sees what was saved rather than the in-memory state.
        KnrLibraryPosition Reloaded()
        {
            var again = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
            Assert.True(again.Load());
            return Assert.Single(again.Document.Positions);
        }

        Assert.True(library.TryAddManual(manual));
        Assert.Equal([0.5m, 12m], Reloaded().Resources.Select(r => r.BaseNorm));
        // The edited copy keeps the position's id and its manual flag while its description
        // changes.
        Assert.True(library.TryReplace(manual.WithManualEdit("KNR 2-02 0803 03", "KNR", "2-02", "0803-03", "Wydawca", "Tynk ręczny poprawiony", "m2", resources)));
        var edited = Reloaded();
        Assert.Equal((manual.Id, "Tynk ręczny poprawiony", true), (edited.Id, edited.Description, edited.IsManual));
        Assert.True(library.TryRemove(manual.Id));

        var empty = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        Assert.True(empty.Load());
        Assert.Empty(empty.Document.Positions);
    }

    [Fact]
    public void Unreadable_library_file_blocks_every_write_and_stays_as_it_was()
    {
        var path = Path.Combine(TestDirectory.Create(), "knr-library.json");
        // The file is invalid JSON, so Load fails and every later write is refused, leaving the
        // file's text exactly as it was written.
        File.WriteAllText(path, "{ zepsuty");
        var library = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        var manual = KnrLibraryExtractor.CreateManual("KNR 1", "KNR", "1", "1", "W", "Opis", "m", []);

        Assert.False(library.Load());
        Assert.False(library.TryAddManual(manual));
        Assert.False(library.TryReplace(manual));
        Assert.False(library.TryRemove(manual.Id));
        Assert.Equal("{ zepsuty", File.ReadAllText(path));
    }

    // ---- Own price list: seed and table import ----

    [Fact]
    public void Price_list_is_seeded_from_an_estimate_and_extended_by_a_csv_table()
    {
        var dir = TestDirectory.Create();
        var prices = new PriceListWorkspace(new FileSystemPriceListStore(dir));
        Assert.True(prices.Load());
        var fileDate = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);
        // Seeds the price list from the test estimate, dated by its file time; a CSV table then
        // extends it.
        Assert.True(prices.SeedFromCysator([("kosztorys.cysator", TestEstimateFile.Bytes(), fileDate)]));
        // windows-1250, semicolons, a quoted price and a row without a price.
        var csv = CodePagesEncodingProvider.Instance.GetEncoding(1250)!.GetBytes(
            "Typ;Indeks;Nazwa;J.m.;Cena netto;Dostawca\r\nM;1900;Zaprawa tynkarska;kg;1,70;Hurtownia\r\n"
            + "M;;Cegła pełna;szt;\"1,20\";Skład\r\n;;Bez ceny;szt;;\r\n");

        var rows = PriceListTableFileReader.ReadCsv(csv);
        // Column roles are guessed from the header row. The header counts as row 1, so the line
        // without a price is row 4 and produces the only warning.
        var preview = PriceListTableImport.Preview(rows, PriceListTableImport.Guess(rows[0]), true, PriceObservationKind.TableImport, fileDate);
        Assert.Equal(["Wiersz 4: brak ceny."], preview.Warnings);
        Assert.True(prices.ImportTable(preview.Items));

        var reloaded = new PriceListWorkspace(new FileSystemPriceListStore(dir));
        Assert.True(reloaded.Load());
        var items = Assert.Single(reloaded.Documents).Items;
        Assert.Equal(3, items.Count);
        var zaprawa = items.Single(i => i.Index == "1900");
        // The CSV row shares index 1900 with the seeded mortar, so it joins that item as a second
        // source. The item's price is then 1,60 rather than the table's 1,70.
        Assert.Equal((1.60m, 2), (zaprawa.NetPrice, zaprawa.Sources.Count));
        // The labour item comes from the estimate alone, at 30,00.
        Assert.Equal(30.00m, items.Single(i => i.Type == "R").NetPrice);
        // The brick row has no index and is kept as a table-import item with its supplier and the
        // manual or table-import source note.
        Assert.Equal(("M", 1.20m, "Skład", "ręczne / import tabeli"), items.Where(i => i.Name == "Cegła pełna")
            .Select(i => (i.Type, i.NetPrice!.Value, i.Sources[0].Supplier!, i.Sources[0].SourceNote)).Single());
    }

    // ---- Next quarter from GUS BDL ----

    private const string Variables =
        "{\"results\":[{\"id\":101,\"name\":\"Wskaźnik cen produkcji budowlano-montażowej\"},"
        + "{\"id\":303,\"name\":\"Przeciętne wynagrodzenie w przemyśle\"},"
        + "{\"id\":202,\"name\":\"Przeciętne wynagrodzenie w budownictwie\"}]}";

    /// <summary>
    /// A two-year series holding the earlier and the current value; the current year's point also
    /// carries a last-update field.
    /// </summary>
    private static string Series(decimal previous, decimal current) =>
        $"{{\"results\":[{{\"values\":[{{\"year\":\"2025\",\"val\":\"{previous}\"}},{{\"year\":\"2026\",\"val\":\"{current}\",\"lastUpdate\":\"2026-02-01\"}}]}}]}}";

    /// <summary>
    /// Saves one approved quarter, with a labour item at 30 and a material at 1,50, as the base for
    /// the next quarter.
    /// </summary>
    private static PriceListWorkspace QuarterWithPrices(out PriceListDocument source)
    {
        var prices = new PriceListWorkspace(new FileSystemPriceListStore(TestDirectory.Create()));
        Assert.True(prices.Load());
        source = new PriceListDocument("2025-q4", 1, new PriceListQuarter(2025, 4), PriceListStatus.Approved,
            [new PriceListItem("r", "R", "999", "Robotnicy", "r-g", 30m, [], 1, null, null),
             new PriceListItem("m", "M", "1900", "Zaprawa tynkarska", "kg", 1.50m, [], 1, null, null)],
            PriceListSettings.Default, null, null, DateTimeOffset.UnixEpoch);
        Assert.True(prices.Save(source));
        return prices;
    }

    [Fact]
    public void Next_quarter_valorises_labour_by_wages_and_materials_by_the_GUS_price_index()
    {
        var prices = QuarterWithPrices(out var source);
        // The price-index variable 101 gets a series from 100 to 104. Every other series request,
        // including the wage variable's, gets 8000 to 8400.
        var gus = new FakeHttp(r => (HttpStatusCode.OK, r.RequestUri!.AbsolutePath switch
        {
            var p when p.EndsWith("/variables", StringComparison.Ordinal) => Variables,
            var p when p.EndsWith("/101", StringComparison.Ordinal) => Series(100m, 104m),
            _ => Series(8000m, 8400m),
        }));

        // Labour becomes 30 × 8400 / 8000 = 31,50 and material becomes 1,50 × 104 / 100 = 1,56.
        // The new quarter is a draft that points back to the previous document.
        Assert.True(prices.CreateNextQuarter(new HttpGusBdlTransport(gus.Client(), "klucz-gus"), useGus: true), prices.LastError);

        var next = prices.Selected!;
        Assert.Equal(("2026-Q1", PriceListStatus.Draft, "2025-q4"), (next.Quarter.Label, next.Status, next.PreviousDocumentId));
        Assert.Equal(31.50m, next.Items.Single(i => i.Type == "R").NetPrice);  // wages 8400 / 8000
        Assert.Equal(1.56m, next.Items.Single(i => i.Type == "M").NetPrice);   // index 104 / 100
        // Of the two wage variables in the list, the construction one (202) is chosen over the
        // industry one (303), and both chosen ids are stored in the settings.
        Assert.Equal((101, 202), (prices.Settings.ConstructionPriceVariableId, prices.Settings.ConstructionWageVariableId));
        Assert.Equal(2, prices.Documents.Count);
        Assert.Equal(4, gus.Requests.Count);
        // Every call goes to the BDL API with the client key in X-ClientId, and the wage data is
        // requested for the previous and the current year.
        Assert.All(gus.Requests, r => Assert.StartsWith("GET https://bdl.stat.gov.pl/api/v1/", r));
        Assert.Contains(gus.Requests, r => r.Contains("data/by-variable/202?") && r.Contains("from=2025") && r.Contains("to=2026"));
        Assert.All(gus.Messages, m => Assert.Equal("klucz-gus", Assert.Single(m.Headers.GetValues("X-ClientId"))));
    }

    [Theory]
    [InlineData("refused", "GUS BDL: ")]
    [InlineData("no-variable", "GUS BDL: nie znaleziono zmiennej")]
    [InlineData("empty-series", "GUS BDL: szereg pusty")]
    public void Next_quarter_is_not_made_when_GUS_gives_no_usable_data(string answer, string error)
    {
        var prices = QuarterWithPrices(out var source);
        // Three failure modes are covered: a forbidden answer, a variable list without the needed
        // variables, and variables that are found but have an empty series. No client key is given
        // here.
        var gus = new FakeHttp(r => answer switch
        {
            "refused" => (HttpStatusCode.Forbidden, "{}"),
            "no-variable" => (HttpStatusCode.OK, "{\"results\":[{\"id\":1,\"name\":\"Ludność\"}]}"),
            _ => (HttpStatusCode.OK, r.RequestUri!.AbsolutePath.EndsWith("/variables", StringComparison.Ordinal) ? Variables : "{\"results\":[]}"),
        });

        Assert.False(prices.CreateNextQuarter(new HttpGusBdlTransport(gus.Client(), null), useGus: true));

        Assert.StartsWith(error, prices.LastError);
        // After the failed run, the original document is still the only one.
        Assert.Same(source, Assert.Single(prices.Documents));
    }

    // ---- Access-request letter ----

    [Fact]
    public void Access_request_letter_names_the_buyer_and_notice_and_is_not_saved()
    {
        var dir = TestDirectory.Create();
        var tenders = new TenderWorkspace(new FileSystemTenderSourceStore(dir));

        // The letter is built as plain text and kept in LastLetter; the directory stays empty, so
        // nothing is written to disk.
        var letter = tenders.GenerateLetter("Gmina Łódź", "2026/BZP 00012345", null);

        Assert.StartsWith("Do: Gmina Łódź\nDotyczy: udostępnienie kosztorysów ofertowych — 2026/BZP 00012345 (ogłoszenie 2026/BZP 00012345)\n", letter);
        Assert.Contains("art. 18 oraz art. 74", letter);
        Assert.EndsWith("Nie zostało wysłane.", letter);
        Assert.Equal(letter, tenders.LastLetter);
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }

    // ---- Quote workshop: what QuoteWorkshopWindow calls ----

    [Fact]
    public void Workshop_count_gives_the_report_values_for_the_window_defaults()
    {
        // A 100, B 80, 40 % done, 8 h, trench 10 × 2 × 1,5, waste 5 %, 20 years.
        var variants = QuoteWorkshop.Variants(100m, 80m);
        // Two variants are composed into one plan. Each line's name is prefixed with its variant
        // letter, and the total is 100 + 80 = 180.
        var plan = QuoteWorkshop.Compose([("A", [new PrzedmiarBillLine("wariant", "kpl", 1m, 100m)]), ("B", [new PrzedmiarBillLine("wariant", "kpl", 1m, 80m)])]);
        var task = Assert.Single(QuoteWorkshop.Schedule([("robota", 8m)]));

        Assert.Equal([("Wariant A", 100m), ("Wariant B", 80m)], variants.Select(v => (v.Name, v.Netto)));
        // The expected values are the difference 100 − 80 = 20 and the ratio 100 / 80 = 1,25.
        Assert.Equal((20.00m, 1.25m), QuoteWorkshop.Compare(100m, 80m));
        Assert.Equal((180.00m, "A: wariant"), (plan.Total, plan.Lines[0].Name));
        // Settling 40 % of 1 × 100 gives 40. The trench volume is 10 × 2 × 1,5 = 30, and 5 % waste
        // on 100 is 5.
        Assert.Equal(40.00m, Assert.Single(QuoteWorkshop.Settle([("pozycja", 1m, 100m, 40m)])).DoneValue);
        Assert.Equal((0m, 8m), (task.StartHour, task.EndHour));
        Assert.Equal(30.000m, QuoteWorkshop.ExcavationVolume(10m, 2m, 1.5m));
        Assert.Equal(5.00m, QuoteWorkshop.WasteValue(100m, 5m));
        Assert.Equal(1700.00m, QuoteWorkshop.LifeCycle(100m, 80m, 20, 0m));
        // RememberChange, given an empty history, returns a single entry that ends with the given
        // text.
        Assert.EndsWith(" policzono warsztat", Assert.Single(QuoteWorkshop.RememberChange([], "policzono warsztat")));
    }

    [Fact]
    public void Workshop_takeoff_reads_ifc_quantities_and_sums_dxf_lines()
    {
        // The quantity with a negative length is not among those read back; only the area and the
        // volume are.
        var ifc = "#10=IFCQUANTITYAREA('NetSideArea',$,$,24.5);\n#11=IFCQUANTITYVOLUME('NetVolume',$,$,3.2);\n#12=IFCQUANTITYLENGTH('Length',$,$,-2.0);\n";
        // Two LINE entities, (0,0)→(3,4) with length 5 and (1,1)→(7,9) with length 10, sum to 15.
        // The CIRCLE between them is not counted.
        var dxf = "  0\nLINE\n 10\n0\n 20\n0\n 11\n3\n 21\n4\n  0\nCIRCLE\n 10\n0\n 20\n0\n 11\n9\n 21\n9\n  0\nLINE\n 10\n1\n 20\n1\n 11\n7\n 21\n9\n  0\nEOF\n";

        Assert.Equal([("AREA", "NetSideArea", 24.5m), ("VOLUME", "NetVolume", 3.2m)], QuoteWorkshop.ReadIfc(ifc).Select(i => (i.Kind, i.Name, i.Value)));
        Assert.Equal(15.000m, QuoteWorkshop.DxfLineLength(dxf));
    }
}
