/*
 * Creates or edits a price-list item in a modal window. The constructor fills the input boxes from
 * an existing item, if one is given. Saving checks the type, the index or name, and the price,
 * then builds a new item that keeps the old observations plus one manual observation and closes
 * the window with it. Cancel clears ResultItem and closes with null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cysator.Domain;

namespace Cysator.Desktop.PriceList;

public partial class PriceListItemEditorDialog : Window
{
    private readonly PriceListItem? _existing;

    public PriceListItemEditorDialog()
        : this(null)
    {
    }

    public PriceListItemEditorDialog(PriceListItem? existing)
    {
        _existing = existing;
        InitializeComponent();
        if (existing is not null)
        {
            TypeBox.Text = existing.Type;
            IndexBox.Text = existing.Index;
            NameBox.Text = existing.Name;
            UnitBox.Text = existing.Unit;
            // The price is shown with two decimals in Polish format, which the save handler tries
            // first when reading it back; a null price leaves the box empty.
            PriceBox.Text = existing.NetPrice?.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"));
            // The supplier is prefilled from the last entry in Sources.
            SupplierBox.Text = existing.Sources.LastOrDefault()?.Supplier;
        }
    }

    public PriceListItem? ResultItem { get; private set; }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var type = Domain.CysatorStoredPreviewRules.RmsType(TypeBox.Text);
        // An empty result marks an unrecognised type, so the dialog stays open and shows the
        // error.
        if (type is "")
        {
            ShowError("Typ musi być R, M albo S.");
            return;
        }

        var name = (NameBox.Text ?? string.Empty).Trim();
        var index = (IndexBox.Text ?? string.Empty).Trim();
        if (name.Length == 0 && index.Length == 0)
        {
            ShowError("Podaj indeks albo nazwę.");
            return;
        }

        // Polish format is tried first, then invariant; an empty box fails both and blocks saving.
        if (!decimal.TryParse(PriceBox.Text, NumberStyles.Number, CultureInfo.GetCultureInfo("pl-PL"), out var price)
            && !decimal.TryParse(PriceBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out price))
        {
            ShowError("Nie udało się odczytać ceny.");
            return;
        }

        var unit = (UnitBox.Text ?? string.Empty).Trim();
        var supplier = string.IsNullOrWhiteSpace(SupplierBox.Text) ? null : SupplierBox.Text!.Trim();
        // Copying the list leaves the existing item's Sources unchanged while the manual
        // observation is appended.
        var sources = (_existing?.Sources.ToList() ?? new List<PriceObservation>());
        sources.Add(new PriceObservation(
            price,
            unit.Length == 0 ? "j.m." : unit,
            1m,
            supplier,
            DateTimeOffset.UtcNow,
            PriceObservationKind.Manual,
            "ręczne"));
        // Min and Max cannot throw here, because the list always holds at least the observation
        // just added.
        var converted = sources.Select(static s => s.ConvertedPrice).ToArray();
        ResultItem = new PriceListItem(
            _existing?.Id ?? Guid.NewGuid().ToString("D"),
            type,
            index,
            name,
            unit,
            price,
            sources,
            sources.Count,
            converted.Min(),
            converted.Max());
        Close(ResultItem);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        ResultItem = null;
        Close(null);
    }

    private void ShowError(string message)
    {
        EditorErrorText.IsVisible = true;
        EditorErrorText.Text = message;
    }
}
