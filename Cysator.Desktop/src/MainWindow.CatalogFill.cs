using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cysator.Calculation;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.PriceDraft;
using Cysator.Desktop.Tender;
using Cysator.Domain;
using Cysator.Licensing;

namespace Cysator.Desktop;

/// <summary>
/// The catalogue fill after an open, the rates question and the notice of a bill quote, the price-search
/// call of the licence session, the price proposal of a position, the diagnostic groups and the L2 norm overrides.
/// </summary>
public partial class MainWindow
{
    /// <summary>The licence session's price-search settings and access token with this device's hash;
    /// null while the user is not signed in or the backend is not configured.</summary>
    private async Task<PublicOfferSearch.ServerCall?> PriceSearchCallAsync()
    {
        // An access token that expires within minutes is renewed first, so the search does not fail on it.
        await _license.RenewAccessAsync();
        return _license.TryCopyPriceSearch(out var settings, out var accessToken)
            ? new PublicOfferSearch.ServerCall(settings, accessToken, _license.DeviceHash)
            : null;
    }

    /// <summary>Asks for the rates, mode and second VAT of a bill quote; null when the dialog was cancelled.
    /// A VAT rate written in the bills' text fills the box; otherwise the AI looks for it in the tender.</summary>
    private async Task<QuoteAsk?> AskQuoteVatAsync(IReadOnlyList<PrzedmiarBatchQuote.PdfFile> bills, string title)
    {
        // A bill whose text cannot be read gives no VAT hint; the others still do.
        var text = string.Join("\n", bills.Select(bill =>
        {
            try { return string.Join(" ", TenderPdfPigReader.ReadWords(bill.Bytes).Select(word => word.Text)); }
            catch (Exception) { return string.Empty; }
        }));
        var server = await PriceSearchCallAsync();
        Func<CancellationToken, Task<decimal?>>? askAi = PublicOfferSearch.CanSearch(server)
            ? token => QuoteVatLookup.FindAsync(_priceSearchHttp, server, title, token)
            : null;
        var window = new QuoteVatWindow(QuoteVatHint.FromText(text), askAi);
        if (!await window.ShowDialog<bool>(this) || window.Choice is not { } rates) return null;
        return new QuoteAsk(rates, window.Mode, window.SecondVatPercent, window.SecondVatFromPosition);
    }

    /// <summary>The notice shown after a bill quote: one line per bill, and what was written.</summary>
    private static CatalogFillNotice? QuoteNotice(PrzedmiarBatchQuote.Report report, int? written, decimal? vatPercent)
    {
        if (report.Files.Count == 0) return null;
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        var lines = report.Files.Select(file => new CatalogFillRow(
            $"{file.Name}: pozycji {file.Positions}, wycenionych {file.Priced} (biblioteka {file.FromLibrary}, AI {file.AiPriced}/{file.AiAsked}, odrzuconych {file.Refused})"
            + (file.Netto is { } netto ? $", netto {netto.ToString("N2", pl)} zł" : string.Empty)
            + (file.Brutto is { } brutto ? $", brutto {brutto.ToString("N2", pl)} zł" : string.Empty)
            + (string.IsNullOrWhiteSpace(file.Note) ? string.Empty : " — " + file.Note), null)).ToArray();
        var vat = vatPercent is { } v ? $" VAT {ObservedMarkupReader.Format(v)}%." : string.Empty;
        var note = written is { } count
            ? $"Zapisano {count} z {report.Files.Count} wycen do folderu wyceny.{vat} Biblioteka wycen: {report.LibraryCount} pozycji."
            : $"Wycena zapisana i otwarta.{vat} Biblioteka wycen: {report.LibraryCount} pozycji.";
        var priced = report.Files.Sum(file => file.Priced);
        var positions = report.Files.Sum(file => file.Positions);
        return new CatalogFillNotice(note, $"Wycena z przedmiaru: {priced} z {positions} pozycji z ceną.", lines);
    }

    /// <summary>Shows a catalogue or quote notice; nothing when there is none.</summary>
    private async Task ShowCatalogNoticeAsync(CatalogFillNotice? notice)
    {
        if (notice is null) return;
        WindowStatusText.Text = notice.Status;
        await new CatalogFillWindow(notice.Note, notice.Lines, InsertCatalogOffer).ShowDialog(this);
    }

