using Cysator.Domain;
using Cysator.Desktop.Documents;
using Cysator.Desktop.ImportViewer;
using Cysator.Calculation;
using Cysator.Persistence;
using Cysator.Desktop.KnrLibrary;
using Cysator.Desktop.PriceList;
using Cysator.Desktop.Tender;
using Cysator.Licensing;
using Cysator.Desktop.Licensing;
using Cysator.Reporting;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using System.Net.Http;
using Cysator.Desktop.PriceDraft;
using BillBatch = Cysator.Desktop.Tender.PrzedmiarBatchQuote;

namespace Cysator.Desktop;

/// <summary>
/// Main shell: estimate document workspace, CYSATOR import, stored estimate grid and licence-gated workspaces.
/// Grid edits go through the working line's raw-field methods, resolved by the row's WorkingLine identity.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ImportViewerSession _session = new();
    private readonly WorkingDualDraftCoordinator _drafts = new();
    private readonly HttpClient _priceSearchHttp = new() { Timeout = TimeSpan.FromSeconds(55) };
    private readonly RecentFilesStore _recentFiles = RecentFilesStore.UnderAppData("CallaTia");
    private CancellationTokenSource? _priceSearchCts;
    private ObservedMarkupRates _observedRates = ObservedMarkupRates.None;
    private IReadOnlyList<StoredEstimateGridRow> _storedGridRoots = [];
    private readonly List<L2ZestEditRow> _l2ZestEdits = [];
    private readonly List<L2NormEditRow> _l2NormEdits = [];
    private bool _xamlNamedFieldsAssigned;

    public MainWindow(
        IEstimateDocumentStore documentStore,
        IKnrLibraryStore knrLibraryStore,
        IPriceListStore priceListStore,
        ITenderSourceStore tenderStore)
        : this(documentStore, knrLibraryStore, priceListStore, tenderStore, null, null)
    {
    }

    public MainWindow(
        IEstimateDocumentStore documentStore,
        IKnrLibraryStore knrLibraryStore,
        IPriceListStore priceListStore,
        ITenderSourceStore tenderStore,
        SharedPriceListWorkspace? sharedPrices,
        LicenseSession? license = null)
    {
        ArgumentNullException.ThrowIfNull(documentStore);
        ArgumentNullException.ThrowIfNull(knrLibraryStore);
        ArgumentNullException.ThrowIfNull(priceListStore);
        ArgumentNullException.ThrowIfNull(tenderStore);
        _documents = new DocumentWorkspace(_session, documentStore);
        _knrLibrary = new KnrLibraryWorkspace(knrLibraryStore);
        _priceList = new PriceListWorkspace(priceListStore);
        _sharedPrices = sharedPrices ?? new SharedPriceListWorkspace();
        _tenders = new TenderWorkspace(tenderStore, _priceList);
        _license = license ?? LicenseSession.CreateDefault();

        InitializeComponent();
        Opened += async (_, _) =>
        {
            RebuildRecentFilesMenu();
            try
            {
                // Renewal runs on Opened rather than in the constructor, so the window is visible
                // first and a failure is reported instead of stopping construction.
                await _license.RenewAccessAsync();
                ApplyAccountChrome();
            }
            catch (Exception ex) { ReportUiException("Odnowienie sesji", ex); }
        };
        // Set only after InitializeComponent; until then the named XAML controls may be null, and
        // the chrome methods guard on this flag.
        _xamlNamedFieldsAssigned = true;
        Closing += OnWindowClosing;
        Closed += (_, _) => { _documents.Dispose(); };
        L2ZestGrid.CellEditEnded += OnL2SessionEditEnded;
        L2NormGrid.CellEditEnded += OnL2SessionEditEnded;
        // The licence decides which stores are loaded; each source has its own entitlement.
        if (_license.Allows(Feature.LocalKnrCatalog)) _knrLibrary.Load();
        if (_license.Allows(Feature.LocalPriceList)) _priceList.Load();
        if (_license.Allows(Feature.SharedPriceCatalog)) _sharedPrices.TryRefreshAtStartup();
        if (_license.Allows(Feature.LocalTenderSource)) _tenders.Load();
        ApplyL2Chrome();
        ApplySessionToUi(highlightWorkingSucceeded: null);
        ApplyKnrLibraryToUi();
        ApplyPriceListToUi();
        ApplyTenderToUi();
        // The tender pipeline is started without being awaited, so the window constructor does not
        // block on it.
        if (_license.Allows(Feature.LocalTenderSource) && _tenders.ShouldRunAtStartup(DateTimeOffset.UtcNow))
            RunTenderPipelineAsync();
    }

    private void OnGridFieldKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Enter commits; Shift+Enter and other modified keys keep the default text box
        // behaviour.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        e.Handled = true;
        OnGridFieldLostFocus(sender, e);
        // Focus moves to the grid after the explicit commit. The LostFocus that follows then sees
        // the committed text and returns early, so nothing is committed twice.
        StoredEstimateGrid?.Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// Persists one cell through the strict-parse WorkingEstimate field method resolved by the row's native
    /// WorkingLine identity. Enter is handled by <see cref="OnGridFieldKeyDown"/>; an unchanged value is not
    /// committed again. Rows that cannot be edited are skipped (CanEdit=false in VM).
    /// </summary>
    private void OnGridFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Only a TextBox bound to a grid row with a string tag can commit. Read-only rows,
            // rows without a working line identity and sessions whose licence lacks working
            // editing are skipped silently, with no banner.
            if (sender is not TextBox { Tag: string tag, DataContext: StoredEstimateGridRow row } tb ||
                !row.CanEdit || row.WorkingLineId is not { } id || !_license.Allows(Feature.LocalWorkingEditing)) return;
            var field = tag switch
            {
                "name" => (WorkingEditableRawField?)WorkingEditableRawField.Name,
                "unit" => WorkingEditableRawField.Unit,
                "quantity" => WorkingEditableRawField.Quantity,
                "unitprice" => WorkingEditableRawField.UnitPrice,
                _ => null,
            };
            if (field is null) return;
            // Quantity is the default arm, so any field not listed here compares against the
            // quantity edit text. Only the four tags above can reach this point.
            var committed = field switch
            {
                WorkingEditableRawField.Name => row.Description,
                WorkingEditableRawField.Unit => row.Unit,
                WorkingEditableRawField.UnitPrice => row.UnitPriceEditText,
                _ => row.QuantityEditText,
            };
            var raw = tb.Text ?? string.Empty;
            // Ordinal comparison against the displayed text: leaving a cell with its text
            // untouched commits nothing, marks nothing stale and does not notify the document.
            if (string.Equals(raw, committed, StringComparison.Ordinal)) return;
            if (field is WorkingEditableRawField.Quantity or WorkingEditableRawField.UnitPrice)
            {
                var current = field == WorkingEditableRawField.UnitPrice ? row.UnitPriceCurrentRaw : row.QuantityCurrentRaw;
                // Edited quantity and price text is turned into the raw form, relative to the
                // current raw value, before it is compared again. Text that differs on screen but
                // maps to the same raw value is therefore not committed.
                raw = WorkingQuantityEdit.ToRaw(raw, current);
                if (string.Equals(raw, current, StringComparison.Ordinal)) return;
            }
            var result = _session.TryUpdateWorkingLineRawField(id, field.Value, raw);
            if (result.Succeeded)
            {
                // Only quantity and unit price edits mark the calculated session stale; name and
                // unit edits still notify the document as edited.
                if (field is WorkingEditableRawField.Quantity or WorkingEditableRawField.UnitPrice) MarkSessionStale();
                _documents.NotifyWorkingEdited();
            }
            // A failed commit redraws the grid from the session, so the cell returns to the stored
            // value while the status line carries the reason.
            ApplySessionToUi(staleBecauseGridInvalidated: !result.Succeeded, highlightWorkingSucceeded: result.Succeeded);
            if (!result.Succeeded)
            {
                var reason = result.FailureReason ?? "nie udało się zapisać pola.";
                WindowStatusText.Text = $"{FormatWindowStatus(_session.Snapshot)} · błąd edycji: {reason}";
            }
        }
        catch (Exception ex) { ReportUiException("Edycja pola w siatce", ex); ApplySessionToUi(true, highlightWorkingSucceeded: false); }
    }

    /// <summary>Opens the account and licence card, then refreshes the chrome and the update entitlement.</summary>
    private async void OnAccountLicenseClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            await new AccountLicenseWindow(_license).ShowDialog(this);
            ApplySessionToUi();
        }
        catch (Exception ex) { ReportUiException("Konto i licencja", ex); }
        finally { RefreshUpdateEntitlement(); }
    }

    /// <summary>Re-evaluates the licence state before a licence-gated action. A state change refreshes the
    /// chrome; a refused action shows the refusal banner. Returns whether allowed.</summary>
    private bool TryAllow(Feature feature)
    {
        // The state is captured before reevaluation so the chrome is redrawn only when the licence
        // state actually changed, and not on every gated action.
        var before = _license.Snapshot.State;
        _license.Reevaluate();
        if (before != _license.Snapshot.State) ApplySessionToUi(staleBecauseGridInvalidated: false);
        if (_license.Allows(feature)) return true;
        ShowLicenseRefusal(feature);
        return false;
    }

    /// <summary>Shows, in the warning banner, why a licence-gated action was refused.</summary>
    private void ShowLicenseRefusal(Feature feature)
    {
        BannerBorder.IsVisible = true;
        BannerBorder.Background = WarningBannerBrush;
        BannerText.Text = _license.Refusal(feature);
    }

    /// <summary>Applies the licence plan to the licence banner, the account chrome and the workspace tabs.</summary>
    private void ApplyLicenseBanner(LicenseChromePlan plan)
    {
        // Only once the named XAML fields exist; otherwise the controls keep their XAML visibility.
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, LicenseBanner)) return;
        LicenseBanner.IsVisible = plan.ShowBanner;
        LicenseBannerText.Text = plan.BannerText;
        ApplyAccountChrome();
        if (XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, KnrTab)) KnrTab.IsVisible = plan.ShowCatalogWorkspaces;
        if (XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, PriceListTab)) PriceListTab.IsVisible = plan.ShowCatalogWorkspaces;
        if (XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, TenderTab)) TenderTab.IsVisible = plan.ShowCatalogWorkspaces;
        if (XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, SessionTab)) SessionTab.IsVisible = plan.ShowCatalogWorkspaces;
        // A hidden tab may be the selected one; fall back to the first tab so the work area never
        // opens on an absent, empty surface.
        if (MainWorkTabs is not null && MainWorkTabs.SelectedItem is TabItem { IsVisible: false })
            MainWorkTabs.SelectedIndex = 0;
    }

    /// <summary>Stamps the account button and licence number field from the current session.</summary>
    private void ApplyAccountChrome()
    {
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, AccountHeaderButton)) return;
        var signedIn = _license.HasAccessToken;
        AccountHeaderButton.Content = AccountChrome.Header(signedIn, _license.Email);
        var number = ReportLicenseMark.Line(_license.Snapshot.Payload?.LicenseId);
        if (XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, LicenseNumberText))
        {
            LicenseNumberText.Text = number ?? string.Empty;
            LicenseNumberText.IsVisible = number is not null;
        }
    }

    /// <summary>The session's licence number, read from the validated payload; <c>null</c> while the
    /// payload or its identifier is unavailable.</summary>
    private string? CurrentLicenseNumber()
    {
        // A whitespace-only identifier counts as no licence number, and a present one is returned
        // trimmed.
        return string.IsNullOrWhiteSpace(_license.Snapshot.Payload?.LicenseId) ? null : _license.Snapshot.Payload.LicenseId.Trim();
    }

    /// <summary>Browse-open an CYSATOR or PDF file.</summary>
    private async void OnOpenFileClick(object? sender, RoutedEventArgs e) => await RunOpenFileAsync(null);

    /// <summary>"Wycena z przedmiaru PDF": a PDF bill of quantities in, an CYSATOR quote out; the quote is then
    /// opened in Płatnik mode and calculated.</summary>
    private async void OnQuoteFromBillClick(object? sender, RoutedEventArgs e)
    {
        if (_openInProgress) return;
        if (!TryAllow(Feature.ImportReview)) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Wycena z przedmiaru PDF",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
            });
            if (files.Count == 0) return;
            var file = files[0];
            byte[] bytes;
            await using (var stream = await file.OpenReadAsync())
            {
                var opened = await CysatorImportBoundedRead.TryReadAsync(stream);
                if (!opened.Succeeded) { ShowErrorBanner("Nie udało się odczytać PDF: " + (opened.FailureReason ?? "limit rozmiaru.")); return; }
                bytes = opened.Bytes;
            }
            var bill = new BillBatch.PdfFile(file.Name, bytes);
            // Ask for the cost structure and VAT first.
            var quoteAsk = await AskQuoteVatAsync([bill], Path.GetFileNameWithoutExtension(file.Name));
            // Null means the cost-structure step was cancelled; no bill has been processed yet, so
            // there is nothing to undo.
            if (quoteAsk is null) return; // cancel from the cost-structure step = nothing processed
            var report = await RunBillQuoteAsync([bill], quoteAsk.Rates, quoteAsk.Mode, quoteAsk.SecondVatFromPosition, quoteAsk.SecondVatPercent);
            // Exactly one file went in, so the report holds exactly one outcome.
            var outcome = report.Files[0];
            if (outcome.Cysator is null || outcome.Positions == 0)
            {
                // No positions: show the PDF's own reason when there is one.
                ShowErrorBanner(outcome.Note ?? "Nie znalazłem pozycji. PDF musi mieć tekstowe kolumny Opis, j.m. i Ilość albo tabelę z kolumną Razem. Skan bez tekstu nie wystarczy.");
                return;
            }
            var cysatorPath = WriteQuoteCysator(file.Name, outcome.Cysator);
            // Set just before the open: a generated quote is priced from the chosen rates, so the
            // catalog fill that follows an open is skipped for this one file.
            _skipNextCatalogFill = true;
            var quoteOpened = await RunOpenFileAsync(cysatorPath);
            // After a successful open the calculation mode is switched to Płatnik.
            if (quoteOpened && PreviewCalcModeBox.SelectedIndex != 1) PreviewCalcModeBox.SelectedIndex = 1;
            if (quoteOpened) OnCalculateSessionClick(this, new RoutedEventArgs());
            await ShowCatalogNoticeAsync(QuoteNotice(report, null, quoteAsk.Rates.VatPercent));
        }
        catch (Exception ex) { ReportUiException("Wycena z przedmiaru", ex); }
    }

    /// <summary>"Warsztat wycen": manual budgeting playground, standalone window.</summary>
    private async void OnWorkshopClick(object? sender, RoutedEventArgs e)
    {
        await new QuoteWorkshopWindow().ShowDialog(this);
    }

    /// <summary>"Folder przedmiarów PDF": a folder in, one CYSATOR per bill out — the same VAT question once
    /// for all files.</summary>
    private async void OnQuoteFolderClick(object? sender, RoutedEventArgs e)
    {
        if (_openInProgress) return;
        if (!TryAllow(Feature.ImportReview)) return;
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Folder z przedmiarami PDF",
                AllowMultiple = false,
            });
            if (folders.Count == 0) return;
            var folderPath = folders[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(folderPath)) { ShowErrorBanner("Nie udało się odczytać ścieżki folderu."); return; }

            var bills = new List<BillBatch.PdfFile>();
            // Every subfolder is searched, and files are sorted case-insensitively by path so the
            // sweep and its report follow a stable order on any platform.
            foreach (var path in Directory.EnumerateFiles(folderPath, "*.pdf", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                await using var stream = File.OpenRead(path);
                var opened = CysatorImportBoundedRead.TryRead(stream);
                // An unreadable or oversized PDF is skipped quietly; the run fails only when no
                // file at all could be read.
                if (!opened.Succeeded) continue;
                bills.Add(new BillBatch.PdfFile(Path.GetFileName(path), opened.Bytes));
            }
            if (bills.Count == 0) { ShowErrorBanner("W folderze nie ma PDF, które da się odczytać."); return; }
            var quoteAsk = await AskQuoteVatAsync(bills, Path.GetFileName(folderPath));
            if (quoteAsk is null) return; // cancel before the sweep = nothing processed
            var report = await RunBillQuoteAsync(bills, quoteAsk.Rates, quoteAsk.Mode, quoteAsk.SecondVatFromPosition, quoteAsk.SecondVatPercent);
            var written = 0;
            foreach (var file in report.Files)
                if (file.Cysator is not null && file.Positions > 0) { WriteQuoteCysator(file.Name, file.Cysator); written++; }
            await ShowCatalogNoticeAsync(QuoteNotice(report, written, quoteAsk.Rates.VatPercent));
        }
        catch (Exception ex) { ReportUiException("Wycena folderu przedmiarów", ex); }
    }

    private static string WriteQuoteCysator(string fileName, byte[] cysator)
    {
        // Quote→CYSATOR writes go under the app's own local AppData, not the user's Documents.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallaTia", "wyceny");
        Directory.CreateDirectory(root);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // Characters not allowed in file names become hyphens. If nothing usable is left, "wycena"
        // is used as the stem, so "a.pdf" gives "a-wycena.cysator" and then "a-wycena-2.cysator".
        foreach (var bad in Path.GetInvalidFileNameChars()) stem = stem.Replace(bad, '-');
        if (string.IsNullOrWhiteSpace(stem)) stem = "wycena";
        var path = Path.Combine(root, stem + "-wycena.cysator");
        // An earlier file is never overwritten: a same-name collision gets a numbered suffix from 2.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(root, stem + "-wycena-" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".cysator");
        // File.Exists followed by a write is not atomic, but on one desktop this only relies on
        // there being no concurrent writer in the same folder.
        File.WriteAllBytes(path, cysator);
        return path;
    }

    /// <summary>Rebuilds the recent files menu; disabled when the list is empty.</summary>
    private void RebuildRecentFilesMenu()
    {
        RecentFilesMenu.Items.Clear();
        var recent = _recentFiles.Load();
        RecentFilesMenu.IsEnabled = recent.Count > 0;
        foreach (var path in recent)
        {
            var item = new MenuItem { Header = System.IO.Path.GetFileName(path), Tag = path };
            ToolTip.SetTip(item, path);
            item.Click += async (_, _) => await RunOpenFileAsync(path);
            RecentFilesMenu.Items.Add(item);
        }
    }

    /// <summary>Shared open pipeline: native picker (when <paramref name="presetPath"/> is null) → unsaved
    /// gate → <see cref="TryImportCysatorAfterPickerAsync"/> → recent list → working estimate
    /// (<see cref="CysatorImportWorkingBootstrap"/>). Same guards as the button (TryAllow, _openInProgress).
    /// Returns whether the file imported and a working estimate was created.</summary>
    private async Task<bool> RunOpenFileAsync(string? presetPath)
    {
        // A refused or overlapping open also clears the one-shot catalog skip, so a stale flag
        // from a bill quote cannot suppress the fill on a later, unrelated open.
        if (_openInProgress || !TryAllow(Feature.ImportReview)) { _skipNextCatalogFill = false; return false; }
        _openInProgress = true;
        // The skip flag is read and reset before any await, so it applies to this open only.
        var skipCatalog = _skipNextCatalogFill; // one-shot
        _skipNextCatalogFill = false;
        OpenFileButton.IsEnabled = false;
        QuoteFromBillButton.IsEnabled = false; // no concurrent open from a second button
        QuoteFolderButton.IsEnabled = false;
        CreateWorkingButton.IsEnabled = false; // no concurrent open+create while importing
        bool? highlightWorkingSucceeded = null;
        CatalogFillNotice? catalogNotice = null;
        try
        {
            IReadOnlyList<IStorageFile> files;
            if (presetPath is not null)
            {
                var presetFile = await StorageProvider.TryGetFileFromPathAsync(presetPath);
                files = presetFile is null ? [] : [presetFile];
            }
            else
            {
                files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Otwórz plik CYSATOR lub PDF KT",
                    AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType("Pliki CYSATOR") { Patterns = ["*.cysator"] }, new FilePickerFileType("PDF z zapisem CYSATOR") { Patterns = ["*.pdf"] }, FilePickerFileTypes.All],
                });
            }
            if (files.Count == 0)
            {
                _session.NotifyFilePickerCancelled();
                return false;
            }

            var file = files[0];
            var displayPath = file.TryGetLocalPath() ?? file.Name;

            // The unsaved-changes gate runs after a file is chosen. Cancelling the picker never
            // prompts, and a refused gate leaves the current session untouched.
            if (!await TryPassUnsavedGateForReplaceAsync())
                return false;

            if (!await TryImportCysatorAfterPickerAsync(file, displayPath))
                return false;

            _recentFiles.Add(displayPath);
            RebuildRecentFilesMenu();

            // Drafts tied to the previous working estimate are dropped only once the import has
            // succeeded.
            _drafts.OnWorkingCleared();

            // Create the working estimate right after the import when the licence allows it.
            if (_license.Allows(Feature.WorkingEstimateCreation))
            {
                var create = CysatorImportWorkingBootstrap.TryEnsureWorking(_session, _documents);
                highlightWorkingSucceeded = create.Succeeded;
            }
        }
        catch (Exception ex) { ReportUiException("Otwarcie pliku CYSATOR", ex); }
        finally
        {
            _openInProgress = false;
            OpenFileButton.IsEnabled = true;
            QuoteFromBillButton.IsEnabled = true;
            QuoteFolderButton.IsEnabled = true;
            // A working-creation attempt invalidates the grid; otherwise the chrome is refreshed as is.
            if (highlightWorkingSucceeded is { } succeeded) ApplySessionToUi(staleBecauseGridInvalidated: true, highlightWorkingSucceeded: succeeded);
            else ApplySessionToUi(staleBecauseGridInvalidated: false);
        }
        // The catalog fill runs after the finally block has re-enabled the buttons and cleared
        // _openInProgress, so a long search does not hold the open gate. It runs only when a
        // working estimate was actually created on this open.
        if (highlightWorkingSucceeded is true && !skipCatalog)
        {
            catalogNotice = await RunOwnCatalogFillAsync();
            ApplySessionToUi(staleBecauseGridInvalidated: true, highlightWorkingSucceeded: true);
        }
        await ShowCatalogNoticeAsync(catalogNotice); // once, after the background search
        return highlightWorkingSucceeded is true;
    }

    /// <summary>Explicit working estimate creation, e.g. after a failed creation on open. Uses the same
    /// helper as <see cref="OnOpenFileClick"/>.</summary>
    private async void OnCreateWorkingClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.WorkingEstimateCreation)) return;
        try
        {
            var result = CysatorImportWorkingBootstrap.TryEnsureWorking(_session, _documents);
            CatalogFillNotice? notice = null;
            // A success only: a refusal must not search.
            if (result.Succeeded) notice = await RunOwnCatalogFillAsync();
            ApplySessionToUi(staleBecauseGridInvalidated: true, highlightWorkingSucceeded: result.Succeeded);
            await ShowCatalogNoticeAsync(notice);
        }
        catch (Exception ex) { ReportUiException("Tworzenie kopii roboczej", ex); ApplySessionToUi(staleBecauseGridInvalidated: true, highlightWorkingSucceeded: false); }
    }

    /// <summary>Opens a saved session document picked from the document list.</summary>
    private async void OnOpenDocumentClick(object? sender, RoutedEventArgs e)
    {
        if (_openInProgress) return;
        if (!TryAllow(Feature.DocumentsOpen)) return;
        _openInProgress = true;
        CatalogFillNotice? notice = null;
        var opened = false;
        try
        {
            var picked = await new DocumentPickerDialog(_documents.ListSummaries()).ShowDialog<Guid?>(this);
            // A cancelled picker still refreshes the chrome: TryAllow may have changed the licence
            // state just before.
            if (picked is null)
            {
                ApplySessionToUi();
                return;
            }
            if (!await TryPassUnsavedGateForReplaceAsync()) return;
            // A failed document open leaves the current session in place; drafts are cleared only
            // after a successful open.
            if (!_documents.TryOpenDocument(picked.Value).Succeeded)
            {
                ShowErrorBanner($"Nie otwarto dokumentu: {_documents.LastError} [{_documents.LastErrorCode}]. Bieżąca sesja pozostała bez zmian.");
                ApplySessionToUi();
                return;
            }
            _drafts.OnWorkingCleared();
            opened = true;
            notice = await RunOwnCatalogFillAsync();
        }
        catch (Exception ex) { ReportUiException("Otwarcie dokumentu", ex); }
        finally
        {
            // Cleared before the chrome is reapplied, because that refresh decides from this flag
            // whether the open buttons are enabled.
            _openInProgress = false; // before re-chrome: the button gate reads it
            if (opened) ApplySessionToUi(staleBecauseGridInvalidated: true, highlightWorkingSucceeded: true);
            else ApplySessionToUi();
        }
        await ShowCatalogNoticeAsync(notice);
    }
}
