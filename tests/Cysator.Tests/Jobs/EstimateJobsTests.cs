/*
 * Runs the desktop jobs end to end, each test against its own temporary store. A test opens the
 * sample into an ImportViewerSession and DocumentWorkspace, fills resource prices from an own
 * catalogue and a research callback, and recalculates with L1 and L2 through
 * SessionCalculationPresenter. Other tests save and reopen a document, or render the stored-value
 * workbook. Opening runs import, then document release, then working-copy bootstrap, and every
 * later step reads the session.Source and session.Working this leaves behind. The save test points
 * two workspaces at one directory so the writer lock between two windows can be exercised.
 */
using Cysator.Calculation;
using Cysator.Desktop.Documents;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.PriceList;
using Cysator.Domain;
using Cysator.Persistence;
using Cysator.Reporting.Stored;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Cysator.Tests.Jobs;

/// <summary>Catalogue fill, recalculation, save and reopen, and the stored-value Excel through the session, presenters and workspaces MainWindow calls.</summary>
public class EstimateJobsTests
{
    /// <summary>Opens the sample the way RunOpenFileAsync does: import, release the document, make the working copy.</summary>
    private static ImportViewerSession OpenInto(DocumentWorkspace documents, ImportViewerSession session, string? text = null)
    {
        // BeginLoading comes before CurrentGeneration is read, so the import completes against the
        // generation of this load.
        session.BeginLoading();
        Assert.True(CysatorImportSessionReplace.TryCompleteImportThenReleaseDocument(
            session, documents, TestEstimateFile.Bytes(text), "/tmp/kosztorys.cysator", session.CurrentGeneration).Succeeded);
        // Without this step session.Working stays null, which is the state the refused-save test
        // depends on.
        Assert.True(CysatorImportWorkingBootstrap.TryEnsureWorking(session, documents).Succeeded);
        return session;
    }

    private static ImportViewerSession Open(string? text = null)
    {
        var session = new ImportViewerSession();
        // Each call gets its own directory, so documents from other tests never show up in
        // ListSummaries or hold a lock.
        return OpenInto(new DocumentWorkspace(session, new FileSystemEstimateDocumentStore(Path.Combine(TestDirectory.Create(), "documents"))), session, text);
    }

    // ---- Own catalogue fill and research of what is missing ----

    private static RmsPriceDraft Offers(params (decimal Price, string Url)[] lines) =>
        new(lines.Select(l => new RmsDraftLine(RmsDraftKind.R, "Robotnicy", "r-g", l.Price, l.Url, "Oferta")).ToArray(), 0, "");

