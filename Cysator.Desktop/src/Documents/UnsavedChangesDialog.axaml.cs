/*
 * Modal window asking whether to save, discard or cancel before unsaved changes are lost. Decision
 * starts as Cancel, so closing the window without a button leaves Cancel, and each button handler
 * sets Decision and passes it to Close as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Cysator.Desktop.Documents;

public partial class UnsavedChangesDialog : Window
{
    public UnsavedChangesDialog()
    {
        InitializeComponent();
        Decision = UnsavedChangesDecision.Cancel;
    }

    public UnsavedChangesDecision Decision { get; private set; }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        Decision = UnsavedChangesDecision.Save;
        Close(Decision);
    }

    private void OnDiscardClick(object? sender, RoutedEventArgs e)
    {
        Decision = UnsavedChangesDecision.Discard;
        Close(Decision);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Decision = UnsavedChangesDecision.Cancel;
        Close(Decision);
    }
}