    /// <summary>Prices the opened estimate's resources from the own price list over the shared catalogue,
    /// researches what is still missing through the public offer search, and returns what to show.</summary>
    private async Task<CatalogFillNotice?> RunOwnCatalogFillAsync()
    {
        var source = _session.Source;
        if (source is null || _session.Working is null || source.ReadonlyEstimate.ResourceDictionary.Count == 0) return null;
        var server = await PriceSearchCallAsync();
        Func<string, string, string, CancellationToken, Task<RmsPriceDraft>>? research = PublicOfferSearch.CanSearch(server)
            ? (type, name, unit, token) => PublicOfferSearch.SearchAsync(_priceSearchHttp, name, unit, type, token, server)
            : null;
        // Offers found on the web go to the own price-list draft only when the licence allows the price list.
        Func<PriceListDocument>? ensureDraft = _license.Allows(Feature.LocalPriceList)
            ? () => _priceList.CreateEmpty(PriceListQuarter.FromDate(DateTimeOffset.Now))
            : null;
        _priceSearchCts?.Cancel();
        _priceSearchCts = new CancellationTokenSource();
        WindowStatusText.Text = "Ceny z cennika KT…";
        OwnCatalogAutoFillResult result;
        try
        {
            result = await OwnCatalogAutoFill.RunAsync(
                source.ReadonlyEstimate.ResourceDictionary,
                _sharedPrices.ResolveForEstimate(_priceList.Selected),
                _priceList.Selected,
                research,
                ensureDraft,
                DateTimeOffset.Now,
                _priceSearchCts.Token);
        }
        catch (OperationCanceledException) { return null; }
        if (result.UpdatedDraft is not null && _priceList.Save(result.UpdatedDraft)) ApplyPriceListToUi();
        if (!result.ShouldShow) return null;

        var rows = new List<CatalogFillRow>();
        foreach (var quote in result.FromCatalog)
            rows.Add(new CatalogFillRow($"{quote.Type} {quote.Name} ({quote.Unit}): cennik {CysatorPolishNumberFormat.Format(quote.CatalogNetPrice!.Value)}"
                + (quote.FilePrice is { } file ? $", w pliku {CysatorPolishNumberFormat.Format(file)}" : ", w pliku brak ceny"), null));
        foreach (var hit in result.FromOffers)
            rows.Add(new CatalogFillRow($"{hit.Name} ({hit.Unit}): oferta publiczna {CysatorPolishNumberFormat.Format(hit.Price)} {hit.Url}", null));
        foreach (var offer in result.Pending)
            rows.Add(new CatalogFillRow($"Wstawić? {offer.Type} {offer.Name} ({offer.Unit}) {CysatorPolishNumberFormat.Format(offer.NetPrice)} — {offer.Line.SourceTitle} {offer.Line.SourceUrl}", offer));
        foreach (var missing in result.StillMissing)
            rows.Add(new CatalogFillRow(missing, null));
        return new CatalogFillNotice(result.Note,
            $"Cennik KT: {result.FromCatalog.Count} z cennika, {result.FromOffers.Count} z ofert, {result.StillMissing.Count} bez ceny.",
            rows);
    }

    /// <summary>Stamps an offer's price onto the working copy's resource price; false when that price is
    /// already there or resource edits are not allowed.</summary>
    private bool InsertCatalogOffer(CatalogPendingOffer offer)
    {
        var working = _session.Working;
        var entry = _session.Source?.ReadonlyEstimate.ResourceDictionary.FirstOrDefault(e => e.SectionIndex == offer.SectionIndex);
        if (working is null || entry is null || !_license.Allows(Feature.CalculationL2ResourceEdits)) return false;
        var price = offer.NetPrice.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"));
        if (working.ResourceEdits.ZestPrices.TryGetValue(offer.SectionIndex, out var current) && current == price) return false;
        WorkingResourceEdits.Set(working.ResourceEdits.ZestPrices, offer.SectionIndex, price,
            entry.PurchasePrice.Raw ?? entry.CatalogPrice.Raw ?? string.Empty);
        _documents.NotifyWorkingEdited();
        MarkSessionStale();
        ApplySessionToUi();
        return true;
    }

