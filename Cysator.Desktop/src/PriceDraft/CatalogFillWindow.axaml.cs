/*
 * Shows a note and a list of rows in a window. Rows that carry a pending catalog offer can be sent
 * to the caller through an insert callback. After each click the row's button is disabled, and its
 * label shows the callback's answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

public sealed class CatalogFillRow
{
    public CatalogFillRow(string text, CatalogPendingOffer? offer)
    {
        Text = text;
        Offer = offer;
        // CanInsert is fixed at construction and is true exactly when an offer is present.
        CanInsert = offer is not null;
    }
    public string Text { get; }
    public CatalogPendingOffer? Offer { get; }
    public bool CanInsert { get; }
}

public partial class CatalogFillWindow : Window
{
    private readonly Func<CatalogPendingOffer, bool>? _onInsert;
    public CatalogFillWindow() : this(string.Empty, [], null) { }
    public CatalogFillWindow(string note, IReadOnlyList<string> lines)
        : this(note, lines.Select(line => new CatalogFillRow(line, null)).ToArray(), null) { }
    public CatalogFillWindow(string note, IReadOnlyList<CatalogFillRow> rows,
        Func<CatalogPendingOffer, bool>? onInsert)
    {
        InitializeComponent();
        _onInsert = onInsert;
        NoteText.Text = note;
        LinesList.ItemsSource = rows;
    }

    private void OnInsertClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not CatalogFillRow { Offer: not null } row
            || _onInsert is null)
            return;
        // A false result sets a different label from a true one. In both cases the button is
        // disabled, so that row's offer cannot be sent again from it.
        if (!(_onInsert?.Invoke(row.Offer) ?? false))
        {
            button.Content = "Już jest";
            button.IsEnabled = false;
            return;
        }
        button.Content = "Wstawiono";
        button.IsEnabled = false;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
