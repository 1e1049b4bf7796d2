/*
 * Shows a modal warning about import gaps and returns the user's choice, both as the window's
 * close result and through Decision. Decision starts as Cancel, so closing the window without
 * pressing either button reports Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Cysator.Desktop.Documents;

public partial class SaveImportGapDialog : Window
{
    public SaveImportGapDialog()
        : this("Ostrzeżenie o lukach importu.")
    {
    }

    public SaveImportGapDialog(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        InitializeComponent();

        Decision = SaveImportGapDecision.Cancel;
        MessageText.Text = message;
    }

    public SaveImportGapDecision Decision { get; private set; }

    private void OnContinueClick(object? sender, RoutedEventArgs e)
    {
        Decision = SaveImportGapDecision.Continue;
        Close(Decision);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Decision = SaveImportGapDecision.Cancel;
        Close(Decision);
    }
}