    [Fact]
    public async Task Catalogue_fill_prices_the_covered_resource_and_researches_the_other_into_the_draft()
    {
        var session = Open();
        var dir = TestDirectory.Create();
        var priceList = new PriceListWorkspace(new FileSystemPriceListStore(dir));
        Assert.True(priceList.Load());
        // The catalogue covers only the mortar, at 1,60 against the file's 1,50. The labour
        // resource is not in it and is the one left for research.
        PriceListItem[] catalog = [new("m1", "M", "1900", "Zaprawa tynkarska", "kg", 1.60m, [], 1, 1.60m, 1.60m)];
        var asked = new List<string>();

        var result = await OwnCatalogAutoFill.RunAsync(
            session.Source!.ReadonlyEstimate.ResourceDictionary, catalog, priceList.Selected,
            (type, name, unit, _) =>
            {
                // The callback records every query it gets and always answers with two labour
                // offers, 34 and 36.
                asked.Add($"{type} {name} {unit}");
                return Task.FromResult(Offers((34m, "https://sklep.example/a"), (36m, "https://hurtownia.example/b")));
            },
            () => priceList.CreateEmpty(new PriceListQuarter(2026, 2)), DateTimeOffset.UtcNow, CancellationToken.None);
        // The draft the fill returns is written through the workspace. The factory passed above
        // gives the fill a new empty own price list to start that draft from.
        Assert.True(priceList.Save(result.UpdatedDraft!));

        // Only the uncovered resource is researched; the catalogue hit never reaches the callback.
        Assert.Equal(["R Robotnicy r-g"], asked);
        var quote = Assert.Single(result.FromCatalog);
        Assert.Equal(("M", 1.60m, 1.50m), (quote.Type, quote.CatalogNetPrice, quote.FilePrice));
        var robotnicy = session.Source.ReadonlyEstimate.ResourceDictionary[0].SectionIndex;
        var hit = Assert.Single(result.FromOffers);
        // The taken offer price is 35, between the answers 34 and 36. It is tied to the labour
        // resource by the SectionIndex of the first resource-dictionary entry.
        Assert.Equal((robotnicy, 35m), (hit.SectionIndex, hit.Price));
        // Both raw offers stay pending, in the order the callback returned them.
        Assert.Equal([34m, 36m], result.Pending.Select(p => p.NetPrice));
        Assert.All(result.Pending, p => Assert.Equal(robotnicy, p.SectionIndex));
        Assert.Empty(result.StillMissing);
        Assert.Equal(OwnCatalogAutoFill.LegalNote, result.Note);
        // The offers land in a new own price-list draft on disk.
        var reloaded = new PriceListWorkspace(new FileSystemPriceListStore(dir));
        Assert.True(reloaded.Load());
        var draft = Assert.Single(reloaded.Documents);
        Assert.Equal(PriceListStatus.Draft, draft.Status);
        Assert.Contains(draft.Items, i => i.Type == "R" && i.Name == "Robotnicy" && i.NetPrice == 35m);
    }

    [Theory]
    [InlineData("no-session", 0, 0, "zaloguj się na licencję KT", 1, "Brak sesji licencji")]
    [InlineData("search-fails", 0, 1, "brak publicznej oferty", 1, "Część wyszukiwań nie doszła")]
    [InlineData("search-times-out", 0, 1, "brak publicznej oferty", 1, "Część wyszukiwań nie doszła")]
    [InlineData("nothing-found", 6, 5, "limit 5 wyszukiwań na otwarcie", 2, null)]
    public async Task Catalogue_fill_lists_what_stays_missing_and_why(
        string research, int extraMaterials, int searches, string reason, int withReason, string? noteAddition)
    {
        // Appends extraMaterials M resources in sections 3 and up, each priced 1,00 and absent
        // from the catalogue, so each one needs research.
        var extra = string.Concat(Enumerable.Range(1, extraMaterials)
            .Select(i => $"[RMS ZEST {i + 2}]\r\nty=M\r\nna=Materiał {i}\r\nid={i}\r\njm=szt\r\nce=1,00\r\n"));
        var session = Open(text: TestEstimateFile.Text.Replace("[NARZUTY 1]", extra + "[NARZUTY 1]"));
        var calls = 0;
        // Each research mode counts its calls. A null callback stands for no licence session; the
        // others throw a network error, throw a cancellation, or return an empty draft.
        Func<string, string, string, CancellationToken, Task<RmsPriceDraft>>? search = research switch
        {
            "no-session" => null,
            "search-fails" => (_, _, _, _) => { calls++; throw new HttpRequestException("offline"); },
            "search-times-out" => (_, _, _, _) => { calls++; throw new TaskCanceledException("timeout"); },
            _ => (_, _, _, _) => { calls++; return Task.FromResult(RmsPriceDraft.Empty("brak")); },
        };
        // Its last two prices are null, yet the item still covers the mortar. The missing list is
        // therefore the labour resource plus every added material.
        PriceListItem[] catalog = [new("m1", "M", "1900", "Zaprawa tynkarska", "kg", 1.60m, [], 1, null, null)];

        var result = await OwnCatalogAutoFill.RunAsync(session.Source!.ReadonlyEstimate.ResourceDictionary, catalog, null,
            search, null, DateTimeOffset.UtcNow, CancellationToken.None);

        // In the nothing-found case 1 + 6 = 7 resources stay missing, only 5 are searched, and the
        // 2 left over carry the search-limit reason. In the single-call cases the one missing
        // resource carries the no-public-offer reason instead.
        Assert.Equal(searches, calls);
        Assert.Equal(1 + extraMaterials, result.StillMissing.Count);
        Assert.Equal(withReason, result.StillMissing.Count(m => m.EndsWith(reason, StringComparison.Ordinal)));
        Assert.Empty(result.FromOffers);
        Assert.Null(result.UpdatedDraft);
        // An absent session or a failed search adds its own text to the note; an empty answer
        // leaves the plain legal note.
        if (noteAddition is null) Assert.Equal(OwnCatalogAutoFill.LegalNote, result.Note);
        else Assert.Contains(noteAddition, result.Note);
    }

