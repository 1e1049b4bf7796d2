/*
 * Prices a batch of bill-of-quantities PDFs and builds two cell templates for the window's grids.
 * RunBillQuoteAsync loads learned quotes and, when the price server allows it, passes an online
 * offer search as a fallback callback to the batch quoter. It saves the learned quotes back only
 * if they loaded. The templates create an expand button and a wrapping text block, each bound by
 * property name to the row object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Cysator.Desktop.Tender;
using System.Text.Json;
using System.Net.Http;
using Cysator.Calculation;
using Cysator.Domain;
using Cysator.Persistence;
using Cysator.Reporting;
using Cysator.Desktop.PriceDraft;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Carries a note, a status text and the catalog fill rows together.
    /// </summary>
    sealed record CatalogFillNotice(string Note, string Status,
        IReadOnlyList<PriceDraft.CatalogFillRow> Lines);

    private async Task<PrzedmiarBatchQuote.Report> RunBillQuoteAsync(
        IReadOnlyList<PrzedmiarBatchQuote.PdfFile> files, PrzedmiarQuoteRates rates,
        QuoteCalcMode dialogMode, int? secondVatFromPosition, decimal? secondVatPercent)
    {
        WindowStatusText.Text = "Wyceniam przedmiary z biblioteki KT…";
        var learnedLoaded = LearnedQuoteStore.TryLoad(out var learned);
        var server = await PriceSearchCallAsync();
        // Stays null when the server cannot be searched, so the batch quoter gets no fallback
        // lookup.
        Func<string, string, CancellationToken, Task<PrzedmiarAiHit?>>? askHit = null;
        if (PublicOfferSearch.CanSearch(server))
        {
            WindowStatusText.Text = "Brak w bibliotece pójdzie do AI, najwyżej 5 pozycji…";
            askHit = async (name, unit, token) =>
            {
                var quotes = await PublicOfferSearch.SearchAsync(
                    _priceSearchHttp, name, unit, null, token, server);
                var unitNet = PrzedmiarPriceComposer.TryUnitNet(unit, quotes.Lines);
                // The pattern rejects a null price as well as zero or negative ones, so the item
                // comes back as no hit.
                if (unitNet is not > 0) return null;
                var parts = PrzedmiarPriceComposer.TryComponents(unit, quotes.Lines);
                return new PrzedmiarAiHit(unitNet.Value, parts);
            };
        }
        // With CancellationToken.None, nothing in this method can stop the batch once it has
        // started.
        var report = await Cysator.Desktop.Tender.PrzedmiarBatchQuote.RunAsync(
            files, learned, null, 5, CancellationToken.None,
            rates.VatPercent, rates.KpPercent, rates.ZPercent, rates.KzPercent, askHit,
            PrzedmiarWindowsScan.ReadLinesAsync, dialogMode,
            secondVatFromPosition, secondVatPercent);
        // Saving only after a successful load keeps a failed load from overwriting the store. Disk
        // and permission errors are swallowed, so a failed save still returns the report.
        if (learnedLoaded)
        {
            try { LearnedQuoteStore.Save(learned); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return report;
    }

    private IDataTemplate CreateStoredGridExpandTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Both bindings resolve against the row's DataContext, and the button is hidden while
            // CanExpand is false.
            button.Bind(ContentControl.ContentProperty, new Binding("ExpandGlyph"));
            button.Bind(Visual.IsVisibleProperty, new Binding("CanExpand"));
            button.Click += OnStoredGridExpandClick;
            return button;
        });

    private static IDataTemplate CreateWrappedTextTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            // The tooltip repeats the text, so a cell cut off by the column width can still be
            // read in full.
            text.Bind(ToolTip.TipProperty, new Binding("Text"));
            return text;
        });
}
