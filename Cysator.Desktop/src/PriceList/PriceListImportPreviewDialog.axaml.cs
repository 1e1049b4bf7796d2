/*
 * Shows parsed price-list items and warnings in a modal preview, then reports the user's choice
 * through both the Confirmed flag and the value passed to Close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Cysator.Domain;

namespace Cysator.Desktop.PriceList;

public partial class PriceListImportPreviewDialog : Window
{
    /// <summary>
    /// Delegates with two empty lists, so the grid is empty and the status shows zero items.
    /// </summary>
    public PriceListImportPreviewDialog() : this([], []) { }

    public PriceListImportPreviewDialog(IReadOnlyList<PriceListItem> items, IReadOnlyList<string> warnings)
    {
        Items = items;
        InitializeComponent();
        PreviewGrid.ItemsSource = items.Select(i => new PriceListItemRow(i)).ToArray();
        // With 5 warnings, the text reports the count 5 but joins only the first three, separated
        // by spaces.
        PreviewStatusText.Text = warnings.Count == 0
            ? $"Podgląd: {items.Count} pozycji."
            : $"Podgląd: {items.Count} pozycji. Ostrzeżenia: {warnings.Count}. {string.Join(" ", warnings.Take(3))}";
    }

    public IReadOnlyList<PriceListItem> Items { get; }
    public bool Confirmed { get; private set; }

    private void OnImportClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = true;
        // Close(true) hands the result to whoever awaits the dialog, and Confirmed keeps the same
        // answer.
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close(false);
    }
}