    // ---- Recalculation, L1 and L2 with resource price and norm overrides ----

    [Fact]
    public void Recalculation_L1_presents_netto_and_vat_and_refuses_an_unreadable_rate()
    {
        var working = Open().Working!;

        var view = SessionCalculationPresenter.Present(working, "23");
        // A percent sign makes the rate text unreadable, so this second view has no result.
        var refused = SessionCalculationPresenter.Present(working, "23%");

        Assert.Equal((1000.00m, 230.00m), (view.Result.Netto, view.Result.VatAmount));
        Assert.Contains(view.Lines, l => l.Summary.Contains(TestEstimateFile.FirstPositionName));
        Assert.Null(refused.Result);
        Assert.Contains("Nic nie zostało policzone", refused.Status);
        // The refused view must not show the netto 1 000 in any line summary.
        Assert.All(refused.Lines, l => Assert.DoesNotContain("1 000", l.Summary));
    }

    [Theory]
    [InlineData(null, null, false, 888.00)]  // file prices: R 0,5×30 + M 12×1,50 = 33; Kp 9; Z 2,40 → 44,40 × 20
    [InlineData(40.0, null, false, 1064.00)] // R at 40: 20 + 18; Kp 12; Z 3,20 → 53,20 × 20
    [InlineData(null, 1.0, false, 1416.00)]  // norm 1,0: 30 + 18; Kp 18; Z 4,80 → 70,80 × 20
    [InlineData(40.0, 1.0, false, 1768.00)]
    [InlineData(40.0, null, true, 1064.00)]  // R at 40 from the own price list used in L2
    public void L2_result_follows_resource_price_and_norm_overrides(double? labourPrice, double? norm, bool fromPriceList, double firstLine)
    {
        var session = Open();
        var estimate = session.Source!.ReadonlyEstimate;
        var labour = estimate.ResourceDictionary[0];
        // As RefreshL2EditBoards/ReadZestOverrides: every file price, then the price list, then the user's edit.
        var zest = estimate.ResourceDictionary.ToDictionary(e => e.SectionIndex, e => e.CatalogPrice.Value!.Value);
        if (fromPriceList)
        {
            var list = new PriceListDocument("l2", 1, new PriceListQuarter(2026, 1), PriceListStatus.Approved,
                [new PriceListItem("r1", "R", "999", "Robotnicy", "r-g", (decimal)labourPrice!, [], 1, null, null)], PriceListSettings.Default, null, null, DateTimeOffset.UnixEpoch);
            // Price-list overrides replace the file price only for the sections the list matches;
            // here the list holds the labour item at 40.
            foreach (var (section, price) in PriceListL2Overrides.Build(estimate, list)) zest[section] = price;
        }
        else if (labourPrice is { } p)
        {
            zest[labour.SectionIndex] = (decimal)p;
        }
        var nz = new Dictionary<int, decimal>();
        // The norm override is keyed by the section of the first resource input of the first
        // position, which is the labour input priced at 30.
        if (norm is { } n) nz[estimate.Elements[0].Positions[0].ResourceInputs[0].SectionIndex] = (decimal)n;
        var settings = new L2CalculationSettings(null, null, 23m, L2CalculationEngine.DetectUnitCostDecimals(estimate),
            L2OverheadMode.DzialForNetZero, true, null, null, null, zest, nz, null);

        var view = SessionCalculationPresenter.PresentL2(session.Working!, estimate, settings);

        // With both overrides: R 1,0×40 = 40 + M 18 = 58; Kp 60% of 40 = 24; Z 10% of 64 = 6,40 →
        // 88,40 × 20 = 1768,00.
        Assert.Equal((decimal)firstLine, view.Result.Lines[0].LineValue);
        // Null line values count as zero when they are checked against Netto.
        Assert.Equal(view.Result.Netto, view.Result.Lines.Sum(l => l.LineValue ?? 0m));
        Assert.NotEmpty(view.ReportText);
    }

