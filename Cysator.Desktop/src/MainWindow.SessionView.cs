/*
 * Keeps the session view of the main window in step with the loaded source file, the working copy
 * and the session calculation. ApplySessionToUi is the central refresh: it recomputes button
 * states from the loading, open and save flags and the license chrome, rebuilds the
 * stored-estimate grid and lists, and picks one banner. Observed markup rates are read again only
 * when the source object changes, and are then pushed into the rate boxes. The session result is
 * tied to the working copy it was computed against, and it is dropped when that copy is replaced.
 * Saving is guarded by _saveInProgress, a license check and an optional import-gap dialog. The L2
 * edit boards are rebuilt only when the source or the working reference changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Cysator.Calculation;
using Cysator.Desktop.Documents;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.Licensing;
using Cysator.Domain;
using Cysator.Licensing;
using Cysator.Persistence;
using Cysator.Reporting;
using Cysator.Reporting.Stored;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the markup rates only when the Source reference differs from the last one seen.
    /// Repeated refreshes of the same source leave the rate boxes, and anything typed into them,
    /// untouched. ApplySessionToUi calls this on every refresh.
    /// </summary>
    private void ApplyObservedMarkups()
    {
        var src = _session.Source;
        // This compares references, not contents. A reloaded source that is a new object with
        // equal data is read again. A null source seen twice also returns here.
        if (ReferenceEquals(src, _markupSource))
        {
            return;
        }

        _markupSource = src;
        _observedRates = src is null
            ? ObservedMarkupRates.None
            : ObservedMarkupReader.Read(src.StructuralObservation);
        // Any existing result was computed under rates taken from a different source, so it is
        // discarded before the boxes are overwritten.
        if (_sessionCalculation is not null)
        {
            ClearSessionCalculation();
        }

        // The flag stays raised only while the boxes are written by code here. It is reset in
        // finally, so a throwing formatter cannot leave it set.
        _suppressRateClear = true;
        try
        {
            // A missing rate becomes an empty string. The hint text treats an empty field as "no
            // value", never as zero.
            VatRateBox.Text = _observedRates.Vat is { } vat
                ? ObservedMarkupReader.Format(vat)
                : string.Empty;
            PreviewKpRateBox.Text = _observedRates.Kp is { } kp
                ? ObservedMarkupReader.Format(kp)
                : string.Empty;
            PreviewZRateBox.Text = _observedRates.Z is { } z
                ? ObservedMarkupReader.Format(z)
                : string.Empty;
            // Mirrors the freshly written session VAT text into the preview VAT box. This still
            // runs inside the suppression window.
            SyncRatesFromSession();
        }
        finally
        {
            _suppressRateClear = false;
        }
    }

    /// <summary>
    /// Both label maps are rebuilt from the source's structural observation on every call. They are
    /// null when no source is loaded.
    /// </summary>
    private IReadOnlyDictionary<int, string>? CurrentCatalogs()
        => _session.Source is { } s ? PositionCatalogLabel.Map(s.StructuralObservation) : null;

    private IReadOnlyDictionary<int, string>? CurrentElements()
        => _session.Source is { } s ? ElementGroupLabel.Map(s.StructuralObservation) : null;

    /// <summary>
    /// The order of the checks sets the priority. A VAT conflict wins even when a VAT value is also
    /// present; a found VAT comes next; the generic prompt is the fallback.
    /// </summary>
    private string SessionRateHint()
    {
        if (_observedRates.VatConflict)
        {
            return
                "W pliku są sprzeczne stawki VAT. Pole zostaje puste. "
                + "Puste pole oznacza brak, nie zero.";
        }

        if (_observedRates.Vat.HasValue)
        {
            // The note about opust is appended only when the file contained one.
            var opust = _observedRates.OpustPresent
                ? " Opust z pliku nie wchodzi do liczenia."
                : string.Empty;
            return
                "Stawka VAT z narzutów pliku jest w polu. Możesz ją zmienić przed przeliczeniem."
                + opust
                + " L1 nie dolicza Kp/Z (są już w cj). Puste pole oznacza brak, nie zero.";
        }

        return
            "Wynik sesji nie jest zapisany. Wpisz VAT, potem przelicz. "
            + "Puste pole stawki oznacza brak, nie zero.";
    }

    /// <summary>
    /// Does nothing when there is no result, so the stale flag can only be true while a result
    /// exists.
    /// </summary>
    private void MarkSessionStale()
    {
        if (_sessionCalculation is null)
        {
            return;
        }

        _sessionCalculationStale = true;
    }

    /// <summary>
    /// Clears the result, the working copy it belongs to and the stale flag together.
    /// ApplySessionToUi compares _sessionCalculationWorking with the session's working copy to
    /// decide when to call this.
    /// </summary>
    private void ClearSessionCalculation()
    {
        _sessionCalculation = null;
        _sessionCalculationWorking = null;
        _sessionCalculationStale = false;
    }

    /// <summary>
    /// Returns null when there is no result. The overlay carries the result, its timestamp and the
    /// stale flag, and it feeds both the grid projection and the session summary.
    /// </summary>
    private StoredSessionOverlay? CurrentSessionOverlay()
    {
        if (_sessionCalculation?.Result is not { } r)
        {
            return null;
        }

        return new StoredSessionOverlay(r, _sessionCalculatedAt, _sessionCalculationStale);
    }

    /// <summary>Session overlay for the export mode selected in the UI.</summary>
    private StoredSessionOverlay? CurrentExportSession()
    {
        // Export-mode null and stale both yield null, so a stale result is never handed to an
        // export, and neither is a missing one.
        if (!WantsSessionExport())
        {
            return null;
        }

        if (_sessionCalculationStale)
        {
            return null;
        }

        return CurrentSessionOverlay();
    }

    /// <summary>
    /// Index 1 of the export-mode box selects session export. A box that is not yet assigned gives
    /// null, and null == 1 is false.
    /// </summary>
    private bool WantsSessionExport()
        => StoredExportModeBox?.SelectedIndex == 1;

    /// <summary>
    /// Copies the preview VAT text into the session box; SyncRatesFromSession does the same in the
    /// other direction. _syncingRates is held only for the copy and is reset in finally. The null
    /// checks cover calls made before the named controls exist.
    /// </summary>
    private void SyncRatesFromPreview()
    {
        if (VatRateBox is null || PreviewVatRateBox is null)
        {
            return;
        }

        _syncingRates = true;
        try
        {
            VatRateBox.Text = PreviewVatRateBox.Text;
        }
        finally
        {
            _syncingRates = false;
        }
    }

    private void SyncRatesFromSession()
    {
        if (PreviewVatRateBox is null || VatRateBox is null)
        {
            return;
        }

        _syncingRates = true;
        try
        {
            PreviewVatRateBox.Text = VatRateBox.Text;
        }
        finally
        {
            _syncingRates = false;
        }
    }

    /// <summary>
    /// Returns null both when a save is already running and when the user cancels the gap dialog.
    /// Returns a "license" failure when the feature is refused. Otherwise it returns whatever
    /// TrySaveIncludingPendingDrafts produces.
    /// </summary>
    private async Task<DocumentStoreOperationResult?> TrySaveWithImportGapGateAsync(bool asNew)
    {
        if (_saveInProgress)
        {
            return null;
        }

        // Saving as new and plain saving are licensed as separate features.
        var feature = asNew ? Feature.SaveDocumentAsNew : Feature.SaveDocument;
        if (!TryAllow(feature))
        {
            return DocumentStoreOperationResult.Failed("license", _license.Refusal(feature));
        }

        // The flag is set before the refresh, so that refresh disables the open, save, calculate
        // and export buttons and shows BusyText while the dialog may be open. The flag is cleared
        // in finally.
        _saveInProgress = true;
        ApplySessionToUi();
        try
        {
            // The gap is assessed between the imported snapshot and the working copy. The dialog
            // appears only when IsRequired is set, and its message is assumed non-null in that
            // case.
            var gap = SaveImportGapWarning.Assess(_session.Snapshot, _session.Working);
            if (gap.IsRequired)
            {
                var decision = await ShowSaveImportGapDialogAsync(gap.Message!);
                // Any decision other than Cancel falls through to the save.
                if (decision == SaveImportGapDecision.Cancel)
                {
                    return null;
                }
            }

            return TrySaveIncludingPendingDrafts(asNew);
        }
        finally
        {
            _saveInProgress = false;
        }
    }

    /// <summary>
    /// Both dialogs are shown modally with this window as owner. The awaited value is the user's
    /// decision.
    /// </summary>
    private async Task<UnsavedChangesDecision> ShowUnsavedChangesDialogAsync()
    {
        var dialog = new UnsavedChangesDialog();
        return await dialog.ShowDialog<UnsavedChangesDecision>(this);
    }

    private async Task<SaveImportGapDecision> ShowSaveImportGapDialogAsync(string message)
    {
        var dialog = new SaveImportGapDialog(message);
        return await dialog.ShowDialog<SaveImportGapDecision>(this);
    }

    /// <summary>
    /// Rebuilds the whole session view from the current state. The two parameters affect only which
    /// banner is chosen. The order matters: button states first, then markups and the
    /// working-identity check, then the grid and lists, then chrome, then the calculation and
    /// export buttons, and the banner last.
    /// </summary>
    private void ApplySessionToUi(
        bool staleBecauseGridInvalidated = false,
        bool? highlightWorkingSucceeded = null)
    {
        var busy = _session.IsLoading;
        var chrome = _license.Chrome;
        // The busy text is shown while the session is loading or while a save is running.
        BusyText.IsVisible = busy || _saveInProgress;
        // Open requires no load, no open and no save in progress, plus the import license. The
        // bill-quote and folder buttons copy this state exactly.
        OpenFileButton.IsEnabled =
            !busy
            && !_openInProgress
            && !_saveInProgress
            && chrome.Allows(Feature.ImportCysator);
        QuoteFromBillButton.IsEnabled = OpenFileButton.IsEnabled;
        QuoteFolderButton.IsEnabled = OpenFileButton.IsEnabled;
        // Create-working relies on CanTryCreateWorking rather than on the loading flag.
        CreateWorkingButton.IsEnabled =
            _session.CanTryCreateWorking
            && !_openInProgress
            && !_saveInProgress
            && chrome.Allows(Feature.CreateWorking);
        OpenDocumentButton.IsEnabled =
            !busy
            && !_openInProgress
            && !_saveInProgress
            && chrome.Allows(Feature.OpenDocument);
        SaveDocumentButton.IsEnabled =
            _session.Working is not null
            && !busy
            && !_openInProgress
            && !_saveInProgress
            && chrome.Allows(Feature.SaveDocument);
        SaveDocumentAsNewButton.IsEnabled =
            _session.Working is not null
            && !busy
            && !_openInProgress
            && !_saveInProgress
            && chrome.Allows(Feature.SaveDocumentAsNew);
        ApplyLicenseBanner(chrome);

        // These fallback texts appear only when the session supplies no message.
        StatusText.Text =
            _session.StatusMessage ?? "Wybierz plik .cysator, aby zobaczyć pozycje MVP (id, na, ob, cj, jm).";
        WorkingStatusText.Text =
            _session.WorkingStatusMessage ?? "Kopia robocza: brak (po udanym imporcie CYSATOR tworzona automatycznie; Zapisz utrwala JSON V1 — bez kalkulacji).";
        var snapshot = _session.Snapshot;
        WindowStatusText.Text = FormatWindowStatus(snapshot);
        // This must run before the identity check and CurrentSessionOverlay. When the source has
        // changed it may already have cleared the calculation, and the projection below must see
        // that cleared state.
        ApplyObservedMarkups();
        // Working replaced: stale result — clear silently.
        if (!ReferenceEquals(_sessionCalculationWorking, _session.Working))
        {
            ClearSessionCalculation();
        }
        // With no snapshot, every list is reset to an empty array. _storedGridRoots is emptied
        // too, so later toggles and searches operate on nothing.
        if (snapshot is null)
        {
            SkippedList.ItemsSource = Array.Empty<ImportViewer.SkippedStructuralDisplayRow>();
            NonPozycjaList.ItemsSource = Array.Empty<ImportViewer.NonPozycjaSectionDisplayRow>();
            _storedGridRoots = Array.Empty<StoredEstimateGridRow>();
            StoredEstimateGrid.ItemsSource = Array.Empty<StoredEstimateGridRow>();
            StoredOverheadsList.ItemsSource = Array.Empty<StoredOverheadDisplayRow>();
            StoredTotalsList.ItemsSource = Array.Empty<StoredTotalDisplayRow>();
            StoredPreviewStatusText.Text = StoredPreviewChrome.StatusLine(
                hasStoredPreview: false,
                fileReadError: _session.ScreenState == ImportViewerScreenState.FileReadError,
                message: _session.StatusMessage);
            SessionSummaryText.Text = "Podsumowanie sesji — brak wyniku.";
            SessionPreviewStatusText.Text = "Brak przeliczenia sesji. Wpisz VAT i naciśnij Przelicz.";
            ApplyDiagnosticFilterToUi(null);
        }
        else
        {
            SkippedList.ItemsSource = snapshot.SkippedStructural;
            NonPozycjaList.ItemsSource = snapshot.NonPozycjaSections;
            var readonlyEstimate = _session.Source?.ReadonlyEstimate;
            var session = CurrentSessionOverlay();
            // With a readonly estimate, the grid is projected from it together with the working
            // copy and the session overlay. Without one, the snapshot's stored rows are used as
            // they are.
            _storedGridRoots = readonlyEstimate is null
                ? snapshot.StoredGridRows
                : StoredEstimateGridProjection.Project(
                    readonlyEstimate,
                    _session.Working,
                    session);
            // License masking applies to whichever roots were chosen. The masked roots are kept,
            // and ToggleStoredGridRow searches over them later.
            _storedGridRoots = LicensePreviewMask.Apply(
                _storedGridRoots,
                _license.Snapshot.State);
            StoredEstimateGrid.ItemsSource = StoredEstimateGridProjection.Search(
                _storedGridRoots,
                StoredGridSearchBox.Text);
            StoredOverheadsList.ItemsSource = snapshot.StoredOverheads;
            StoredTotalsList.ItemsSource = LicensePreviewMask.ApplyTotals(
                snapshot.StoredTotals,
                _license.Snapshot.State);
            StoredPreviewStatusText.Text = FormatStoredPreviewStatus(snapshot);
            SessionSummaryText.Text = StoredEstimateGridProjection.FormatSessionSummary(session);
            // No overlay shows the rate hint. A stale overlay prefixes a request to recalculate to
            // the refusal summary. A fresh one shows the refusal summary and the caption.
            SessionPreviewStatusText.Text = session is null
                ? SessionRateHint()
                : session.IsStale
                    ? $"Wynik nieaktualny — przelicz. {session.RefusalSummary}"
                    : $"{session.RefusalSummary} — {session.DisplayCaption}";
            ApplyDiagnosticFilterToUi(snapshot);
        }

        // Stored chrome reads OpenFileButton.IsEnabled and SessionPreviewStatusText, so both must
        // already be set above.
        ApplyStoredPreviewChrome(snapshot is not null);
        RefreshL2EditBoards();
        ApplyL2Chrome();
        ApplyPreviewSessionColumns();
        if (ImportUserSummaryText is not null)
        {
            ImportUserSummaryText.Text =
                ImportViewerDiagnosticSummaries.FormatUserImportSentence(
                    snapshot,
                    snapshot?.ScreenState ?? _session.ScreenState,
                    hasWorking: _session.Working is not null);
        }

        // Calculation is allowed when a working copy exists or can be created and nothing is busy.
        // Both calculate buttons share the same state.
        var workingEligible = (_session.Working is not null || _session.CanTryCreateWorking)
                              && !busy
                              && !_openInProgress
                              && !_saveInProgress;
        var calculateOk = workingEligible && chrome.Allows(Feature.CalculateEstimate);
        CalculateSessionButton.IsEnabled = calculateOk;
        RecalcPreviewButton.IsEnabled = calculateOk;
        // Session exports need a result that is not stale. Marking the result stale disables PDF
        // and Excel until it is recalculated.
        var hasCalcReady = _sessionCalculation?.Result is not null
                           && !_sessionCalculationStale
                           && !busy
                           && !_openInProgress
                           && !_saveInProgress;
        SavePdfButton.IsEnabled = hasCalcReady && chrome.Allows(Feature.ExportPdf);
        SaveExcelButton.IsEnabled = hasCalcReady && chrome.Allows(Feature.ExportExcel);

        // Stored exports need both the readonly estimate and a snapshot, independent of any
        // session result.
        var hasReadonly = _session.Source?.ReadonlyEstimate is not null
                          && snapshot is not null
                          && !busy
                          && !_openInProgress
                          && !_saveInProgress;
        var pdfOk = hasReadonly && chrome.Allows(Feature.ExportPdf);
        SaveStoredPdfButton.IsEnabled = pdfOk;
        // The CYSATOR save and its kind selector are gated by the PDF export feature, not by a feature
        // of their own.
        SaveCysatorFileButton.IsEnabled = pdfOk;
        CysatorExportKindBox.IsEnabled = pdfOk;
        SaveStoredExcelButton.IsEnabled = hasReadonly && chrome.Allows(Feature.ExportExcel);

        // Without a result, the list and report fall back to empty and the status falls back to
        // the rate hint.
        SessionCalcList.ItemsSource = _sessionCalculation?.Lines
                                      ?? Array.Empty<SessionLineDisplayRow>();
        SessionReportBox.Text = _sessionCalculation?.ReportText ?? string.Empty;
        SessionCalcStatusText.Text = _sessionCalculation?.Status ?? SessionRateHint();
        // The drafts are notified on every refresh while no working copy exists, not only when it
        // first disappears.
        if (_session.Working is null)
        {
            _drafts.OnWorkingCleared();
        }

        // The first matching branch decides the banner. A file read error comes first, then a grid
        // invalidation with a working message, then a grid invalidation with a working copy, then
        // a semantic import failure, partial positions, warnings, and otherwise no banner.
        if (_session.ScreenState == ImportViewerScreenState.FileReadError)
        {
            BannerBorder.IsVisible = true;
            BannerBorder.Background = ErrorBannerBrush;
            BannerText.Text = _session.StatusMessage ?? "Błąd odczytu pliku.";
        }
        else if (staleBecauseGridInvalidated && _session.WorkingStatusMessage is { } workingMsg)
        {
            // Red when highlighting explicitly failed, or when it was not reported as succeeded
            // and no working copy exists. For example, null with a working copy falls through to
            // the state checks below, and true never reaches red here.
            if (highlightWorkingSucceeded == false
                || (highlightWorkingSucceeded != true && _session.Working is null))
            {
                BannerBorder.IsVisible = true;
                BannerBorder.Background = ErrorBannerBrush;
                BannerText.Text = workingMsg;
            }
            else if (snapshot?.ScreenState == ImportViewerScreenState.ReadyWithWarnings)
            {
                BannerBorder.IsVisible = true;
                BannerBorder.Background = WarningBannerBrush;
                BannerText.Text = Cysator.Desktop.ImportViewer.ImportViewerDiagnosticSummaries
                    .FormatWorkingOkWithImportWarnings(workingMsg, snapshot);
            }
            else if (snapshot?.ScreenState == ImportViewerScreenState.PartialPositions)
            {
                BannerBorder.IsVisible = true;
                BannerBorder.Background = WarningBannerBrush;
                BannerText.Text = workingMsg + " Część pozycji ma status Partial (puste lub powielone pola MVP albo polityka ErrorPosition).";
            }
            else
            {
                BannerBorder.IsVisible = true;
                BannerBorder.Background = WorkingOkBannerBrush;
                BannerText.Text = workingMsg;
            }
        }
        else if (staleBecauseGridInvalidated && _session.Working is not null)
        {
            if (snapshot?.ScreenState == ImportViewerScreenState.ReadyWithWarnings)
            {
                BannerBorder.IsVisible = true;
                BannerBorder.Background = WarningBannerBrush;
                BannerText.Text = Cysator.Desktop.ImportViewer.ImportViewerDiagnosticSummaries
                    .FormatWorkingOkWithImportWarnings(
                        "Utworzono kopię roboczą MVP.",
                        snapshot);
            }
            else
            {
                BannerBorder.IsVisible = true;
                BannerBorder.Background = WorkingOkBannerBrush;
                BannerText.Text = "Utworzono kopię roboczą MVP.";
            }
        }
        else if (snapshot?.SemanticImportFailed == true)
        {
            BannerBorder.IsVisible = true;
            BannerBorder.Background = ErrorBannerBrush;
            BannerText.Text = "Błąd semantyczny importu (ImportFailed=true). Working nie może zostać utworzony — sprawdź diagnostyki semantyczne.";
        }
        else if (snapshot?.ScreenState == ImportViewerScreenState.PartialPositions)
        {
            BannerBorder.IsVisible = true;
            BannerBorder.Background = WarningBannerBrush;
            BannerText.Text = "Część pozycji ma status Partial (puste lub powielone pola MVP albo polityka ErrorPosition).";
        }
        else if (snapshot?.ScreenState == ImportViewerScreenState.ReadyWithWarnings)
        {
            BannerBorder.IsVisible = true;
            BannerBorder.Background = WarningBannerBrush;
            BannerText.Text = Cysator.Desktop.ImportViewer.ImportViewerDiagnosticSummaries
                .FormatReadyWithWarningsBanner(snapshot);
        }
        else
        {
            BannerBorder.IsVisible = false;
        }
    }

    /// <summary>
    /// Returns early until the named XAML fields are assigned and the guard accepts all eight
    /// controls.
    /// </summary>
    private void ApplyStoredPreviewChrome(bool hasStoredPreview)
    {
        if (!_xamlNamedFieldsAssigned
            || !XamlNamedFieldGuard.AllAssigned(
                StoredEmptyState,
                StoredEstimateGrid,
                StoredPreviewSplitter,
                StoredDetailPanels,
                StoredPreviewBody,
                StoredPreviewStatusText,
                StoredEmptyOpenButton,
                StoredPreviewTools))
        {
            return;
        }

        var showEmpty = StoredPreviewChrome.ShowEmptyState(hasStoredPreview);
        var showDetails = StoredPreviewChrome.ShowDetailPanels(hasStoredPreview);
        // The preview tools need both the detail panels and the calculation license.
        var showTools = showDetails && _license.Allows(Feature.CalculateEstimate);

        StoredEmptyState.IsVisible = showEmpty;
        StoredEstimateGrid.IsVisible = !showEmpty;
        StoredPreviewSplitter.IsVisible = showDetails;
        StoredDetailPanels.IsVisible = showDetails;
        StoredPreviewTools.IsVisible = showTools;
        // The empty-state open button follows the main open button, which ApplySessionToUi sets
        // earlier.
        StoredEmptyOpenButton.IsEnabled = OpenFileButton.IsEnabled;

        StoredPreviewStatusText.TextWrapping = showDetails
            ? TextWrapping.Wrap
            : TextWrapping.NoWrap;

        // Needs at least three row definitions. With details the layout is grid 2*, splitter 8px
        // and panels 1*; without them it is 1*, 0 and 0, so the grid fills the body.
        if (StoredPreviewBody.RowDefinitions.Count >= 3)
        {
            StoredPreviewBody.RowDefinitions[0].Height =
                showDetails
                    ? new GridLength(2, GridUnitType.Star)
                    : new GridLength(1, GridUnitType.Star);
            StoredPreviewBody.RowDefinitions[1].Height =
                showDetails ? new GridLength(8) : new GridLength(0);
            StoredPreviewBody.RowDefinitions[2].Height =
                showDetails
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(0);
        }

        // The tooltip combines the preview state with the session status text, which the refresh
        // set just before calling this.
        ToolTip.SetTip(
            StoredPreviewStatusText,
            StoredPreviewChrome.StatusTooltip(
                hasStoredPreview,
                SessionPreviewStatusText?.Text));
    }

    /// <summary>
    /// Produces text such as "plik.cysator · kopia robocza · niezapisane". The dirty suffix appears
    /// only when HasUnsavedWork is true.
    /// </summary>
    private string FormatWindowStatus(ImportViewerSnapshot? snapshot)
    {
        var file = snapshot?.FilePath ?? "Brak otwartego pliku";
        var mode = _session.Working is not null ? "kopia robocza" : "źródło";
        var dirty = HasUnsavedWork() ? " · niezapisane" : string.Empty;
        return $"{file} · {mode}{dirty}";
    }

    /// <summary>
    /// The counts come from the snapshot's rows, not from the projected or license-masked roots
    /// held in _storedGridRoots.
    /// </summary>
    private static string FormatStoredPreviewStatus(ImportViewerSnapshot snapshot)
    {
        var rootCount = snapshot.StoredGridRows.Count;
        var gridRowCount = StoredEstimateGridProjection.Flatten(snapshot.StoredGridRows).Count;
        return
            $"Podgląd z pliku: {rootCount} działów/pozycji głównych, {gridRowCount} wierszy w siatce, "
            + $"{snapshot.StoredOverheads.Count} narzutów, {snapshot.StoredTotals.Count} sum. "
            + "Wartości z pliku — bez przeliczenia. Edycja ob nie zmienia sum.";
    }

    /// <summary>
    /// Styles each row as it loads. Every property is set in both of its states, so a reused row
    /// container does not keep styling from a previous row.
    /// </summary>
    private void OnStoredGridLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is not StoredEstimateGridRow row)
        {
            return;
        }

        // "subtotal" and "przedmiar" share the measurement brush. Any class not listed gets the
        // fallback brush.
        e.Row.Background = row.StyleClass switch
        {
            "element" => ElementRowBrush,
            "subtotal" => MeasurementRowBrush,
            "pozycja" => PositionRowBrush,
            "przedmiar" => MeasurementRowBrush,
            "rms-r" => ResourceLaborBrush,
            "rms-m" => ResourceMaterialBrush,
            "rms-s" => ResourceEquipmentBrush,
            _ => ResourceFallbackBrush
        };

        e.Row.FontWeight =
            row.Kind == StoredEstimateRowKind.Root
            || row.Kind == StoredEstimateRowKind.Subtotal
                ? FontWeight.Bold
                : FontWeight.Normal;
        e.Row.FontStyle = row.IsItalic ? FontStyle.Italic : FontStyle.Normal;
        ToolTip.SetTip(e.Row, row.Tooltip);
    }

    /// <summary>
    /// The expand button's DataContext is its grid row, so the click toggles that row.
    /// </summary>
    private void OnStoredGridExpandClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button { DataContext: StoredEstimateGridRow row })
        {
            ToggleStoredGridRow(row);
        }
    }

    /// <summary>
    /// Double tap acts on the selected item rather than on the tapped element, and only on rows
    /// that have children.
    /// </summary>
    private void OnStoredGridDoubleTapped(
        object? sender,
        Avalonia.Input.TappedEventArgs e)
    {
        if (StoredEstimateGrid.SelectedItem is StoredEstimateGridRow row && row.HasChildren)
        {
            ToggleStoredGridRow(row);
        }
    }

    /// <summary>
    /// Flips the expanded flag and its glyph, then reassigns ItemsSource from a fresh search over
    /// the kept roots, so the visible rows follow the new expansion state and the current filter.
    /// </summary>
    private void ToggleStoredGridRow(StoredEstimateGridRow row)
    {
        if (!row.HasChildren)
        {
            return;
        }

        row.IsExpanded = !row.IsExpanded;
        row.ExpandGlyph = row.IsExpanded ? "▾" : "▸";
        StoredEstimateGrid.ItemsSource = StoredEstimateGridProjection.Search(
            _storedGridRoots,
            StoredGridSearchBox.Text);
    }

    /// <summary>
    /// Shows the L2 rate boxes, the mode controls and the edit expander only in L2 mode. It returns
    /// early until the controls are assigned.
    /// </summary>
    private void ApplyL2Chrome()
    {
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, PreviewCalcModeBox)
            || !XamlNamedFieldGuard.AllAssigned(
                PreviewKpLabel,
                PreviewKpRateBox,
                PreviewZLabel,
                PreviewZRateBox,
                PreviewOverheadModeBox,
                PreviewUnitDecimalsBox,
                PreviewApplyDzialBox,
                L2EditsExpander))
        {
            return;
        }

        var l2 = IsL2Mode();
        PreviewKpLabel.IsVisible = l2;
        PreviewKpRateBox.IsVisible = l2;
        PreviewZLabel.IsVisible = l2;
        PreviewZRateBox.IsVisible = l2;
        PreviewOverheadModeBox.IsVisible = l2;
        PreviewUnitDecimalsBox.IsVisible = l2;
        PreviewApplyDzialBox.IsVisible = l2;
        L2EditsExpander.IsVisible = l2;
        ApplyPreviewSessionColumns();
    }

    /// <summary>
    /// Result columns show whenever a result exists, even a stale one. The L2 columns additionally
    /// require L2 mode.
    /// </summary>
    private void ApplyPreviewSessionColumns()
    {
        if (StoredEstimateGrid is null)
        {
            return;
        }

        var hasResult = _sessionCalculation?.Result is not null;
        var l2 = hasResult && IsL2Mode();
        SetGridColumnVisible(StoredEstimateGrid, "Przeliczone", hasResult);
        SetGridColumnVisible(StoredEstimateGrid, "Różnica", hasResult);
        SetGridColumnVisible(StoredEstimateGrid, "L2 R", l2);
        SetGridColumnVisible(StoredEstimateGrid, "L2 M", l2);
        SetGridColumnVisible(StoredEstimateGrid, "L2 S", l2);
        SetGridColumnVisible(StoredEstimateGrid, "L2 Kp", l2);
        SetGridColumnVisible(StoredEstimateGrid, "L2 Z", l2);
        SetGridColumnVisible(StoredEstimateGrid, "L2 cj", l2);
    }

    /// <summary>
    /// Only the first column whose string header matches is changed. Columns with non-string
    /// headers are skipped, and an unknown header changes nothing.
    /// </summary>
    private static void SetGridColumnVisible(
        DataGrid grid,
        string header,
        bool visible)
    {
        foreach (var column in grid.Columns)
        {
            if (column.Header is string h && h == header)
            {
                column.IsVisible = visible;
                return;
            }
        }
    }

    /// <summary>
    /// Rebuilds the boards only when the source or working reference changes. Otherwise the
    /// existing rows, and any values typed into them, are kept as they are.
    /// </summary>
    private void RefreshL2EditBoards()
    {
        var source = _session.Source;
        if (ReferenceEquals(source, _l2EditSource)
            && ReferenceEquals(_session.Working, _l2EditWorking))
        {
            return;
        }

        _l2EditSource = source;
        _l2EditWorking = _session.Working;
        _l2ZestEdits.Clear();
        _l2NormEdits.Clear();

        var r = source?.ReadonlyEstimate;
        IReadOnlyDictionary<int, decimal>? l2Overrides = null;
        if (r is not null)
        {
            // Price-list overrides are built only when a readonly estimate and an active L2 price
            // list both exist.
            var priceList = _priceList.ActiveForL2;
            if (priceList is not null)
            {
                l2Overrides = PriceListL2Overrides.Build(r, priceList);
            }
        }

        if (r is not null)
        {
            foreach (var row in r.ResourceDictionary)
            {
                // The price is chosen in this order: the raw purchase price, then the raw catalog
                // price, then empty. A price-list override replaces it, formatted as "0.00" in
                // pl-PL so 12.5 becomes "12,50". The working copy's zest edit has the final word.
                var price = row.PurchasePrice.Raw ?? row.CatalogPrice.Raw ?? string.Empty;
                if (l2Overrides is not null
                    && l2Overrides.TryGetValue(row.SectionIndex, out var priceListOverride))
                {
                    price = priceListOverride.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"));
                }

                // SourceText always holds the file's own raw price, unaffected by either override.
                var sourcePrice = row.PurchasePrice.Raw ?? row.CatalogPrice.Raw ?? string.Empty;
                if (_session.Working?.ResourceEdits.ZestPrices.TryGetValue(
                        row.SectionIndex,
                        out var zestOverride) == true)
                {
                    price = zestOverride;
                }

                _l2ZestEdits.Add(new L2ZestEditRow(
                    row.SectionIndex,
                    row.Name ?? row.SectionName,
                    row.Type ?? string.Empty,
                    row.Unit ?? string.Empty,
                    price)
                {
                    SourceText = sourcePrice
                });
            }

            // Norm rows cover positions inside elements as well as orphan positions. Each input
            // shows the file's Nz.Tab text unless the working copy has a norm edit under the same
            // section index.
            foreach (var pos in r.Elements.SelectMany(e => e.Positions).Concat(r.OrphanPositions))
            {
                foreach (var ri in pos.ResourceInputs)
                {
                    var effective = ri.Nz.Tab.Raw ?? string.Empty;
                    if (_session.Working?.ResourceEdits.Norms.TryGetValue(
                            ri.SectionIndex,
                            out var norm) == true)
                    {
                        effective = norm;
                    }

                    _l2NormEdits.Add(new L2NormEditRow(
                        ri.SectionIndex,
                        pos.Name ?? pos.SourceId ?? pos.SectionName,
                        ri.ResolvedName ?? ri.SectionName,
                        effective)
                    {
                        SourceText = ri.Nz.Tab.Raw ?? string.Empty
                    });
                }
            }
        }

        L2ZestGrid.ItemsSource = _l2ZestEdits;
        L2NormGrid.ItemsSource = _l2NormEdits;
    }

    /// <summary>
    /// Collects the parsed price for each row keyed by section index. Rows that fail to parse or
    /// produce no value are left out. When two rows share a section index, the later one wins.
    /// </summary>
    private Dictionary<int, decimal> ReadZestOverrides()
    {
        var values = new Dictionary<int, decimal>();
        foreach (var row in _l2ZestEdits)
        {
            if (TrySessionNumber(row.PriceText, 4, out var value) && value.HasValue)
            {
                values[row.SectionIndex] = value.Value;
            }
        }

        return values;
    }
}
