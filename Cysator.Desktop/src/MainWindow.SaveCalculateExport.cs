/*
 * Saves the JSON document, guards closing and file replacement against losing unsaved work,
 * imports a picked CYSATOR file or PDF, runs the session calculation in native or L2 mode, and
 * exports reports. Every save goes through TrySaveWithImportGapGateAsync: a null result is treated
 * as no save having happened, and a failed result becomes a red banner. HasUnsavedWork joins the
 * document's dirty flag with the three pending draft editors. Rate, mode, Dzial and resource-cell
 * edits never recalculate; they call MarkSessionStale when a result exists, and only Calculate
 * stores a fresh _sessionCalculation and clears _sessionCalculationStale. Session report exports
 * need that fresh result, while form and stored-preview exports work from the opened source and
 * refuse to overwrite it.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Cysator.Desktop.Documents;
using Cysator.Licensing;
using Cysator.Calculation;
using Cysator.Reporting;
using Cysator.Domain;
using Avalonia.Platform.Storage;
using Cysator.Import.Cysator;
using Cysator.Reporting.Pdf;
using Cysator.Reporting.Excel;
using Cysator.Reporting.Stored;
using Cysator.Desktop.ImportViewer;
using Cysator.Persistence;

#pragma warning disable CS8601

namespace Cysator.Desktop;

public partial class MainWindow
{
    private async void OnSaveDocumentClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When the license does not allow document saving, the handler returns before any dialog
        // or store call.
        if (!TryAllow(Feature.DocumentSave))
        {
            return;
        }

        // An exception escaping an async void handler cannot be caught by any caller, so it is
        // caught here and shown in the banner through ReportUiException.
        try
        {
            await RunSaveWithImportGapGateAsync(
                asNew: false, failurePrefix: "Zapis nieudany");
        }
        catch (Exception ex)
        {
            ReportUiException("Zapis dokumentu", ex);
        }
    }

    private async void OnSaveDocumentAsNewClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Same flow as the plain save, but with its own feature gate, asNew: true and its own
        // banner prefix.
        if (!TryAllow(Feature.DocumentSaveAs))
        {
            return;
        }

        try
        {
            await RunSaveWithImportGapGateAsync(
                asNew: true, failurePrefix: "Zapisz jako nowy — błąd");
        }
        catch (Exception ex)
        {
            ReportUiException("Zapisz jako nowy", ex);
        }
    }

    private async Task RunSaveWithImportGapGateAsync(bool asNew, string failurePrefix)
    {
        // A null result skips the banner entirely and only repaints; a non-null result repaints
        // with the save outcome before any banner is set.
        var result = await TrySaveWithImportGapGateAsync(asNew);
        if (result is null)
        {
            ApplySessionToUi();
            return;
        }

        ApplySessionToUi(true, result.Succeeded);
        if (!result.Succeeded)
        {
            BannerBorder.IsVisible = true;
            BannerBorder.Background = ErrorBannerBrush;
            // The result's own reason and code win, and the document store's last error fills in
            // for each one that is null. For example, a null reason with LastError "E" and code
            // "C" gives "Zapis nieudany: E [C]." followed by the note that the in-memory changes
            // are kept.
            BannerText.Text =
                $"{failurePrefix}: {result.FailureReason ?? _documents.LastError} [{result.FailureCode ?? _documents.LastErrorCode}]. Zmiany w pamięci zachowane.";
        }
    }

    /// <summary>
    /// The app stays open until the working document is saved or unsaved changes are explicitly discarded.
    /// </summary>
    private async void OnWindowClosing(
        object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        try
        {
            // Set just before this handler's own Close() calls, so the Closing event they raise
            // passes straight through instead of prompting a second time.
            if (_closeConfirmed)
            {
                return;
            }

            // With nothing to save, the document store is disposed and the close goes ahead,
            // because e.Cancel is still false.
            if (!HasUnsavedWork())
            {
                _documents.Dispose();
                return;
            }

            // Cancel must be set before the first await, since the event returns to the window at
            // that await; the window is then closed again explicitly once the user has decided.
            e.Cancel = true;
            var decision = await ShowUnsavedChangesDialogAsync();
            if (decision == UnsavedChangesDecision.Cancel)
            {
                return; // Anuluj — zostań w aplikacji
            }

            // Discard drops the document's unsaved changes and clears the drafts before closing,
            // which makes the re-entrant close pass the gate.
            if (decision == UnsavedChangesDecision.Discard)
            {
                _documents.DiscardUnsavedAndCloseDocumentSession();
                _drafts.OnWorkingCleared();
                _closeConfirmed = true;
                Close();
                return;
            }

            // Save uses the same gated save as the Save button, updating the current document
            // rather than creating a new one.
            var saveResult = await TrySaveWithImportGapGateAsync(asNew: false);
            // No save happened, so the window stays open with a plain repaint.
            if (saveResult is null)
            {
                ApplySessionToUi();
                return;
            }

            // A failed save keeps the window open, and the banner reason falls back to the store's
            // LastError.
            if (!saveResult.Succeeded)
            {
                ApplySessionToUi(true, false);
                ShowErrorBanner($"Zapis przed zamknięciem nieudany: {saveResult.FailureReason ?? _documents.LastError}. Aplikacja pozostaje otwarta.");
                return;
            }

            ApplySessionToUi(true, true);
            // The store is disposed only after a successful save, then the flag lets the
            // re-entrant close through.
            _documents.Dispose();
            _closeConfirmed = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure inside the prompt or the save keeps the window open and reports the
            // exception.
            e.Cancel = true;
            ReportUiException("Zamykanie okna", ex);
        }
    }

    /// <summary>
    /// Pending name, unit or quantity drafts count as unsaved work even though they have not yet
    /// been applied to the working copy.
    /// </summary>
    private bool HasUnsavedWork() =>
        _documents.IsDocumentDirty
        || _drafts.NameEdit.CanApply
        || _drafts.UnitEdit.CanApply
        || _drafts.QuantityEdit.CanApply;

    private void ShowErrorBanner(string message)
    {
        BannerBorder.IsVisible = true;
        BannerBorder.Background = ErrorBannerBrush;
        BannerText.Text = message;
    }

    private void ReportUiException(string operation, Exception exception)
    {
        // DesktopExceptionGuard.Report turns the exception into display text, which is shown after
        // the operation label.
        var display = DesktopExceptionGuard.Report(exception);
        ShowErrorBanner($"{operation}: {display}");
    }

    /// <summary>
    /// Without unsaved work there is nothing to ask — pass without a prompt.
    /// Otherwise show the dialog; on Save — run the gap-gated save;
    /// on a document save error — cancel (stay on the old document).
    /// </summary>
    private async Task<bool> TryPassUnsavedGateForReplaceAsync()
    {
        // True lets the caller go on replacing the document; false means it must stop. With no
        // unsaved work there is no prompt.
        if (!HasUnsavedWork())
        {
            return true;
        }

        var decision = await ShowUnsavedChangesDialogAsync();
        // Cancel repaints and stops the replacement.
        if (decision == UnsavedChangesDecision.Cancel)
        {
            ApplySessionToUi();
            return false;
        }

        // Discard changes nothing here; returning true only lets the caller proceed.
        if (decision == UnsavedChangesDecision.Discard)
        {
            return true;
        }

        // Save runs the gated save on the current document; a null result is treated like Cancel.
        var gated = await TrySaveWithImportGapGateAsync(asNew: false);
        if (gated is null)
        {
            ApplySessionToUi();
            return false;
        }

        // A failed save cancels the replacement and leaves the current document in place; the
        // banner says so.
        if (!gated.Succeeded)
        {
            ApplySessionToUi(true, false);
            BannerBorder.IsVisible = true;
            BannerBorder.Background = ErrorBannerBrush;
            BannerText.Text =
                $"Zapis nieudany: {gated.FailureReason ?? _documents.LastError}. Operacja anulowana — sesja bez zmian dokumentu.";
            return false;
        }

        ApplySessionToUi(true, true);
        return true;
    }

    /// <summary>Reads the picked file within the size limit; the session is replaced only after a successful import.</summary>
    private async Task<bool> TryImportCysatorAfterPickerAsync(IStorageFile file, string path)
    {
        // The generation captured right after BeginLoading is passed to every failure call and to
        // the replace call, tying each of them to this load.
        _session.BeginLoading();
        var gen = _session.CurrentGeneration;
        ApplySessionToUi(); // show the loading state

        byte[] bytes;
        try
        {
            await using var stream = await file.OpenReadAsync();
            // The bounded reader fails instead of reading past its limit. When the failure carries
            // no reason or code, fixed fallback text and the CYSATOR_DOC_SIZE_LIMIT code are used.
            var read = await CysatorImportBoundedRead.TryReadAsync(stream);
            if (!read.Succeeded)
            {
                _session.FailFileRead(
                    $"Nie udało się odczytać pliku: {read.FailureReason ?? "limit rozmiaru CYSATOR."} [{read.FailureCode ?? "CYSATOR_DOC_SIZE_LIMIT"}]",
                    gen);
                return false; // the old session survives
            }

            // Bytes is non-null once the read has succeeded.
            bytes = read.Bytes!;
        }
        catch (Exception ex)
        {
            // Any exception from opening or reading the file becomes a file-read failure carrying
            // the exception message, and the old session is kept.
            _session.FailFileRead("Nie udało się odczytać pliku: " + ex.Message, gen);
            return false;
        }

        // A PDF is accepted only when it carries this program's CYSATOR record.
        if (!CysatorFormExport.TryAcceptOpenedBytes(bytes, out var cysatorBytes, out var pdfError))
        {
            // The export helper's own error text is preferred, with a fixed message as the
            // fallback.
            _session.FailFileRead(pdfError ?? "Ten PDF nie ma zapisu CYSATOR programu KT. Otwieramy tylko PDF zapisany tutaj.", gen);
            return false;
        }
        // From here on only the extracted CYSATOR bytes are imported, whether the picked file was a
        // PDF or not.
        bytes = cysatorBytes!;

        // The import is completed first and only then is the old document released. On failure the
        // failure message goes to the session as a file-read error.
        var replaceResult = CysatorImportSessionReplace.TryCompleteImportThenReleaseDocument(
            _session, _documents, bytes, path, gen);
        if (!replaceResult.Succeeded)
        {
            _session.FailFileRead(
                replaceResult.FailureMessage ?? "Nie udało się zaimportować pliku CYSATOR.", gen);
            return false;
        }

        return true;
    }

    private DocumentStoreOperationResult TrySaveIncludingPendingDrafts(bool asNew)
    {
        // Pending drafts are sampled before and after the save. If the save consumed them, the
        // working copy now holds new values and any calculation result no longer matches it. For
        // example, a pending quantity edit that is applied by the save turns CanApply to false and
        // marks the session stale. A failed save that leaves the draft pending marks nothing.
        bool hadPendingDraft = _drafts.NameEdit.CanApply || _drafts.UnitEdit.CanApply || _drafts.QuantityEdit.CanApply;
        var outcome = DocumentSaveWithDrafts.TrySave(_session, _drafts, _documents, asNew);
        bool stillPending = _drafts.NameEdit.CanApply || _drafts.UnitEdit.CanApply || _drafts.QuantityEdit.CanApply;

        if (hadPendingDraft && !stillPending)
        {
            MarkSessionStale(); // replaced in memory -> recalc
        }

        return outcome;
    }

    private void OnPreviewRateTextChanged(object? sender, TextChangedEventArgs e)
    {
        // _syncingRates stops the mirrored write into the session box from bouncing back here. The
        // XAML guard skips events raised before the named fields are assigned.
        if (_syncingRates
            || !XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, PreviewVatRateBox)
            || VatRateBox is null)
        {
            return;
        }

        // Copies the preview rates into the session rate boxes before the session handler runs.
        SyncRatesFromPreview();

        // The session handler marks an existing result stale.
        OnSessionRateTextChanged(sender, e);
    }

    private void OnSessionRateTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Mirror of the preview handler with the roles of the two boxes swapped, so typing in
        // either box keeps both in step.
        if (_syncingRates
            || !XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, VatRateBox)
            || PreviewVatRateBox is null)
        {
            return;
        }

        SyncRatesFromSession();

        // While _suppressRateClear is set, or before any result exists, the boxes are only synced
        // and nothing is marked stale.
        if (_suppressRateClear || _sessionCalculation is null)
        {
            return; // before the first Calculate there is no result to mark stale
        }

        MarkSessionStale(); // any gesture on the rates regardless of how they are edited
        ApplySessionToUi();
    }

    private void OnCalculateSessionClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Calculation is gated by license before any working copy is created.
        if (!TryAllow(Feature.CalculationCalculate))
        {
            return;
        }

        // Create the working copy once if the import allows it.
        if (_session.Working is null && _session.CanTryCreateWorking)
        {
            _session.TryCreateWorking();
        }

        // When no working copy exists and none could be created, Calculate does nothing.
        if (_session.Working is null)
        {
            return;
        }

        // Calculate reads the committed UI/session state; later preview-only typing still requires Calculate.
        SyncRatesFromPreview();

        // Native mode hands the raw VAT text to the presenter, which parses it. L2 mode validates
        // all three of its rates itself first.
        _sessionCalculation = IsL2Mode()
            ? PresentL2Session()
            : SessionCalculationPresenter.Present(
                _session.Working, PreviewVatRateBox!.Text, CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber());
        // Remembers which working copy and what time the result belongs to. Clearing the stale
        // flag is what enables the session PDF and Excel exports.
        _sessionCalculationWorking = _session.Working;
        _sessionCalculatedAt = DateTimeOffset.Now;
        _sessionCalculationStale = false;
        ApplySessionToUi();
    }

    /// <summary>
    /// L2 presentation: reads the inline settings strip, checks its rates, presents L2
    /// with the edited resource overrides.
    /// </summary>
    private SessionCalculationView PresentL2Session()
    {
        // With no opened source, L2 presents against CysatorReadonlyEstimate.Empty.
        var source = _session.Source?.ReadonlyEstimate ?? CysatorReadonlyEstimate.Empty;

        // Rates are checked in the order Kp, Z, VAT. The first unreadable one returns a refusal
        // view carrying its message, so later rates are not read.
        if (!SessionCalculationPresenter.TryReadRate(
                PreviewKpRateBox!.Text, "Kp", out var kp, out var refusal))
        {
            return SessionCalculationPresenter.Refuse(
                _session.Working!, refusal, CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber());
        }

        if (!SessionCalculationPresenter.TryReadRate(
                PreviewZRateBox!.Text, "Z", out var z, out var refusalZ))
        {
            return SessionCalculationPresenter.Refuse(
                _session.Working!, refusalZ, CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber());
        }

        if (!SessionCalculationPresenter.TryReadRate(
                PreviewVatRateBox!.Text, "VAT", out var vat, out var refusalVat))
        {
            return SessionCalculationPresenter.Refuse(
                _session.Working!, refusalVat, CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber());
        }

        // Index 1 gives 2 decimals, index 2 gives 3 and index 3 gives 4. Index 0, or any other
        // value including -1 for no selection, detects the precision from the source; for example,
        // index 2 fixes unit costs at 3 decimals.
        int decimals = PreviewUnitDecimalsBox!.SelectedIndex switch
        {
            2 => 3,
            3 => 4,
            1 => 2,
            _ => L2CalculationEngine.DetectUnitCostDecimals(source)
        };

        // Overhead index 1 selects CrossOnlyNoDzial and every other index selects DzialForNetZero.
        // An unchecked or indeterminate Dzial box counts as false. The edited zest and norm
        // overrides come from the L2 edit grids.
        var l2Settings = new L2CalculationSettings(
            kp, z, vat,
            decimals,
            PreviewOverheadModeBox!.SelectedIndex == 1
                ? L2OverheadMode.CrossOnlyNoDzial
                : L2OverheadMode.DzialForNetZero,
            PreviewApplyDzialBox!.IsChecked == true,
            null, null, null,
            ReadZestOverrides(),
            ReadNzOverrides(),
            null);

        return SessionCalculationPresenter.PresentL2(
            _session.Working!, source, l2Settings, CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber());
    }

    /// <summary>The mode selector — the native value, found next to the Odczyt controls.</summary>
    private bool IsL2Mode() => XamlNamedFieldGuard.IsL2Mode(PreviewCalcModeBox?.SelectedIndex);

    /// <summary>
    /// The one handler for the mode selector. Applies the chrome FIRST, then
    /// marks an existing result stale and repaints.
    /// </summary>
    private void OnPreviewCalcModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Every control that ApplyL2Chrome or the repaint touches must already be assigned;
        // otherwise the event is ignored.
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, PreviewCalcModeBox)
            || !XamlNamedFieldGuard.AllAssigned(
                PreviewKpLabel, PreviewKpRateBox, PreviewZLabel, PreviewZRateBox,
                PreviewOverheadModeBox, PreviewUnitDecimalsBox, PreviewApplyDzialBox,
                L2EditsExpander, BusyText, CalculateSessionButton, SaveExcelButton))
        {
            return; // XAML named elements may lag behind a late selection event
        }

        ApplyL2Chrome();
        // Switching mode makes an existing result stale, because that result was computed in the
        // other mode.
        if (_sessionCalculation is not null)
        {
            MarkSessionStale();
        }

        ApplySessionToUi();
    }

    private void OnPreviewDzialClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The Dzial box feeds the L2 settings only when Calculate runs, so ticking it makes an
        // existing result stale.
        if (_sessionCalculation is not null)
        {
            MarkSessionStale();
        }

        ApplySessionToUi();
    }

    /// <summary>
    /// One end-edit per cell, two steps — (1) store the edited row in the
    /// working copy's resource edits, (2) mark a calculation that already ran as stale
    /// and repaint.
    /// </summary>
    private void OnL2SessionEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // The grid row's DataContext is the edit row; anything other than a zest or norm row is
        // ignored.
        SyncResourceEditToWorking(e.Row.DataContext);

        // Without an existing result there is nothing to mark stale and no repaint is needed.
        if (_sessionCalculation is not null)
        {
            MarkSessionStale();
            ApplySessionToUi();
        }
    }

    /// <summary>
    /// Stores one edited resource cell (price or norm) under its section index
    /// in the working copy's resource edits; the source stays as opened.
    /// </summary>
    private void SyncResourceEditToWorking(object row)
    {
        var working = _session.Working;
        // Without a working copy, or without the license for L2 resource edits, the edit stays
        // only in the grid and never reaches the working copy.
        if (working is null || !_license.Allows(Feature.CalculationL2ResourceEdits))
        {
            return;
        }

        switch (row)
        {
            case L2ZestEditRow zest:
                // Zest prices are stored with their source text under the row's section index.
                Domain.WorkingResourceEdits.Set(
                    working.ResourceEdits.ZestPrices,
                    zest.SectionIndex, zest.PriceText, zest.SourceText);
                break;
            case L2NormEditRow norm:
                // Norm values and their source are cut to the first tab segment before being
                // stored.
                Domain.WorkingResourceEdits.Set(
                    working.ResourceEdits.Norms,
                    norm.SectionIndex, FirstTabSegment(norm.NzText), FirstTabSegment(norm.SourceText));
                break;
            default:
                return; // other rows are not resource edits
        }

        // Reached only after a store, because the default branch returns first; it tells the
        // document store that the working copy changed.
        _documents.NotifyWorkingEdited();
    }

    /// <summary>Only the first tab segment of a pair is a resource value.</summary>
    private static string FirstTabSegment(string? text)
    {
        // Null becomes empty, and text without a tab is returned whole. For example, "12.5\tkg"
        // gives "12.5".
        var value = text ?? string.Empty;
        int tab = value.IndexOf('\t');
        return tab < 0 ? value : value[..tab];
    }

    private async void OnSavePdfClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Export needs the license, a working copy, a result that is not stale, and no save in
        // progress.
        if (!TryAllow(Feature.ExportPdf)
            || _session.Working is null || _sessionCalculation?.Result is null
            || _sessionCalculationStale || _saveInProgress)
        {
            return;
        }

        // The report is rendered before the file picker opens, so a render failure shows its
        // message without asking for a path.
        var outcome = new PdfSessionReportRenderer(
            CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber()).Render(_session.Working, _sessionCalculation.Result);
        if (!outcome.IsRendered || outcome.Content is null)
        {
            SessionCalcStatusText.Text = outcome.Message;
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz raport PDF",
            SuggestedFileName = "raport-sesji.pdf",
            FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
        });
        // A cancelled picker writes nothing and leaves the status unchanged.
        if (file is null)
        {
            return;
        }

        try
        {
            // Opening and writing sit inside the try, so any I/O failure becomes a status message
            // instead of an unhandled error.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(outcome.Content);
            SessionCalcStatusText.Text =
                "Zapisano PDF sesji. Plik nie jest dokumentem JSON i nie zmienia kopii roboczej.";
        }
        catch (Exception ex)
        {
            SessionCalcStatusText.Text = "Nie udało się zapisać PDF: " + ex.Message;
        }
    }

    private async void OnSaveStoredPdfClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The CYSATOR form export in PDF form, gated by the ExportPdf feature.
        if (!TryAllow(Feature.ExportPdf))
        {
            return;
        }

        await SaveCysatorFormAsync(pdf: true);
    }

    private async void OnSaveCysatorFileClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The plain CYSATOR file export is gated by the same ExportPdf feature as the PDF form.
        if (!TryAllow(Feature.ExportPdf))
        {
            return;
        }

        await SaveCysatorFormAsync(pdf: false);
    }

    /// <summary>
    /// The opened CYSATOR form is written again with the session edits,
    /// as a PDF (with two cover values) or as an CYSATOR file. The opened file is never overwritten.
    /// </summary>
    private async Task SaveCysatorFormAsync(bool pdf)
    {
        var source = _session.Source;
        // The export needs the opened estimate, its non-empty raw bytes, and no save in progress.
        if (source?.ReadonlyEstimate is null || source.RawBytes.Count == 0 || _saveInProgress)
        {
            return;
        }

        // Pending drafts are applied first so the written form carries them; a failure stops the
        // export with its reason shown.
        if (!TryCommitDraftsForExport())
        {
            return;
        }

        // The export kind is read once, before any dialog, and is used for both content and file
        // name.
        var kind = SelectedCysatorExportKind();

        // The PDF asks for its two cover values first — a cancelled dialog saves nothing.
        OfferCover? cover = null;
        PrintStyle? style = null;
        if (pdf)
        {
            // Cancelling the cover dialog saves nothing.
            var dialog = new OfferCoverWindow();
            if (!await dialog.ShowDialog<bool>(this))
            {
                return;
            }

            cover = dialog.Cover;
            style = dialog.Style;
        }

        // The raw source bytes are copied element by element into a new array for the writers.
        var bytes = new byte[source.RawBytes.Count];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = source.RawBytes[i];
        }

        byte[] content;
        try
        {
            // The working lines and resource edits are null when there is no working copy. Cover
            // and style are null for the plain CYSATOR file.
            content = pdf
                ? CysatorFormExport.WritePdf(bytes, kind, _session.Working?.Lines,
                    "KT Kosztorysy", CurrentLicenseNumber(), _session.Working?.ResourceEdits, cover,
                    style)
                : CysatorTextExport.Write(bytes, kind, _session.Working?.Lines, _session.Working?.ResourceEdits);
        }
        catch (Exception ex)
        {
            SetExportStatus("Nie udało się przygotować zapisu: " + ex.Message);
            return;
        }

        var label = CysatorFormExport.KindLabel(kind);
        // The suggested names are built from the opened file's path and the export kind.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = pdf ? "Zapisz PDF w formie CYSATOR" : "Zapisz plik CYSATOR",
            SuggestedFileName = pdf
                ? CysatorFormExport.SuggestedPdfName(_session.Snapshot?.FilePath, kind)
                : CysatorFormExport.SuggestedCysatorName(_session.Snapshot?.FilePath, kind),
            DefaultExtension = pdf ? "pdf" : "cysator",
            FileTypeChoices = pdf
                ? [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
                : [new FilePickerFileType("Pliki CYSATOR") { Patterns = ["*.cysator"] }]
        });
        if (file is null)
        {
            return;
        }

        // The local path is used when the storage provider has one, otherwise only the file name.
        // A refused target shows the check's own explanation or a fixed message.
        if (!CysatorFormExport.TryExplainSavePath(
                file.TryGetLocalPath() ?? file.Name,
                _session.Snapshot?.FilePath,
                cysatorFile: !pdf,
                out var saveError))
        {
            SetExportStatus(saveError ?? "Odmowa zapisu: nie wolno nadpisać otwartego pliku.");
            return;
        }

        try
        {
            // The content is built before the picker, so only opening and writing the target can
            // fail here.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(content);
            SetExportStatus(pdf
                ? "Zapisano PDF z dopiskiem CYSATOR (" + label + "). To nie jest plik Normy. Otwarty kosztorys bez zmian."
                : "Zapisano plik CYSATOR (" + label + "). Suma kontrolna nie jest liczona. To nie jest plik Normy. Otwarty kosztorys bez zmian.");
        }
        catch (Exception ex)
        {
            SetExportStatus("Nie udało się zapisać pliku: " + ex.Message);
        }
    }

    private bool TryCommitDraftsForExport()
    {
        // Applies the pending name, unit and quantity drafts to the working copy.
        var result = WorkingDraftCommit.TryApplyPending(_session, _drafts);
        if (!result.Succeeded)
        {
            SetExportStatus(result.FailureReason ?? "Nie udało się zastosować edycji przed zapisem.");
            return false;
        }

        // Only when at least one draft was applied does the working copy differ from the last
        // result; with zero applied there is no stale mark and no repaint.
        if (result.AppliedCount > 0)
        {
            MarkSessionStale();
            ApplySessionToUi();
        }

        return true;
    }

    /// <summary>
    /// Index 0 selects Offer and index 2 selects the bill of quantities. Any other index, or an
    /// unassigned box, exports Both.
    /// </summary>
    private CysatorExportKind SelectedCysatorExportKind() =>
        XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, CysatorExportKindBox)
            ? CysatorExportKindBox.SelectedIndex switch
            {
                0 => CysatorExportKind.Offer,
                2 => CysatorExportKind.BillOfQuantities,
                _ => CysatorExportKind.Both
            }
            : CysatorExportKind.Both;

    private void SetExportStatus(string message)
    {
        // The message also goes to the stored-preview status when that control exists.
        WindowStatusText.Text = message;
        if (StoredPreviewStatusText is not null)
        {
            StoredPreviewStatusText.Text = message;
        }
    }

    /// <summary>
    /// Exports the preview of the values stored in the file as Excel.
    /// The working copy, drafts and JSON document are not changed.
    /// </summary>
    private async void OnSaveStoredExcelClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!TryAllow(Feature.ExportExcel))
        {
            return;
        }

        // The suggested Excel name is derived from the opened file path.
        await SaveStoredPreviewAsync(
            excel: true,
            title: "Zapisz podgląd Excel",
            suggestedName: StoredPreviewExport.SuggestedExcelName(_session.Snapshot?.FilePath),
            fileType: new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] });
    }

    private async Task SaveStoredPreviewAsync(
        bool excel,
        string title,
        string suggestedName,
        FilePickerFileType fileType)
    {
        var readonlyEstimate = _session.Source?.ReadonlyEstimate;
        // Without an opened estimate, or while a save runs, nothing happens.
        if (readonlyEstimate is null || _saveInProgress)
        {
            return;
        }

        try
        {
            var sourcePath = _session.Snapshot?.FilePath;
            // For example, an opened path ending in "x.cysator" gives "x.cysator". With no opened
            // path, the suggested export name stands in.
            var originalName = sourcePath is { } path
                ? System.IO.Path.GetFileName(path)
                : suggestedName;

            StoredSessionOverlay? session = CurrentExportSession();
            // When session values are wanted but no current session result exists, the export is
            // refused instead of silently falling back to file values.
            if (session is null && WantsSessionExport())
            {
                StoredPreviewStatusText.Text =
                    "Odmowa zapisu z przeliczeniem: brak aktualnego wyniku sesji. Przelicz albo wybierz „Wartości z pliku”.";
                return;
            }

            // The content is rendered before the picker, passing the overlay, which may be null,
            // for the file-values-only preview.
            var rendered = excel
                ? StoredPreviewExport.RenderExcel(readonlyEstimate, _session.Source?.StructuralObservation, _session.Working, originalName, DateTimeOffset.Now, "KT Kosztorysy", session, CurrentLicenseNumber())
                : StoredPreviewExport.RenderPdf(readonlyEstimate, _session.Source?.StructuralObservation, _session.Working, originalName, DateTimeOffset.Now, "KT Kosztorysy", session, CurrentLicenseNumber());

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedName,
                DefaultExtension = excel ? "xlsx" : "pdf",
                FileTypeChoices = [fileType]
            });
            if (file is null)
            {
                return;
            }

            // Without a local path the path comparison in IsSafeExportPath cannot match the
            // source, which is why the name check comes first.
            var localPath = file.TryGetLocalPath();
            var savePath = localPath ?? file.Name;
            // Without a local path, the same-file check cannot compare paths, so any name that
            // looks like an CYSATOR file is refused.
            if (localPath is null
                && StoredPreviewExport.LooksLikeCysator(file.Name))
            {
                StoredPreviewStatusText.Text =
                    "Odmowa zapisu: nie wolno nadpisać pliku źródłowego .cysator.";
                return;
            }

            // With a local path, the target is compared against the source path to avoid
            // overwriting the opened .cysator file.
            if (!StoredPreviewExport.IsSafeExportPath(
                    savePath,
                    sourcePath))
            {
                StoredPreviewStatusText.Text =
                    "Odmowa zapisu: nie wolno nadpisać pliku źródłowego .cysator.";
                return;
            }

            // The rendered content is written only after both path checks have passed.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(rendered.Content);
            StoredPreviewStatusText.Text = excel
                ? "Zapisano Excel podglądu. wartości z pliku — bez przeliczenia. Plik nie zmienia .cysator ani JSON."
                : "Zapisano PDF podglądu. wartości z pliku — bez przeliczenia. Plik nie zmienia .cysator ani JSON.";
        }
        catch (Exception ex)
        {
            StoredPreviewStatusText.Text = "Nie udało się zapisać podglądu: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the Excel report of the current session result, like the PDF report:
    /// a save dialog, nothing mutated.
    /// </summary>
    private async void OnSaveExcelClick(
        object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Same preconditions as the session PDF: license, working copy, a result that is not
        // stale, and no save in progress.
        if (!TryAllow(Feature.ExportExcel)
            || _session.Working is null || _sessionCalculation?.Result is null
            || _sessionCalculationStale || _saveInProgress)
        {
            return;
        }

        // The report is rendered before the picker, so a render failure shows its message without
        // a dialog.
        var outcome = new ExcelSessionReportRenderer(
            CurrentCatalogs(), CurrentElements(), CurrentLicenseNumber()).Render(_session.Working, _sessionCalculation.Result);
        if (!outcome.IsRendered || outcome.Content is null)
        {
            SessionCalcStatusText.Text = outcome.Message;
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Zapisz raport Excel",
            SuggestedFileName = "raport-sesji.xlsx",
            FileTypeChoices = [new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] }]
        });
        if (file is null)
        {
            return;
        }

        try
        {
            // A write failure is reported in the session status and changes neither the working
            // copy nor the document.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(outcome.Content);
            SessionCalcStatusText.Text =
                "Zapisano Excel sesji. Plik nie jest dokumentem JSON i nie zmienia kopii roboczej.";
        }
        catch (Exception ex)
        {
            SessionCalcStatusText.Text = "Nie udało się zapisać Excel: " + ex.Message;
        }
    }

}