    [Fact]
    public void Recalculation_shows_the_session_netto_and_difference_on_the_position_rows_of_the_grid()
    {
        var session = Open();
        var estimate = session.Source!.ReadonlyEstimate;
        var view = SessionCalculationPresenter.PresentL2(session.Working!, estimate, new L2CalculationSettings(null, null, 23m));

        // As ApplySessionToUi: the stored grid projected with the session overlay.
        var roots = StoredEstimateGridProjection.Project(estimate, session.Working, new StoredSessionOverlay(view.Result, DateTimeOffset.UtcNow, isStale: false));

        // Position rows sit one level under the roots, so the first position is looked for among
        // the children.
        var first = roots.SelectMany(r => r.Children).First(r => r.Kind == StoredEstimateRowKind.Position);
        // The difference is the session value less the stored one: 888,00 − 500,00 = 388,00, shown
        // with comma decimals.
        Assert.Equal(("888,00", "388,00", true), (first.Calculated.Text, first.Difference.Text, first.HasSessionDifference));
    }

    /// <summary>
    /// Blank is accepted and gives no rate, and a comma decimal is read. Three decimals, exponent
    /// notation and a negative value are refused.
    /// </summary>
    [Theory]
    [InlineData("", true, null)]
    [InlineData("23", true, 23.0)]
    [InlineData("8,5", true, 8.5)]
    [InlineData("5,125", false, null)]
    [InlineData("1e2", false, null)]
    [InlineData("-8", false, null)]
    public void Session_rate_text_is_blank_a_percent_with_two_decimals_or_refused(string text, bool ok, double? rate)
    {
        Assert.Equal(ok, SessionCalculationPresenter.TryReadRate(text, "VAT", out var value, out var problem));
        Assert.Equal(rate is null ? null : (decimal)rate, value);
        // A refusal carries the same wording as the L1 engine's invalid-rate reason for the named
        // field.
        Assert.Equal(ok ? null : L1CalculationEngine.InvalidRateReason("VAT"), problem);
    }

    // ---- Save to the document store and open it again ----

    [Fact]
    public void Saved_working_copy_is_listed_locked_while_open_and_reopens_with_its_edit()
    {
        var root = Path.Combine(TestDirectory.Create(), "documents");
        var session = new ImportViewerSession();
        var documents = new DocumentWorkspace(session, new FileSystemEstimateDocumentStore(root));
        // An unknown key in the first position: the reopen must rebuild the source as the open did.
        OpenInto(documents, session, TestEstimateFile.Text.Replace("cj=25,00\r\npd=", "cj=25,00\r\nxq=1\r\npd="));
        var line = session.Working!.Lines[1];
        // Raises the second line's quantity to 35 and tells the workspace about it, so the save
        // has an edited working copy to write.
        Assert.True(session.TryUpdateWorkingLineRawField(line.LineId, WorkingEditableRawField.Quantity, "35").Succeeded);
        documents.NotifyWorkingEdited();

        var save = DocumentSaveWithDrafts.TrySave(session, new WorkingDualDraftCoordinator(), documents);

        // After a successful save the document must be clean and listed once under its id and the
        // source file name.
        Assert.True(save.Succeeded, save.FailureReason);
        Assert.False(documents.IsDocumentDirty);
        var id = documents.DocumentId!.Value;
        var summary = Assert.Single(documents.ListSummaries().Summaries);
        Assert.Equal((id, "kosztorys.cysator"), (summary.DocumentId, summary.SourceFileName));

        var other = new ImportViewerSession();
        // A second session and workspace over the same root stand for another window.
        using var otherDocuments = new DocumentWorkspace(other, new FileSystemEstimateDocumentStore(root));
        // The writer lock of the first window keeps the document from opening twice.
        Assert.False(otherDocuments.TryOpenDocument(id).Succeeded);
        Assert.Equal("CYSATOR_DOC_LOCKED", otherDocuments.LastErrorCode);
        // Disposing the first workspace releases its lock, after which the same open succeeds.
        documents.Dispose();

        Assert.True(otherDocuments.TryOpenDocument(id).Succeeded, otherDocuments.LastError);
        Assert.Equal(session.ScreenState, other.ScreenState);
        // The quantity edited in the first window comes back in the reopened working copy, and the
        // unknown-key source still rebuilds with both positions.
        Assert.Equal("35", other.Working!.Lines[1].Quantity.CurrentRaw);
        Assert.Equal(TestEstimateFile.FirstPositionName, other.Working.Lines[0].Name.CurrentRaw);
        Assert.Equal(2, other.Source!.ReadonlyEstimate.Elements[0].Positions.Count);
        // The reopening workspace now holds the writer lock itself and starts clean.
        Assert.True(otherDocuments.HasActiveWriterLock);
        Assert.False(otherDocuments.IsDocumentDirty);
    }