    /// <summary>"Propozycja ceny i RMS…" for the working position selected in the grid: public offers for its
    /// name and unit; the median of the chosen material lines becomes the price of its one material.</summary>
    private async void OnRmsDraftClick(object? sender, RoutedEventArgs e)
    {
        if (StoredEstimateGrid.SelectedItem is not StoredEstimateGridRow { Kind: StoredEstimateRowKind.Position, WorkingLineId: { } id } row
            || _session.Working?.Lines.FirstOrDefault(line => line.LineId == id) is not { } line
            || _session.Source?.ReadonlyEstimate is not { } estimate) return;
        try
        {
            var dialog = new RmsDraftWindow(row.Description, row.Unit, _license.Allows(Feature.CalculationL2ResourceEdits), await PriceSearchCallAsync());
            await dialog.ShowDialog(this);
            if (dialog.MaterialPriceToApply is not { } price) return;
            var position = estimate.Elements.SelectMany(element => element.Positions).Concat(estimate.OrphanPositions)
                .First(p => p.SectionIndex == line.SourceSectionIndex);
            var materials = position.ResourceInputs
                .Where(input => string.Equals(input.ResolvedType, "M", StringComparison.OrdinalIgnoreCase) && input.ResolvedDictionaryIndex is not null)
                .Select(input => estimate.ResourceDictionary[input.ResolvedDictionaryIndex!.Value]).Distinct().ToArray();
            if (materials.Length != 1)
            {
                WindowStatusText.Text = materials.Length == 0
                    ? "Pozycja nie ma materiału — cena z propozycji nie została wstawiona."
                    : "Pozycja ma kilka materiałów — nie wiadomo, któremu wstawić cenę z propozycji.";
                return;
            }
            var material = materials[0];
            InsertCatalogOffer(new CatalogPendingOffer(material.SectionIndex, material.Type, material.Name, material.Unit, price,
                dialog.ChosenLines.First(chosen => chosen.Kind == RmsDraftKind.Material)));
        }
        catch (Exception ex) { ReportUiException("Propozycja ceny i RMS", ex); }
    }

    /// <summary>Fills the diagnostic groups for the whole file, or for the section of the selected row.</summary>
    private void ApplyDiagnosticFilterToUi(ImportViewerSnapshot? snapshot)
    {
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, DiagnosticFilterStatusText)) return;
        if (snapshot is null)
        {
            DiagnosticFilterStatusText.Text = string.Empty;
            SourceDiagnosticGroups.ItemsSource = Array.Empty<DiagnosticGroupDisplayRow>();
            SemanticDiagnosticGroups.ItemsSource = Array.Empty<DiagnosticGroupDisplayRow>();
            return;
        }

        int? section = StoredEstimateGrid.SelectedItem is StoredEstimateGridRow { WorkingLineId: { } id }
            ? _session.Working?.Lines.FirstOrDefault(line => line.LineId == id)?.SourceSectionIndex
            : null;
        var view = ImportViewerDiagnosticFilter.CreateView(snapshot, section);
        DiagnosticFilterStatusText.Text = view.StatusText;
        SourceDiagnosticGroups.ItemsSource = ImportViewerDiagnosticGroups.Group(view.SourceDiagnostics);
        SemanticDiagnosticGroups.ItemsSource = ImportViewerDiagnosticGroups.Group(view.SemanticDiagnostics);
    }

    /// <summary>Reads a number typed in the session boxes: blank is no value (true), text that is not a
    /// number with at most <paramref name="maxFractionDigits"/> decimals is refused (false).</summary>
    private static bool TrySessionNumber(string? text, int maxFractionDigits, out decimal? value)
    {
        value = null;
        var token = CysatorNumericContract.Parse(text?.Trim() ?? string.Empty, maxFractionDigits);
        if (token.IsRefused) return false;
        if (!token.IsMissing) value = token.Value;
        return true;
    }

    /// <summary>The norm overrides of the L2 norm grid, by the RMS input's section index.</summary>
    private Dictionary<int, decimal> ReadNzOverrides()
    {
        var values = new Dictionary<int, decimal>();
        foreach (var row in _l2NormEdits)
        {
            // As for prices: a row whose norm does not read as a number keeps the file's norm.
            if (TrySessionNumber(FirstTabSegment(row.NzText), 6, out var value) && value.HasValue)
            {
                values[row.SectionIndex] = value.Value;
            }
        }

        return values;
    }
}
