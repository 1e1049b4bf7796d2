/*
 * Connects the main window's price-list and tender tabs to their services, and also drives the
 * update banner and the user price-contribution dialog. Settings move between text boxes and
 * services through paired Apply…ToUi and Persist…FromUi methods. Handlers check the license
 * feature and the named-control guards before touching any control. A tender run executes the
 * whole pipeline on one Task.Run worker with a shared HttpClient and a per-run cancellation token,
 * and reports back only through Progress<T>; the _tenderRunning flag blocks overlapping runs.
 * Update checks, installs and contributions report failures to a banner or status text instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Cysator.Calculation;
using Cysator.Desktop.Themes;
using Cysator.Domain;
using Cysator.Licensing;
using Cysator.Desktop.Updates;
using Cysator.Desktop.PriceList;
using Cysator.Persistence;
using Cysator.Reporting;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    private void ApplyPriceListSettingsToUi()
    {
        // The pl-PL culture uses a comma as the decimal separator, and "0.##" shows at most two
        // decimals and no trailing zeros, so 168.50 is shown as "168,5".
        var culture = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        PriceListHoursBox.Text = _priceList.Settings.LaborHoursPerMonth.ToString("0.##", culture);
        PriceListFactorBox.Text = _priceList.Settings.LaborCostFactor.ToString("0.##", culture);
        PriceListGusKeyBox.Text = _priceList.Settings.GusApiKey ?? string.Empty;
    }

    private void PersistPriceListSettingsFromUi()
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        var hours = _priceList.Settings.LaborHoursPerMonth;
        var factor = _priceList.Settings.LaborCostFactor;
        // Polish formatting is tried first and invariant second, so both "168,5" and "168.5" give
        // 168.5. Text that parses under neither keeps the previously saved value.
        if (decimal.TryParse(PriceListHoursBox.Text, System.Globalization.NumberStyles.Number, culture, out var parsedHours)
            || decimal.TryParse(PriceListHoursBox.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out parsedHours))
        {
            hours = parsedHours;
        }

        if (decimal.TryParse(PriceListFactorBox.Text, System.Globalization.NumberStyles.Number, culture, out var parsedFactor)
            || decimal.TryParse(PriceListFactorBox.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out parsedFactor))
        {
            factor = parsedFactor;
        }

        // Only hours, factor and the key come from the UI; the two variable ids are copied
        // unchanged from the current settings.
        _priceList.SaveSettings(new PriceListSettings(hours, factor, PriceListGusKeyBox.Text,
            _priceList.Settings.ConstructionPriceVariableId, _priceList.Settings.ConstructionWageVariableId));
    }

    /// <summary>
    /// Returns null when nothing is selected or the selection is not a price-list row.
    /// </summary>
    private PriceListItem? SelectedPriceListItem() =>
        PriceListItemGrid.SelectedItem is Desktop.PriceList.PriceListItemRow row ? row.Item : null;

    /// <summary>
    /// Price-list handlers run only when the item grid passes the guard and every other control
    /// they touch is assigned.
    /// </summary>
    private bool CanHandlePriceListUi() =>
        XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, PriceListItemGrid)
            && XamlNamedFieldGuard.AllAssigned(
                PriceListStatusText, PriceListVersionGrid, PriceListSourceGrid, PriceListDiffGrid,
                PriceListSearchBox, PriceListTypeFilterBox, PriceListApproveButton, PriceListRejectButton,
                PriceListEditButton, PriceListUseL2Button, PriceListNewQuarterButton, PriceListUseGusBox,
                PriceListGusKeyBox, PriceListHoursBox, PriceListFactorBox);

    /// <summary>
    /// Async void handler: the license check comes first, then the UI guard and the running flag.
    /// Exceptions are caught here because they would otherwise escape to the dispatcher.
    /// </summary>
    private async void OnTenderRunClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.PriceList))
        {
            return;
        }

        if (!CanHandleTenderUi() || _tenderRunning)
        {
            return;
        }

        try
        {
            // Settings are saved before the run starts, so the pipeline reads the values currently
            // typed in the boxes.
            PersistTenderSettingsFromUi();
            await RunTenderPipelineAsync();
        }
        catch (Exception ex)
        {
            ReportUiException("Przebieg cen z przetargów", ex);
        }
    }

    private void OnTenderCancelClick(object? sender, RoutedEventArgs e)
    {
        // Cancel only signals the token. The run ends when the pipeline observes it, and the
        // finally block of RunTenderPipelineAsync then restores the buttons.
        _tenderRunCts?.Cancel();
        if (CanHandleTenderUi())
        {
            TenderStatusText.Text = "Anulowanie przebiegu…";
        }
    }

    private void OnTenderOpenManualClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.PriceList) || !CanHandleTenderUi() || TenderManualGrid.SelectedItem is not Desktop.Tender.TenderManualRow row)
        {
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the row's URL with its default
            // handler instead of treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = row.Url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            ReportUiException("Otwórz link przetargu", ex);
        }
    }

    private void OnTenderAcceptReviewClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.PriceList) || !CanHandleTenderUi()
            || TenderReviewGrid.SelectedItem is not Desktop.Tender.TenderReviewRow row)
        {
            return;
        }

        try
        {
            // Both tabs are repainted from service state after the review is accepted.
            _tenders.AcceptReview(row.Item, DateTimeOffset.UtcNow);
            ApplyTenderToUi();
            ApplyPriceListToUi();
        }
        catch (Exception ex)
        {
            ReportUiException("Zatwierdzenie recenzji przetargu", ex);
        }
    }

    private void OnTenderLetterClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.PriceList) || !CanHandleTenderUi())
        {
            return;
        }

        try
        {
            // The two grids are read independently. Without a manual selection the notice is a
            // dash, and without a review selection a generic buyer label is used.
            var note = TenderManualGrid.SelectedItem is Desktop.Tender.TenderManualRow manual ? manual.Notice : "—";
            var buyer = TenderReviewGrid.SelectedItem is Desktop.Tender.TenderReviewRow review
                ? review.Item.Row.Document.Buyer
                : "Zamawiający";
            TenderLetterText.Text = _tenders.GenerateLetter(buyer, note, null);
        }
        catch (Exception ex)
        {
            ReportUiException("Wniosek Pzp", ex);
        }
    }

    private void OnTenderReviewSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!CanHandleTenderUi())
        {
            return;
        }

        // Keeps the accept button enabled only while a review row is selected.
        TenderAcceptReviewButton.IsEnabled = TenderReviewGrid.SelectedItem is Desktop.Tender.TenderReviewRow;
    }

    private async void OnTenderDrop(object? sender, DragEventArgs e)
    {
        if (!TryAllow(Feature.PriceList) || !CanHandleTenderUi())
        {
            return;
        }

        try
        {
            // A drop without files yields null and is ignored. Non-file items, such as folders,
            // are skipped in the loop.
            var files = e.DataTransfer?.TryGetFiles();
            if (files is null)
            {
                return;
            }

            foreach (var item in files)
            {
                if (item is not Avalonia.Platform.Storage.IStorageFile file)
                {
                    continue;
                }

                // Each file is read fully into memory and imported under its name, or a fallback
                // name. If one file throws, later files are not imported but earlier ones stay
                // imported.
                await using var stream = await file.OpenReadAsync();
                using var memory = new System.IO.MemoryStream();
                await stream.CopyToAsync(memory);
                _tenders.ImportDropped(file.Name ?? "plik", memory.ToArray(), "reczne", DateTimeOffset.UtcNow);
            }

            // The UI is refreshed once, after all dropped files are imported.
            ApplyTenderToUi();
            ApplyPriceListToUi();
        }
        catch (Exception ex)
        {
            ReportUiException("Upuść plik przetargu", ex);
        }
    }

    // ---- The tender run: one background task; the UI only paints. ----------------------------

    private async Task RunTenderPipelineAsync()
    {
        // The guard is repeated here so the method itself refuses a second concurrent run.
        if (_tenderRunning)
        {
            return;
        }

        _tenderRunning = true;
        // The previous source is disposed and replaced, so each run has its own token and an
        // earlier cancel cannot affect this run.
        _tenderRunCts?.Dispose();
        _tenderRunCts = new System.Threading.CancellationTokenSource();
        if (CanHandleTenderUi())
        {
            TenderRunButton.IsEnabled = false;
            TenderCancelButton.IsEnabled = true;
        }

        // Progress is constructed on the UI thread, so ApplyTenderProgress callbacks are posted
        // back to it even though reports come from the worker.
        var progress = new System.Progress<TenderRunProgress>(ApplyTenderProgress);
        var ct = _tenderRunCts.Token;
        try
        {
            // The token is also passed to Task.Run: if cancellation comes before the task starts,
            // the await throws OperationCanceledException without running the pipeline.
            await Task.Run(
                () =>
                {
                    // One HttpClient with a 30-second timeout serves every transport and document
                    // source in this run, and it is disposed when the lambda returns.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    TenderSearchQueries.UseOrigin(Licensing.LicenseClientSettings.ResolvePublicDataUrl("KosztownyTajski"));
                    _tenders.RunNow(
                        new Desktop.Tender.HttpTenderSearchTransport(http),
                        new Desktop.Tender.HttpTenderDownloadTransport(http, ct),
                        new Desktop.Tender.HttpRobotsTxtTransport(http),
                        DateTimeOffset.UtcNow,
                        gus: null,
                        documents: new Desktop.Tender.HttpTenderDocumentSource(
                            http,
                            System.IO.Path.Combine(Desktop.Tender.TenderWorkspace.DefaultDirectory, "ezam-cache"),
                            ct),
                        log: Desktop.Tender.FileTenderRunLog.ForToday(DateTimeOffset.Now),
                        progress,
                        ct);
                },
                ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is shown as status only and is not recorded as a failure in the
            // service.
            if (CanHandleTenderUi())
            {
                TenderStatusText.Text = "Przebieg anulowany.";
            }
        }
        catch (Exception ex)
        {
            // The service and status text get only the exception type name; the exception message
            // goes only to the daily log line.
            var message = "Przebieg przerwany: " + ex.GetType().Name;
            _tenders.NoteFailure(message);
            try
            {
                // A log write that fails with IOException is ignored, so logging cannot replace
                // the original failure.
                Desktop.Tender.FileTenderRunLog.ForToday(DateTimeOffset.Now).Line(message + " " + ex.Message);
            }
            catch (System.IO.IOException)
            {
            }

            if (CanHandleTenderUi())
            {
                TenderStatusText.Text = message;
            }
        }
        finally
        {
            // Runs on every outcome. The run button comes back only if the license still allows
            // the feature. ApplyTenderToUi then rewrites the status from the service's last error
            // or status.
            _tenderRunning = false;
            if (CanHandleTenderUi())
            {
                TenderRunButton.IsEnabled = _license.Allows(Feature.PriceList);
                TenderCancelButton.IsEnabled = false;
            }

            ApplyTenderToUi();
            ApplyPriceListToUi();
        }
    }

    private void ApplyTenderProgress(TenderRunProgress progress)
    {
        if (!CanHandleTenderUi())
        {
            return;
        }

        // The fraction is scaled by 100 for the bar, so 0.25 becomes 25.
        TenderProgressBar.Value = progress.Fraction * 100d;
        TenderProgressText.Text = progress.Counters;
        // With title "Road" and buyer "City" this shows "Road — City", or just "Road" when there
        // is no buyer. A blank title falls back to the status.
        TenderCurrentText.Text = string.IsNullOrWhiteSpace(progress.CurrentTitle)
            ? progress.Status
            : progress.CurrentTitle + (string.IsNullOrWhiteSpace(progress.CurrentBuyer) ? string.Empty : " — " + progress.CurrentBuyer);
        TenderStatusText.Text = progress.Status;
    }

    private void ApplyTenderToUi()
    {
        if (!CanHandleTenderUi())
        {
            return;
        }

        TenderVoivodeshipsBox.Text = string.Join(", ", _tenders.Settings.Voivodeships);
        TenderPeriodBox.Text = _tenders.Settings.Period.Label;
        TenderLookbackBox.Text = _tenders.Settings.LookbackDays.ToString();
        TenderMaxDocsBox.Text = _tenders.Settings.MaxDocuments.ToString();
        TenderAutonomyBox.IsChecked = _tenders.Settings.AutonomyEnabled;
        TenderEstimateText.Text = TenderPayload.EstimateText(_tenders.Settings.LookbackDays, _tenders.Settings.MaxDocuments);
        // Each grid gets a fresh array of row wrappers built from the service collections at this
        // moment.
        TenderRunGrid.ItemsSource = _tenders.Runs.Select(r => new Desktop.Tender.TenderRunRow(r)).ToArray();
        TenderReviewGrid.ItemsSource = _tenders.Review.Select(r => new Desktop.Tender.TenderReviewRow(r)).ToArray();
        TenderManualGrid.ItemsSource = _tenders.Manual.Select(r => new Desktop.Tender.TenderManualRow(r)).ToArray();
        TenderFetchedGrid.ItemsSource = _tenders.Fetched.Select(r => new Desktop.Tender.TenderFetchedRow(r)).ToArray();
        // An error takes precedence over the last status, which takes precedence over the default
        // text.
        TenderStatusText.Text = _tenders.LastError ?? _tenders.LastStatus ?? "Ceny z przetargów.";
        // A letter already held by the service is only copied in when present, so letter text
        // generated earlier is not cleared by a null.
        if (_tenders.LastLetter is not null)
        {
            TenderLetterText.Text = _tenders.LastLetter;
        }

        // Button states are recomputed after the grids are replaced, based on the run flag and the
        // license.
        TenderAcceptReviewButton.IsEnabled = TenderReviewGrid.SelectedItem is Desktop.Tender.TenderReviewRow;
        TenderRunButton.IsEnabled = !_tenderRunning && _license.Allows(Feature.PriceList);
        TenderCancelButton.IsEnabled = _tenderRunning;
    }

    private void PersistTenderSettingsFromUi()
    {
        // " a, ,b " becomes ["a","b"]: entries are trimmed and empty entries dropped, so an empty
        // box saves an empty list.
        var voivodeships = (TenderVoivodeshipsBox.Text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Unparsable period, days or document count keep the saved value. LastRunAt and
        // MaxFileBytes are carried over unchanged.
        var period = PriceListQuarter.TryParse(TenderPeriodBox.Text, out var parsed) ? parsed : _tenders.Settings.Period;
        var days = int.TryParse(TenderLookbackBox.Text, out var parsedDays) ? parsedDays : _tenders.Settings.LookbackDays;
        var docs = int.TryParse(TenderMaxDocsBox.Text, out var parsedDocs) ? parsedDocs : _tenders.Settings.MaxDocuments;
        _tenders.SaveSettings(new TenderSettings(
            voivodeships,
            TenderAutonomyBox.IsChecked == true,
            _tenders.Settings.LastRunAt,
            period,
            days,
            docs,
            _tenders.Settings.MaxFileBytes));
    }

    /// <summary>
    /// Tender handlers run only when the review grid passes the guard and all other tender controls
    /// are assigned.
    /// </summary>
    private bool CanHandleTenderUi() =>
        XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, TenderReviewGrid)
            && XamlNamedFieldGuard.AllAssigned(
                TenderStatusText, TenderVoivodeshipsBox, TenderPeriodBox, TenderLookbackBox, TenderMaxDocsBox,
                TenderAutonomyBox, TenderRunButton, TenderCancelButton, TenderAcceptReviewButton, TenderLetterButton,
                TenderOpenManualButton, TenderEstimateText, TenderProgressBar, TenderProgressText,
                TenderCurrentText, TenderRunGrid, TenderManualGrid, TenderFetchedGrid, TenderLetterText,
                TenderDropBorder);
}

public partial class MainWindow
{
    /// <summary>
    /// The check starts only once the window is open, so the banner controls exist when the result
    /// arrives.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        StartUpdateCheck();
    }

    private void StartUpdateCheck()
    {
        // A null service means no check runs and _updates stays unset. The returned task is
        // discarded because CheckForUpdateAsync catches its own exceptions.
        var service = VelopackUpdateService.TryCreateInstalled();
        if (service is null)
        {
            return;
        }

        _updates = service;
        _ = CheckForUpdateAsync(service);
    }

    private async Task CheckForUpdateAsync(VelopackUpdateService service)
    {
        try
        {
            // A null offer means there is nothing to show. The banner is painted on the UI thread,
            // and only when the service exposes a current update.
            var offer = await service.CheckAsync().ConfigureAwait(true);
            if (offer is null)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (service.Current is not null)
                {
                    ShowUpdateNotice(service.Current.Decide(CurrentUpdatesUntil()));
                }
            });
        }
        catch (Exception)
        {
            // Network/feed failures are non-fatal and must not crash the desktop shell.
        }
    }

    /// <summary>
    /// Silently skips when the banner controls are unavailable. The install button is visible and
    /// enabled only when the decision allows applying, and the banner turns green-or-warning
    /// accordingly.
    /// </summary>
    private void ShowUpdateNotice(UpdateApplyDecision decision)
    {
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, UpdateBanner)
            || !XamlNamedFieldGuard.AllAssigned(UpdateBannerText, UpdateInstallButton))
        {
            return;
        }

        UpdateBanner.IsVisible = true;
        UpdateBanner.Background = decision.CanApply ? KtPalette.OkBanner : KtPalette.WarningBanner;
        UpdateBannerText.Text = decision.Message;
        UpdateInstallButton.IsVisible = decision.CanApply;
        UpdateInstallButton.IsEnabled = decision.CanApply;
        UpdateInstallButton.Content = "Zainstaluj i uruchom ponownie";
    }

    /// <summary>
    /// Re-decides against the license's current update date and repaints the banner. Does nothing
    /// until an update has been found.
    /// </summary>
    internal void RefreshUpdateEntitlement()
    {
        if (_updates?.Current is null)
        {
            return;
        }

        ShowUpdateNotice(_updates.Current.Decide(CurrentUpdatesUntil()));
    }

    /// <summary>
    /// Null when the license snapshot has no payload; that null is passed on to Decide.
    /// </summary>
    private DateTimeOffset? CurrentUpdatesUntil() => _license.Snapshot.Payload?.UpdatesUntil;

    private async void OnInstallUpdateClick(object? sender, RoutedEventArgs e)
    {
        // The in-progress flag blocks double clicks. The decision is re-evaluated at click time
        // because the entitlement may have changed since the banner appeared.
        if (_updates?.Current is null || _updateApplyInProgress)
        {
            return;
        }

        var decision = _updates.Current.Decide(CurrentUpdatesUntil());
        if (!decision.CanApply)
        {
            ShowUpdateNotice(decision);
            return;
        }

        try
        {
            _updateApplyInProgress = true;
            UpdateInstallButton.IsEnabled = false;
            UpdateInstallButton.Content = "Pobieranie…";
            // The entitlement is passed as a method group so the service can read it when it needs
            // it. Percent updates are posted to the UI thread and only change the button caption.
            decision = await _updates.DownloadAndRestartAsync(
                    CurrentUpdatesUntil,
                    percent => Dispatcher.UIThread.Post(() =>
                    {
                        if (XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, UpdateInstallButton))
                        {
                            UpdateInstallButton.Content = "Pobieranie " + percent + "%…";
                        }
                    }))
                .ConfigureAwait(true);
            // After the call returns, the flag is cleared and the returned decision repaints the
            // banner.
            _updateApplyInProgress = false;
            ShowUpdateNotice(decision);
        }
        catch (Exception ex)
        {
            // An update failure stays in its banner; the estimate stays open.
            _updateApplyInProgress = false;
            if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, UpdateBanner)
                || !XamlNamedFieldGuard.AllAssigned(UpdateBannerText, UpdateInstallButton))
            {
                return;
            }

            // The error colour, the message and a re-enabled button let the user retry the
            // install.
            UpdateBanner.Background = KtPalette.ErrorBanner;
            UpdateBannerText.Text = "Nie udało się zainstalować aktualizacji. " + ex.Message;
            UpdateInstallButton.IsEnabled = true;
            UpdateInstallButton.Content = "Zainstaluj i uruchom ponownie";
        }
    }

    private async void OnUserContributionClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Without the feature, the license's refusal text is shown and no dialog opens.
            if (!_license.Allows(Feature.ReadOnlyAuthoringSave))
            {
                WindowStatusText.Text = _license.Refusal(Feature.ReadOnlyAuthoringSave);
                return;
            }

            var coordinator = UserContributionCoordinator.CreateDefault(_sharedPrices);
            var now = DateTimeOffset.UtcNow;
            // Queued contributions are flushed first; that status and the pending count are shown
            // in the dialog.
            var queueStatus = coordinator.Flush(now);
            var estimate = _session.Source?.ReadonlyEstimate ?? CysatorReadonlyEstimate.Empty;
            // Overrides are read only when edits exist; otherwise null is passed to the preview.
            var zestOverrides = _l2ZestEdits.Count > 0 ? ReadZestOverrides() : null;
            var normOverrides = _l2NormEdits.Count > 0 ? ReadNzOverrides() : null;
            // Prices are blocked when shared prices are configured but no snapshot is loaded.
            var blockPrices = _sharedPrices.IsConfigured && _sharedPrices.Snapshot is null;
            var preview = coordinator.Preview(estimate, _sharedPrices.Snapshot, zestOverrides, normOverrides, null,
                DateOnly.FromDateTime(now.UtcDateTime), blockPrices);

            var dialog = new Desktop.PriceList.UserContributionDialog(coordinator.Consent, preview, queueStatus, coordinator.PendingCount);
            await dialog.ShowDialog(this);
            var dialogResult = dialog.Result;
            // A null result means the dialog closed without a choice.
            if (dialogResult is null)
            {
                return;
            }

            if (dialogResult.Revoke)
            {
                // Revoking saves disabled consent with no region or locality and sends nothing.
                WindowStatusText.Text = coordinator.SaveConsent(false, null, null, now);
                return;
            }

            // Consent is saved on either save or send. A save without send stops after showing the
            // consent message.
            if (dialogResult.SaveConsent || dialogResult.Send)
            {
                var consentMessage = coordinator.SaveConsent(dialogResult.Enabled, dialogResult.Voivodeship,
                    dialogResult.Locality, now);
                if (!dialogResult.Send)
                {
                    WindowStatusText.Text = consentMessage;
                    return;
                }
            }

            // The preview is rebuilt restricted to the keys chosen in the dialog, then queued and
            // flushed; the resulting message goes to the status text.
            var selectedPreview = coordinator.Preview(estimate, _sharedPrices.Snapshot, zestOverrides, normOverrides,
                dialogResult.SelectedKeys, DateOnly.FromDateTime(now.UtcDateTime), blockPrices);
            WindowStatusText.Text = coordinator.EnqueueAndFlush(selectedPreview, now);
        }
        catch (Exception ex)
        {
            // Failures are reported and shown in the status text instead of propagating from this
            // async void handler.
            DesktopExceptionGuard.Report(ex);
            WindowStatusText.Text = "Wkład: " + ex.Message;
        }
    }
}