    [Fact]
    public void Save_without_a_working_copy_is_refused_and_writes_nothing()
    {
        var root = Path.Combine(TestDirectory.Create(), "documents");
        var session = new ImportViewerSession();
        using var documents = new DocumentWorkspace(session, new FileSystemEstimateDocumentStore(root));
        session.BeginLoading();
        // CompleteImport runs without TryEnsureWorking, leaving a source but no working copy.
        session.CompleteImport(TestEstimateFile.Bytes(), "/tmp/kosztorys.cysator", session.CurrentGeneration);

        var save = DocumentSaveWithDrafts.TrySave(session, new WorkingDualDraftCoordinator(), documents);

        Assert.False(save.Succeeded);
        Assert.Equal(DocumentWorkspace.NoWorkingSaveCode, documents.LastErrorCode);
        // Nothing is written: the store lists no document.
        Assert.Empty(documents.ListSummaries().Summaries);
    }

    // ---- Stored-value Excel with the recalculated overlay ----

    [Fact]
    public void Stored_value_excel_with_the_session_overlay_shows_the_L2_netto_and_difference()
    {
        var session = Open();
        var estimate = session.Source!.ReadonlyEstimate;
        var view = SessionCalculationPresenter.PresentL2(session.Working!, estimate, new L2CalculationSettings(null, null, 23m));
        // The overlay carries the L2 result, which the workbook shows next to the stored values.
        var overlay = new StoredSessionOverlay(view.Result, DateTimeOffset.UtcNow, isStale: false);

        var file = StoredPreviewExport.RenderExcel(estimate, session.Source.StructuralObservation, session.Working,
            "kosztorys.cysator", DateTimeOffset.UtcNow, "KT Kosztorysy", overlay, "123-456-789");

        using var spreadsheet = SpreadsheetDocument.Open(new MemoryStream(file.Content), false);
        // Collects the inner text of every cell in every worksheet part, so texts[0] is the first
        // cell of the first enumerated sheet.
        var texts = spreadsheet.WorkbookPart!.WorksheetParts.SelectMany(p => p.Worksheet!.Descendants<Cell>()).Select(c => c.InnerText).ToList();
        Assert.StartsWith("Kosztorys — " + StoredSessionOverlay.L2Caption, texts[0]);
        // Position 1: session 888,00 against the stored wa=500,00.
        Assert.Contains("888.00", texts);
        Assert.Contains("388.00", texts);
        // A path beside the source is accepted. A path that resolves through ".." to the source
        // file itself is refused.
        Assert.True(StoredPreviewExport.IsSafeExportPath("/tmp/kosztorys-wartosci-z-pliku.xlsx", "/tmp/kosztorys.cysator"));
        Assert.False(StoredPreviewExport.IsSafeExportPath("/tmp/../tmp/kosztorys.cysator", "/tmp/kosztorys.cysator"));
    }
}
