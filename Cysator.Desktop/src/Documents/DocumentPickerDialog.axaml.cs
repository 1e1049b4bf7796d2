/*
 * A modal window that lists document summaries and closes with the chosen document's Guid, or with
 * null when cancelled. BindList fills the list, shows the empty-state text when there are no rows,
 * and shows a banner when the list result reports skipped entries. Open stays disabled until a
 * list row is selected, and every rebind disables it again.
 */
using System;
using System.Linq;
using Cysator.Persistence;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Cysator.Desktop.Documents;

public partial class DocumentPickerDialog : Window
{
    public DocumentPickerDialog()
    {
        InitializeComponent();
        SelectedDocumentId = null;
    }

    public DocumentPickerDialog(DocumentListResult listResult) : this()
    {
        ArgumentNullException.ThrowIfNull(listResult);
        BindList(listResult);
    }

    /// <summary>Odśwież listę w tym samym oknie sesji (np. po zmianie workspace).</summary>
    public void BindList(DocumentListResult listResult)
    {
        ArgumentNullException.ThrowIfNull(listResult);
        // Rebinding replaces the items, so any earlier pick is cleared and Open is disabled until
        // a new row is selected.
        SelectedDocumentId = null;
        var items = listResult.Summaries.Select(s => new DocumentSummaryListItem(s)).ToList();
        DocumentsList.ItemsSource = items;
        EmptyText.IsVisible = items.Count == 0;
        OpenButton.IsEnabled = false;
        if (listResult.Skipped.Count > 0)
        {
            SkippedBanner.IsVisible = true;
            // Shows the total skipped count but at most the first three failure codes; null codes
            // become empty text, so codes "A", null and "B" join as "A; ; B".
            SkippedBanner.Text = $"Pominięto {listResult.Skipped.Count} pozycji (np. zablokowane lub uszkodzone). " +
                                 string.Join("; ", listResult.Skipped.Take(3).Select(s => s.FailureCode ?? ""));
        }
        else
        {
            SkippedBanner.IsVisible = false;
        }
    }

    public Guid? SelectedDocumentId { get; private set; }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Returns early if the named controls are still null when the event fires.
        if (OpenButton is null || DocumentsList is null)
        {
            return;
        }
        OpenButton.IsEnabled = DocumentsList.SelectedItem is DocumentSummaryListItem;
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no summary row is selected, so the dialog stays open.
        if (DocumentsList.SelectedItem is not DocumentSummaryListItem row)
        {
            return;
        }
        SelectedDocumentId = row.Summary.DocumentId;
        Close(SelectedDocumentId);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        SelectedDocumentId = null;
        Close(null);
    }
}
