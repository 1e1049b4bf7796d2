using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.KnrLibrary;
using Cysator.Licensing;

namespace Cysator.Desktop;

/// <summary>
/// The named controls of MainWindow.axaml that had no handler: the KNR file and folder pickers over
/// <see cref="IngestKnrPickerFilesAsync"/>, and the stored grid's search box.
/// </summary>
public partial class MainWindow
{
    private async void OnKnrAddFilesClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.WritingLibrary) || !CanHandleKnrUi()) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Wybierz kosztorysy .cysator do biblioteki KNR",
                AllowMultiple = true,
                FileTypeFilter = [new FilePickerFileType("Kosztorys CYSATOR") { Patterns = ["*.cysator", "*.CYSATOR"] }],
            });
            if (files.Count > 0) await IngestKnrPickerFilesAsync(files);
        }
        catch (Exception ex) { ReportUiException("Biblioteka KNR z plików CYSATOR", ex); }
    }

    private async void OnKnrAddFolderClick(object? sender, RoutedEventArgs e)
    {
        if (!TryAllow(Feature.WritingLibrary) || !CanHandleKnrUi()) return;
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Folder z plikami .cysator",
                AllowMultiple = false,
            });
            if (folders.Count == 0) return;
            var folderPath = folders[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(folderPath)) { KnrLibraryStatusText.Text = "Nie udało się odczytać ścieżki folderu."; return; }
            // Every .cysator under the folder, subfolders included, goes through the same ingest as picked files.
            var files = new List<IStorageFile>();
            foreach (var path in KnrLibraryWorkspace.CollectCysatorPaths([folderPath]))
                if (await StorageProvider.TryGetFileFromPathAsync(path) is { } file) files.Add(file);
            await IngestKnrPickerFilesAsync(files);
        }
        catch (Exception ex) { ReportUiException("Biblioteka KNR z folderu CYSATOR", ex); }
    }

    /// <summary>Re-filters the cached grid roots with the typed text, as an expand or collapse does.</summary>
    private void OnStoredGridSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!XamlNamedFieldGuard.CanHandle(_xamlNamedFieldsAssigned, StoredEstimateGrid)) return;
        StoredEstimateGrid.ItemsSource = StoredEstimateGridProjection.Search(_storedGridRoots, StoredGridSearchBox.Text);
    }
}
