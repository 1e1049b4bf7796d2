/*
 * Drives the KNR library tab and the custom price list tab of the main window: click and selection
 * handlers check the license feature and that the tab's controls are ready, call into _knrLibrary
 * or _priceList, then rebuild the grids and status text from the model. ApplyKnrLibraryToUi and
 * ApplyPriceListToUi redraw everything and then pass on to the narrower selection and details
 * refreshers. The flags _syncingKnrFilter and _syncingPriceList are raised while code fills the
 * filter boxes and grids itself, so the selection-changed handlers skip those changes and each
 * redraw runs once. Exceptions from model or dialog calls are caught and passed to
 * ReportUiException with a label for the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Cysator.Desktop
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Opening the shared library dialog needs only the SharedLibraries feature. Importing from
        /// it is handled by the dialog through the callback, which copies a shared library into
        /// _knrLibrary, and the WritingLibrary refusal is passed so the dialog can block that step
        /// itself.
        /// </summary>
        private async void OnSharedKnrLibraryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.SharedLibraries))
            {
                return;
            }
            try
            {
                var shared = Desktop.KnrLibrary.SharedKnrLibraryWorkspace.CreateDefault(_license);
                var dialog = new Desktop.KnrLibrary.SharedKnrLibraryDialog(
                    shared,
                    library => shared.ImportInto(library, _knrLibrary),
                    _license.Refusal(Cysator.Licensing.Feature.WritingLibrary));
                await dialog.ShowDialog(this);
                // The local grid is redrawn only when the dialog reports at least one imported
                // position and writing is licensed; closing it with zero imports leaves the tab as
                // it was.
                if (dialog.ImportedCount > 0 && _license.Allows(Cysator.Licensing.Feature.WritingLibrary))
                {
                    ApplyKnrLibraryToUi();
                }
            }
            catch (Exception ex)
            {
                ReportUiException("Wspólne biblioteki KNR", ex);
            }
        }
        /// <summary>
        /// Opens an empty editor and adds the returned position to the library; a null result means
        /// the dialog was cancelled and nothing changes.
        /// </summary>
        private async void OnKnrAddManualClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.WritingLibrary) || !CanHandleKnrUi())
            {
                return;
            }
            try
            {
                var seed = await new Desktop.KnrLibrary.KnrLibraryEditorDialog().ShowDialog<Cysator.Domain.KnrLibraryPosition?>(this);
                if (seed is null)
                {
                    return;
                }
                // The boolean from TryAddManual is not checked here; any message it leaves in
                // LastStatus or LastError is shown by the redraw below.
                _knrLibrary.TryAddManual(seed);
                ApplyKnrLibraryToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Ręczne dodanie pozycji KNR", ex);
            }
        }
        /// <summary>
        /// Works on the position behind the selected grid row; with no row selected the handler
        /// returns before any dialog opens.
        /// </summary>
        private async void OnKnrEditClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.WritingLibrary) || !CanHandleKnrUi())
            {
                return;
            }
            var current = SelectedKnrPosition();
            if (current is null)
            {
                return;
            }

            try
            {
                // The editor is seeded with the current position, and the edited copy it returns
                // replaces the stored one through TryReplace.
                var edited = await new Desktop.KnrLibrary.KnrLibraryEditorDialog(current).ShowDialog<Cysator.Domain.KnrLibraryPosition?>(this);
                if (edited is null)
                {
                    return;
                }
                _knrLibrary.TryReplace(edited);
                ApplyKnrLibraryToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Edycja pozycji KNR", ex);
            }
        }
        /// <summary>
        /// Removes the selected position by its Id and then redraws, which also clears the resource
        /// grid if the selection is gone.
        /// </summary>
        private void OnKnrDeleteClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.WritingLibrary) || !CanHandleKnrUi())
            {
                return;
            }
            var current = SelectedKnrPosition();
            if (current is null)
            {
                return;
            }

            try
            {
                _knrLibrary.TryRemove(current.Id);
                ApplyKnrLibraryToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Usuwanie pozycji KNR", ex);
            }
        }
        /// <summary>
        /// Every text change triggers a full redraw, including a rebuild of the catalog filter
        /// list, with the current box text as the query.
        /// </summary>
        private void OnKnrSearchTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            if (!CanHandleKnrUi())
            {
                return;
            }
            try
            {
                ApplyKnrLibraryToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Wyszukiwanie w bibliotece KNR", ex);
            }
        }
        /// <summary>
        /// Skips changes made while RefreshKnrCatalogFilter is setting the box itself; without the
        /// _syncingKnrFilter check, each redraw would fire this handler and start another redraw.
        /// </summary>
        private void OnKnrCatalogFilterChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (!CanHandleKnrUi() || _syncingKnrFilter)
            {
                return;
            }
            ApplyKnrLibraryToUi();
        }
        /// <summary>
        /// A selection change only refreshes the edit and delete buttons and the resource grid, not
        /// the position list.
        /// </summary>
        private void OnKnrLibraryGridSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (!CanHandleKnrUi())
            {
                return;
            }
            ApplyKnrSelectionToUi();
        }
        /// <summary>
        /// Reads each picked file through the bounded reader, collecting name and bytes, then hands
        /// the whole batch to AddCysatorFiles in one call.
        /// </summary>
        private async Task IngestKnrPickerFilesAsync(IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files)
        {
            var payloads = new List<(string FileName, byte[] Bytes)>();
            foreach (var file in files)
            {
                await using var stream = await file.OpenReadAsync();
                // Files that fail the bounded read are skipped; the remaining payloads are still
                // passed to AddCysatorFiles, even if the list is empty.
                var read = await Desktop.Documents.CysatorImportBoundedRead.TryReadAsync(stream);
                if (!read.Succeeded)
                {
                    continue;
                }
                // Bytes is taken with the null-forgiving operator because a successful read is
                // expected to carry data.
                payloads.Add((file.Name, read.Bytes!));
            }
            _knrLibrary.AddCysatorFiles(payloads);
            ApplyKnrLibraryToUi();
        }
        /// <summary>
        /// Full redraw of the KNR tab: the filter box, the filtered position grid, the status line
        /// and the write buttons, then the selection-dependent parts through ApplyKnrSelectionToUi.
        /// </summary>
        private void ApplyKnrLibraryToUi()
        {
            if (!CanHandleKnrUi())
            {
                return;
            }
            // The chosen catalog kind is read before RefreshKnrCatalogFilter replaces the box's
            // items, so the same kind can be selected again in the new list.
            var selectedKind = SelectedKnrCatalogKind();
            RefreshKnrCatalogFilter(selectedKind);
            var query = KnrSearchBox.Text;
            // Each matching position is wrapped in a KnrLibraryGridRow; SelectedKnrPosition later
            // reads the position back from that row.
            var rows = _knrLibrary.Search(query, selectedKind).Select(p => new Desktop.KnrLibrary.KnrLibraryGridRow(p)).ToArray();
            KnrLibraryGrid.ItemsSource = rows;
            // LastStatus wins over the default count text, and LastError, when set, overwrites
            // both.
            KnrLibraryStatusText.Text = _knrLibrary.LastStatus ?? $"Biblioteka KNR: {_knrLibrary.Document.Positions.Count} pozycji.";
            if (_knrLibrary.LastError is not null)
            {
                KnrLibraryStatusText.Text = _knrLibrary.LastError;
            }
            // The add buttons depend only on the WritingLibrary feature, not on any selection.
            var writeAllowed = _license.Allows(Cysator.Licensing.Feature.WritingLibrary);
            KnrAddFilesButton.IsEnabled = writeAllowed;
            KnrAddFolderButton.IsEnabled = writeAllowed;
            KnrAddManualButton.IsEnabled = writeAllowed;
            ApplyKnrSelectionToUi();
        }
        /// <summary>
        /// Rebuilds the catalog filter items as "Wszystkie" followed by the kinds now in the
        /// library, and selects the entry matching selectedKind. Example: kinds "A" and "B" give
        /// the list "Wszystkie", "A", "B"; a selectedKind of "b" matches at index 2 without regard
        /// to case, while null, blank or a kind no longer present falls back to index 0.
        /// </summary>
        private void RefreshKnrCatalogFilter(string? selectedKind)
        {
            // Raised for the whole rebuild so OnKnrCatalogFilterChanged ignores the selection
            // changes this method causes; the finally block lowers it even if a call throws.
            _syncingKnrFilter = true;
            try
            {
                var kinds = new List<string> { "Wszystkie" };
                kinds.AddRange(_knrLibrary.CatalogKinds());
                KnrCatalogFilterBox.ItemsSource = kinds;
                var index = 0;
                if (!string.IsNullOrWhiteSpace(selectedKind))
                {
                    var found = kinds.FindIndex(k => string.Equals(k, selectedKind, StringComparison.OrdinalIgnoreCase));
                    if (found >= 0)
                    {
                        index = found;
                    }
                }
                // SelectedIndex is written only when it differs, so an unchanged filter does not
                // raise another selection change.
                if (KnrCatalogFilterBox.SelectedIndex != index)
                {
                    KnrCatalogFilterBox.SelectedIndex = index;
                }
            }
            finally
            {
                _syncingKnrFilter = false;
            }
        }
        /// <summary>
        /// Edit and delete need both the WritingLibrary feature and a selected position. The
        /// resource grid shows the selected position's resources, or an empty array when nothing is
        /// selected.
        /// </summary>
        private void ApplyKnrSelectionToUi()
        {
            if (!CanHandleKnrUi())
            {
                return;
            }
            var position = SelectedKnrPosition();
            var writeAllowed = _license.Allows(Cysator.Licensing.Feature.WritingLibrary);
            KnrEditButton.IsEnabled = writeAllowed && position is not null;
            KnrDeleteButton.IsEnabled = writeAllowed && position is not null;
            KnrInsertButton.IsEnabled = false;
            KnrResourceGrid.ItemsSource = position is null
                ? Array.Empty<Desktop.KnrLibrary.KnrLibraryResourceRow>()
                : position.Resources.Select(r => new Desktop.KnrLibrary.KnrLibraryResourceRow(r)).ToArray();
        }
        /// <summary>
        /// Returns null when the grid has no selection or the selected item is not a
        /// KnrLibraryGridRow.
        /// </summary>
        private Cysator.Domain.KnrLibraryPosition? SelectedKnrPosition() =>
            KnrLibraryGrid.SelectedItem is Desktop.KnrLibrary.KnrLibraryGridRow row ? row.Position : null;
        /// <summary>
        /// Maps the "Wszystkie" entry, compared without regard to case, and a missing selection to
        /// null, which the search and the filter rebuild treat as no catalog restriction.
        /// </summary>
        private string? SelectedKnrCatalogKind() =>
            KnrCatalogFilterBox.SelectedItem is string choice && !string.Equals(choice, "Wszystkie", StringComparison.OrdinalIgnoreCase)
                ? choice
                : null;
        /// <summary>
        /// Gate checked by every KNR handler and refresher; when it returns false they leave the
        /// controls untouched. It combines XamlNamedFieldGuard.CanHandle for the position grid with
        /// XamlNamedFieldGuard.AllAssigned for the other listed controls.
        /// </summary>
        private bool CanHandleKnrUi() =>
            XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, KnrLibraryGrid)
            && XamlNamedFieldGuard.AllAssigned(
                KnrLibraryStatusText,
                KnrSearchBox,
                KnrCatalogFilterBox,
                KnrResourceGrid,
                KnrEditButton,
                KnrDeleteButton,
                KnrInsertButton);
        /// <summary>
        /// Lets the user pick several .cysator files, with the pattern given in both letter cases,
        /// and seeds the price list from them; closing the picker without a choice changes nothing.
        /// </summary>
        private async void OnPriceListSeedClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Wybierz kosztorysy .cysator do cennika",
                    AllowMultiple = true,
                    FileTypeFilter =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("Kosztorys CYSATOR")
                        {
                            Patterns = ["*.cysator", "*.CYSATOR"],
                        }
                    ],
                });
                if (picked.Count == 0)
                {
                    return;
                }
                await SeedPriceListFromPickerAsync(picked);
            }
            catch (Exception ex)
            {
                ReportUiException("Cennik z kosztorysów", ex);
            }
        }
        /// <summary>
        /// Seeds the price list from the .cysator paths that CollectCysatorPaths returns for one
        /// chosen folder. The folder must resolve to a local path, because the files are then read
        /// by path and dated by their last write time.
        /// </summary>
        private async void OnPriceListSeedFolderClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = "Folder z plikami .cysator",
                    AllowMultiple = false,
                });
                if (folders.Count == 0)
                {
                    return;
                }
                var folderPath = folders[0].TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    PriceListStatusText.Text = "Nie udało się odczytać ścieżki folderu.";
                    return;
                }
                var payloads = new List<(string FileName, byte[] Bytes, DateTimeOffset FileObservationDate)>();
                foreach (var path in Desktop.PriceList.PriceListWorkspace.CollectCysatorPaths(new[] { folderPath! }))
                {
                    // Files that TryReadCysatorFile reports as failed are skipped, and the rest
                    // are still seeded.
                    var read = Desktop.KnrLibrary.KnrLibraryWorkspace.TryReadCysatorFile(path);
                    if (!read.Succeeded)
                    {
                        continue;
                    }
                    // The observation date is the file's last write time in UTC, turned into a
                    // DateTimeOffset with a zero offset.
                    payloads.Add((Path.GetFileName(path), read.Bytes!, File.GetLastWriteTimeUtc(path)));
                }
                _priceList.SeedFromCysator(payloads);
                ApplyPriceListToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Cennik z folderu CYSATOR", ex);
            }
        }
        /// <summary>
        /// Imports one CSV or Excel table: the file is read fully into memory, parsed into rows,
        /// given a column guess from its first row, previewed in a dialog, and imported only if the
        /// dialog returns true.
        /// </summary>
        private async void OnPriceListImportClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Import cennika CSV / Excel",
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("Tabele")
                        {
                            Patterns = ["*.csv", "*.xlsx"],
                        }
                    ],
                });
                if (picked.Count == 0)
                {
                    return;
                }
                await using var stream = await picked[0].OpenReadAsync();
                using var memory = new MemoryStream();
                await stream.CopyToAsync(memory);
                var bytes = memory.ToArray();
                // The reader is picked by file name alone: a name ending in ".xlsx" goes to
                // ReadExcel and any other name goes to ReadCsv. Example: "Ceny.XLSX" is lowered to
                // "ceny.xlsx" and read as Excel, and a missing name becomes "import", which is
                // read as CSV.
                var lower = (picked[0].Name ?? "import").ToLowerInvariant();
                var rows = lower.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                    ? Desktop.PriceList.PriceListTableFileReader.ReadExcel(bytes)
                    : Desktop.PriceList.PriceListTableFileReader.ReadCsv(bytes);
                if (rows.Count == 0)
                {
                    PriceListStatusText.Text = "Plik tabeli jest pusty.";
                    return;
                }
                // Guess looks only at rows[0]; the empty check above ensures that row exists.
                var guess = Cysator.Domain.PriceListTableImport.Guess(rows[0]);
                // Items are stamped as a TableImport observation at the local current time.
                var preview = Cysator.Domain.PriceListTableImport.Preview(rows, guess, true, Cysator.Domain.PriceObservationKind.TableImport, DateTimeOffset.Now);
                var dialog = new Desktop.PriceList.PriceListImportPreviewDialog(preview.Items, preview.Warnings);
                var ok = await dialog.ShowDialog<bool>(this);
                if (!ok)
                {
                    return;
                }
                // The dialog's Items are imported, not preview.Items, so whatever the dialog holds
                // when confirmed is what gets stored.
                _priceList.ImportTable(dialog.Items);
                ApplyPriceListToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Import cennika", ex);
            }
        }
        /// <summary>
        /// Creates the next quarterly version, optionally pulling GUS data over HTTP. Settings are
        /// saved from the UI first, so values read below, such as GusApiKey, match what the user
        /// has entered.
        /// </summary>
        private void OnPriceListNewQuarterClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                PersistPriceListSettingsFromUi();
                // A null (indeterminate) checkbox counts as unchecked, as does false.
                var gusEnabled = PriceListUseGusBox.IsChecked == true;
                Cysator.Domain.IGusBdlTransport? gusTransport = null;
                // The HttpClient exists only when GUS is enabled, with a 20 second timeout, and is
                // disposed in the inner finally once CreateNextQuarter has returned, whether it
                // succeeded or not.
                HttpClient? gusHttp = gusEnabled ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) } : null;
                try
                {
                    if (gusEnabled && gusHttp is not null)
                    {
                        // When a public data URL resolves, the transport's base address keeps that
                        // URL's scheme and host but takes the absolute path of DefaultBaseAddress,
                        // because the relative part is a rooted path. When it does not resolve,
                        // null is passed and the transport chooses its own address.
                        var publicData = Licensing.LicenseClientSettings.ResolvePublicDataUrl("KosztownyTajski");
                        gusTransport = new Desktop.PriceList.HttpGusBdlTransport(gusHttp, _priceList.Settings.GusApiKey, publicData is null
                            ? null : new Uri(publicData, new Uri(Desktop.PriceList.HttpGusBdlTransport.DefaultBaseAddress).AbsolutePath));
                    }
                    // On failure the status line shows LastError, or a fixed message when that is
                    // null, and the grids are not redrawn.
                    if (!_priceList.CreateNextQuarter(gusTransport, gusEnabled))
                    {
                        PriceListStatusText.Text = _priceList.LastError ?? "Nie udało się utworzyć kwartału.";
                        return;
                    }
                    ApplyPriceListToUi();
                }
                finally
                {
                    gusHttp?.Dispose();
                }
            }
            catch (Exception ex)
            {
                ReportUiException("Nowy kwartał cennika", ex);
            }
        }
        /// <summary>
        /// Approves the selected version. The button is enabled only for drafts (see
        /// ApplyPriceListDetailsToUi), but this handler itself checks only the license and the
        /// controls.
        /// </summary>
        private void OnPriceListApproveClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                _priceList.ApproveSelected();
                ApplyPriceListToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Zatwierdzenie cennika", ex);
            }
        }
        /// <summary>
        /// Rejects the selected version; the same draft-only rule for the button applies.
        /// </summary>
        private void OnPriceListRejectClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                _priceList.RejectSelected();
                ApplyPriceListToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Odrzucenie cennika", ex);
            }
        }
        /// <summary>
        /// Edits the item selected in the item grid. A non-null result from the editor replaces the
        /// stored item through ReplaceItem.
        /// </summary>
        private async void OnPriceListEditClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            var item = SelectedPriceListItem();
            if (item is null)
            {
                return;
            }
            try
            {
                var edited = await new Desktop.PriceList.PriceListItemEditorDialog(item).ShowDialog<Cysator.Domain.PriceListItem?>(this);
                if (edited is null)
                {
                    return;
                }
                _priceList.ReplaceItem(edited);
                ApplyPriceListToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Edycja pozycji cennika", ex);
            }
        }
        /// <summary>
        /// Marks the selected version as the one used in L2. Before RefreshL2EditBoards rebuilds
        /// the boards, _l2EditSource is set to null so the boards do not start from the previous
        /// source; the price list tab is redrawn last so the status shows the new L2 quarter.
        /// </summary>
        private void OnPriceListUseL2Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!TryAllow(Cysator.Licensing.Feature.CatalogsAndInventory) || !CanHandlePriceListUi())
            {
                return;
            }
            try
            {
                _priceList.SetActiveForL2(_priceList.Selected);
                _l2EditSource = null;
                RefreshL2EditBoards();
                ApplyPriceListToUi();
            }
            catch (Exception ex)
            {
                ReportUiException("Cennik w L2", ex);
            }
        }
        /// <summary>
        /// Search and type filter changes redraw only the item list and what depends on it; the
        /// version grid is left alone.
        /// </summary>
        private void OnPriceListSearchTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            if (!CanHandlePriceListUi() || _syncingPriceList)
            {
                return;
            }
            ApplyPriceListDetailsToUi();
        }
        private void OnPriceListTypeFilterChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (!CanHandlePriceListUi() || _syncingPriceList)
            {
                return;
            }
            ApplyPriceListDetailsToUi();
        }
        /// <summary>
        /// A real user selection moves the model's selected version before the details are drawn.
        /// If the grid has no row selected, the model keeps its previous selection.
        /// </summary>
        private void OnPriceListVersionSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (!CanHandlePriceListUi() || _syncingPriceList)
            {
                return;
            }
            if (PriceListVersionGrid.SelectedItem is Desktop.PriceList.PriceListVersionRow row)
            {
                _priceList.Select(row.Document);
            }
            ApplyPriceListDetailsToUi();
        }
        /// <summary>
        /// Refreshes only the source grid and the edit button for the newly selected item.
        /// </summary>
        private void OnPriceListItemSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            if (!CanHandlePriceListUi() || _syncingPriceList)
            {
                return;
            }
            ApplyPriceListSourcesToUi();
        }
        /// <summary>
        /// Counterpart of the folder seeding for picked files: each file is read through its stream
        /// without the bounded reader, so files without a local path still work.
        /// </summary>
        private async Task SeedPriceListFromPickerAsync(IReadOnlyList<Avalonia.Platform.Storage.IStorageFile> files)
        {
            var payloads = new List<(string FileName, byte[] Bytes, DateTimeOffset FileObservationDate)>();
            foreach (var file in files)
            {
                var path = file.TryGetLocalPath();
                await using var stream = await file.OpenReadAsync();
                using var memory = new MemoryStream();
                await stream.CopyToAsync(memory);
                // The observation date is the file's last write time, with a zero offset, only
                // when a local path exists on disk; otherwise the current UTC time is used.
                var observation = path is not null && File.Exists(path)
                    ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero)
                    : DateTimeOffset.UtcNow;
                // A file with no name is stored as "plik.cysator".
                payloads.Add((file.Name ?? "plik.cysator", memory.ToArray(), observation));
            }
            _priceList.SeedFromCysator(payloads);
            ApplyPriceListToUi();
        }
        /// <summary>
        /// Full redraw of the price list tab. While _syncingPriceList is raised, the grid and
        /// filter selection handlers return early, and the details are drawn once at the end by
        /// ApplyPriceListDetailsToUi.
        /// </summary>
        private void ApplyPriceListToUi()
        {
            if (!CanHandlePriceListUi())
            {
                return;
            }
            _syncingPriceList = true;
            try
            {
                var versions = _priceList.Documents.Select(d => new Desktop.PriceList.PriceListVersionRow(d)).ToArray();
                PriceListVersionGrid.ItemsSource = versions;
                var selectedId = _priceList.Selected?.Id;
                // The previous selection is restored by document Id; if that version is gone, or
                // nothing was selected, the first version is chosen, and with no versions the
                // selection is null.
                PriceListVersionGrid.SelectedItem = versions.FirstOrDefault(v => v.Document.Id == selectedId) ?? versions.FirstOrDefault();
                if (PriceListVersionGrid.SelectedItem is Desktop.PriceList.PriceListVersionRow row)
                {
                    // The model is then pointed at the row now shown, so _priceList.Selected and
                    // the grid agree even after the fallback to the first row.
                    _priceList.Select(row.Document);
                }
                RefreshPriceListTypeFilter();
                ApplyPriceListSettingsToUi();
                ApplyPriceListDetailsToUi();
            }
            finally
            {
                _syncingPriceList = false;
            }
        }
        /// <summary>
        /// Draws the item list filtered by search text and type, the action buttons, the status
        /// line and the diff grid, then the sources of the selected item.
        /// </summary>
        private void ApplyPriceListDetailsToUi()
        {
            if (!CanHandlePriceListUi())
            {
                return;
            }
            // The type filter value is passed as it stands, so the "Wszystkie" entry reaches
            // FilteredItems as text rather than as null.
            var kind = PriceListTypeFilterBox.SelectedItem as string;
            var items = _priceList.FilteredItems(PriceListSearchBox.Text, kind)
                .Select(i => new Desktop.PriceList.PriceListItemRow(i))
                .ToArray();
            PriceListItemGrid.ItemsSource = items;
            var doc = _priceList.Selected;
            var writeAllowed = _license.Allows(Cysator.Licensing.Feature.CatalogsAndInventory);
            // Approve and reject are only enabled for a draft version.
            PriceListApproveButton.IsEnabled = writeAllowed && doc is not null && doc.Status == Cysator.Domain.PriceListStatus.Draft;
            PriceListRejectButton.IsEnabled = writeAllowed && doc is not null && doc.Status == Cysator.Domain.PriceListStatus.Draft;
            PriceListUseL2Button.IsEnabled = writeAllowed && doc is not null;
            // Creating a new quarter needs only a selected version or at least one version in the
            // list, not a draft.
            PriceListNewQuarterButton.IsEnabled = writeAllowed && (doc is not null || _priceList.Documents.Count > 0);
            // Numbers in the status line use Polish formatting, so the decimal separator is a
            // comma.
            var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
            // The status comes first from LastError, then LastStatus, and only then from the
            // selected version's quarter label and item count.
            var status = _priceList.LastError
                ?? _priceList.LastStatus
                ?? (doc is null ? "Cennik własny: brak wersji." : $"{doc.Quarter.Label} — {doc.Items.Count} pozycji.");
            // The suggested labor rate is added only when the version has a current wage and
            // SuggestLaborRate returns a value. Example: a suggestion of 35.5 is shown as "35,50",
            // and a factor of 1.5 as "1,5" by the "0.##" format.
            if (doc?.Valorization?.WageCurrent is { } wage && _priceList.Settings.SuggestLaborRate(wage) is { } suggested)
            {
                status += $" Sugerowana r-g: {suggested.ToString("0.00", pl)} (wynagrodzenie × {_priceList.Settings.LaborCostFactor.ToString("0.##", pl)} / {_priceList.Settings.LaborHoursPerMonth.ToString("0.##", pl)}).";
            }
            var l2PriceList = _priceList.ActiveForL2;
            if (l2PriceList is not null)
            {
                status += $" L2: {l2PriceList.Quarter.Label}.";
            }
            PriceListStatusText.Text = status;
            // DiffAgainstPrevious is asked for rows on each redraw, and each row is wrapped for
            // display.
            PriceListDiffGrid.ItemsSource = _priceList.DiffAgainstPrevious()
                .Select(r => new Desktop.PriceList.PriceListDiffGridRow(r))
                .ToArray();
            ApplyPriceListSourcesToUi();
        }
        /// <summary>
        /// Item editing depends on the CatalogsAndInventory feature and a selected item. The source
        /// grid lists that item's sources, or is empty when no item is selected.
        /// </summary>
        private void ApplyPriceListSourcesToUi()
        {
            if (!CanHandlePriceListUi())
            {
                return;
            }
            var item = SelectedPriceListItem();
            PriceListEditButton.IsEnabled = _license.Allows(Cysator.Licensing.Feature.CatalogsAndInventory) && item is not null;
            PriceListSourceGrid.ItemsSource = item is null
                ? Array.Empty<Desktop.PriceList.PriceSourceRow>()
                : item.Sources.Select(s => new Desktop.PriceList.PriceSourceRow(s)).ToArray();
        }
        /// <summary>
        /// Resets the type filter to the fixed list "Wszystkie", "R", "M", "S" while keeping the
        /// earlier choice. Example: a previous "M" is found at index 2 and kept; null, or a value
        /// not in the list (IndexOf gives -1), selects index 0.
        /// </summary>
        private void RefreshPriceListTypeFilter()
        {
            // The choice is read before ItemsSource is replaced, because the new array replaces
            // the items the old selection came from.
            var selected = PriceListTypeFilterBox.SelectedItem as string;
            PriceListTypeFilterBox.ItemsSource = new[] { "Wszystkie", "R", "M", "S" };
            var index = selected is null ? 0 : Array.IndexOf(new[] { "Wszystkie", "R", "M", "S" }, selected);
            PriceListTypeFilterBox.SelectedIndex = index < 0 ? 0 : index;
        }
    }
}
