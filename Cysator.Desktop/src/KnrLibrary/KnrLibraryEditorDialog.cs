/*
 * A modal window for creating a new KNR library position or manually editing an existing one. The
 * constructor fills the text boxes from an existing position. Save checks the resource text and
 * requires a basis or a description, then builds the position and closes the window, returning it.
 * Cancel closes with null, so callers can tell a save by a non-null result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cysator.Domain;

namespace Cysator.Desktop.KnrLibrary;

public partial class KnrLibraryEditorDialog : Window
{
    private readonly KnrLibraryPosition? _existing;

    /// <summary>
    /// With no position passed in, the dialog opens in create mode with empty boxes.
    /// </summary>
    public KnrLibraryEditorDialog()
        : this(null)
    {
    }

    public KnrLibraryEditorDialog(KnrLibraryPosition? existing)
    {
        _existing = existing;
        // The named boxes are set up here, so they must exist before the prefill below writes to
        // them.
        InitializeComponent();
        if (existing != null)
        {
            BasisBox.Text = existing.BasisCode;
            KindBox.Text = existing.CatalogKind;
            CatalogBox.Text = existing.Catalog;
            TableColumnBox.Text = existing.TableColumn;
            UnitBox.Text = existing.Unit;
            DescriptionBox.Text = existing.Description;
            PublisherBox.Text = existing.Publisher;
            ResourcesBox.Text = KnrLibraryManualText.FormatResourceLines(existing.Resources);
        }
    }

    public KnrLibraryPosition? ResultPosition { get; private set; }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Resource lines are parsed first. On failure the parser's message is shown and the dialog
        // stays open.
        if (!KnrLibraryManualText.TryParseResourceLines(ResourcesBox.Text, out var resources, out var err))
        {
            EditorErrorText.IsVisible = true;
            EditorErrorText.Text = err;
            return;
        }

        var basis = (BasisBox.Text ?? string.Empty).Trim();
        var kind = (KindBox.Text ?? string.Empty).Trim();
        var description = (DescriptionBox.Text ?? string.Empty).Trim();
        var unit = (UnitBox.Text ?? string.Empty).Trim();
        // Saving is blocked only when both the basis and the description are empty after trimming.
        if (basis.Length == 0 && description.Length == 0)
        {
            EditorErrorText.IsVisible = true;
            EditorErrorText.Text = "Podaj podstawę albo opis.";
            return;
        }

        // Blank optional fields become null, while basis, kind, description and unit stay as
        // trimmed and possibly empty strings.
        var catalog = EmptyToNull(CatalogBox.Text);
        var tableColumn = EmptyToNull(TableColumnBox.Text);
        var publisher = EmptyToNull(PublisherBox.Text);

        // Edit mode keeps the existing position and applies the manual edit to it.
        ResultPosition = _existing == null
            ? KnrLibraryExtractor.CreateManual(basis, kind, catalog, tableColumn, publisher, description, unit, resources)
            : _existing.WithManualEdit(basis, kind, catalog, tableColumn, publisher, description, unit, resources);

        Close(ResultPosition);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        ResultPosition = null;
        Close(null);
    }

    /// <summary>
    /// For example, "  " gives null and " A1 " gives "A1".
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}
