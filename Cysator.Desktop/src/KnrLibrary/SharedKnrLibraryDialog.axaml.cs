/*
 * Lists shared KNR libraries from a workspace, previews the selected one in a grid, and imports it
 * through a callback supplied by the caller. The constructor sets up the import button and calls
 * Refresh, which reloads the list, clears the preview and disables import. A selection change
 * loads the preview and enables import only when rows exist and the workspace allows importing.
 * Each import adds its count to ImportedCount.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cysator.Domain;

namespace Cysator.Desktop.KnrLibrary;

/// <summary>
/// Okno pobierania wspólnych bibliotek KNR — publikowanych z <b>legalnych</b> źródeł (własne kosztorysy, licencje
/// użytkowników, domena publiczna). Lista i podgląd pochodzą z <see cref="SharedKnrLibraryWorkspace"/>; tu — obsługa
/// zdarzeń widoku. Pobranie dołącza pozycje do <b>biblioteki użytkownika</b>.
/// </summary>
public partial class SharedKnrLibraryDialog : Window
{
    // Workspace (lista + podgląd) — null tylko dla designera (konstruktor bezparametrowy).
    private readonly SharedKnrLibraryWorkspace? _shared;

    // Import wybranej biblioteki — wstrzykiwany przez wywołującego.
    private readonly Func<SharedKnrLibraryInfo, SharedKnrImportResult>? _import;

    /// <summary>
    /// Leaves both fields null, so Refresh and every handler return early without doing anything.
    /// </summary>
    public SharedKnrLibraryDialog() { InitializeComponent(); }

    public SharedKnrLibraryDialog(
        SharedKnrLibraryWorkspace shared,
        Func<SharedKnrLibraryInfo, SharedKnrImportResult> import,
        string? importRefusal)
    {
        _shared = shared ?? throw new ArgumentNullException(nameof(shared));
        _import = import ?? throw new ArgumentNullException(nameof(import));
        InitializeComponent();
        // The button starts disabled and is enabled only by a selection whose preview has rows.
        SharedKnrImportButton.IsEnabled = false;
        if (!shared.CanImport)
        {
            ToolTip.SetTip(SharedKnrImportButton, importRefusal);
            SharedKnrImportButton.Content = "Pobierz do mojej biblioteki KNR (wymaga licencji)";
        }
        Refresh();
    }

    /// <summary>Liczba pozycji dodanych do biblioteki użytkownika.</summary>
    public int ImportedCount { get; private set; }

    /// <summary>
    /// The list holds only display strings, so the selected index is mapped back into
    /// _shared.Libraries. This relies on Refresh building the list from Libraries in the same
    /// order. The bounds check returns null for a stale or negative index.
    /// </summary>
    private SharedKnrLibraryInfo? SelectedLibrary =>
        _shared is not null && SharedKnrLibraryList.SelectedIndex >= 0
        && SharedKnrLibraryList.SelectedIndex < _shared.Libraries.Count
            ? _shared.Libraries[SharedKnrLibraryList.SelectedIndex]
            : null;

    private void Refresh()
    {
        if (_shared is null)
        {
            return;
        }

        _shared.TryRefresh();
        // The published date is shown in local time as year-month-day with invariant digits, or
        // left out when PublishedAt is null.
        SharedKnrLibraryList.ItemsSource = _shared.Libraries.Select(l => $"{l.Title} — {SharedKnrLegalOrigin.Label(l.LegalOrigin)}" +
                (l.PublishedAt is { } p ? " (" + p.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")" : string.Empty)).ToArray();
        // The old preview is cleared because the selection may no longer match it.
        SharedKnrPreviewGrid.ItemsSource = Array.Empty<KnrLibraryGridRow>();
        SharedKnrStatusText.Text = _shared.LastStatus ?? string.Empty;
        SharedKnrImportButton.IsEnabled = false;
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e) => Refresh();

    private void OnLibrarySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedLibrary;
        if (_shared is null || selected is null)
        {
            return;
        }

        var rows = _shared.Preview(selected);
        // A null preview is shown as an empty grid.
        SharedKnrPreviewGrid.ItemsSource = (rows ?? Array.Empty<KnrLibraryPosition>()).Select(r => new KnrLibraryGridRow(r)).ToArray();
        SharedKnrStatusText.Text = _shared.LastStatus ?? string.Empty;
        SharedKnrImportButton.IsEnabled = rows is { Count: > 0 } && _shared.CanImport;
    }

    private void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var selected = SelectedLibrary;
        if (_import is null || selected is null)
        {
            return;
        }
        var result = _import(selected);
        // The count adds up across all imports done while the window is open.
        ImportedCount += result.Added;
        SharedKnrStatusText.Text = result.Message;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
