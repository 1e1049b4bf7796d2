/*
 * Dialog that collects a VAT percent, the Kp, Z and Kz rates, a calculation mode and an optional
 * second VAT that applies from a given position. The constructor prefills Kp, Z and Kz from
 * WmWroclaw2026, and fills VAT from the rate found in the text when there is one. Otherwise
 * OnOpened asks the AI callback once and writes its answer unless the user has already typed. The
 * _filling flag marks writes made by code, so OnRateChanged sets _edited only for real typing.
 * Accept validates every field, builds Choice and closes with true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cysator.Desktop.ImportViewer;
using Cysator.Calculation;
using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

public partial class QuoteVatWindow : Window
{
    /// <summary>
    /// Optional rate lookup; when null, OnOpened skips the AI step.
    /// </summary>
    private readonly Func<CancellationToken, Task<decimal?>>? _askAi;
    /// <summary>
    /// Cancelled when the window closes, which stops a pending lookup.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// True only while code writes a text box, so those writes don't count as user edits.
    /// </summary>
    private bool _filling;
    private bool _edited;

    public QuoteVatWindow() : this(null, null) { }
    /// <summary>
    /// Stays null until Accept succeeds.
    /// </summary>
    public decimal? Rate => Choice?.VatPercent;
    public PrzedmiarQuoteRates? Choice { get; private set; }
    public decimal? SecondVatPercent { get; private set; }
    public int? SecondVatFromPosition { get; private set; }
    public QuoteCalcMode Mode { get; private set; } = QuoteCalcMode.Detailed;

    // The rate from the text comes first and fills the box.
    // Otherwise AI looks for it in the SWZ; the suggestion may still be edited.
    public QuoteVatWindow(decimal? fromText,
        Func<CancellationToken, Task<decimal?>>? askAi)
    {
        InitializeComponent();
        _askAi = askAi;
        var baseRates = PrzedmiarQuoteRates.WmWroclaw2026;
        // Raised before the boxes are written, so any TextChanged they trigger is ignored by
        // OnRateChanged.
        _filling = true;
        KpBox.Text = ObservedMarkupReader.Format(baseRates.KpPercent);
        ZBox.Text = ObservedMarkupReader.Format(baseRates.ZPercent);
        KzBox.Text = ObservedMarkupReader.Format(baseRates.KzPercent);
        if (fromText is decimal textVat)
        {
            RateBox.Text = ObservedMarkupReader.Format(textVat);
            _filling = false;
            StatusText.Text = "Stawka jest w tekście PDF. Popraw ją, jeśli to nie ta.";
        }
        else
        {
            _filling = false;
            StatusText.Text = askAi is null
                ? "W tekście nie ma stawki. Wpisz ją z SWZ."
                : "W tekście nie ma stawki. AI szuka jej w SWZ. Możesz wpisać swoją albo poprawić podpowiedź.";
        }
        NoteText.Text =
            "Nic nie jest wpisane na sztywno. Puste pole nie uruchamia wyceny.";
        Opened += OnOpened;
        Closed += (_, _) => _cancel.Cancel();
    }

    private async void OnOpened(object? sender, System.EventArgs e)
    {
        // No lookup when the box already holds a rate.
        if (!string.IsNullOrWhiteSpace(RateBox.Text) || _askAi is null) return;
        try
        {
            var found = await _askAi(_cancel.Token);
            // A user edit made while waiting wins over the suggestion, and the status is left
            // alone once the user has typed.
            if (_edited || found is not decimal suggested)
            {
                if (!_edited && found is null)
                    StatusText.Text = "AI nie znalazło stawki w SWZ. Wpisz ją.";
                return;
            }
            // Guards against the callback returning normally after the window has closed.
            if (_cancel.IsCancellationRequested)
                return;
            _filling = true;
            RateBox.Text = ObservedMarkupReader.Format(suggested);
            _filling = false;
            StatusText.Text =
                $"AI podpowiedziało {ObservedMarkupReader.Format(suggested)}%. Możesz poprawić.";
        }
        catch (OperationCanceledException) { }
        catch (System.Exception)
        {
            // Any other failure only updates the status, and only if the user hasn't typed.
            if (!_edited)
                StatusText.Text = "AI nie odpowiedziało. Wpisz stawkę z SWZ.";
        }
    }

    private void OnRateChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_filling) _edited = true;
    }

    private void OnAcceptClick(object? sender, RoutedEventArgs e)
    {
        // Each rate must parse, be non-null and be non-negative, so zero passes. The first failing
        // field stops the check.
        if (!SessionCalculationPresenter.TryReadRate(RateBox.Text, "VAT", out var vat,
            out _) || vat is null || vat < 0
            || !SessionCalculationPresenter.TryReadRate(KpBox.Text, "Kp",
                out var kp, out _) || kp is null || kp < 0
            || !SessionCalculationPresenter.TryReadRate(ZBox.Text, "Z",
                out var z, out _) || z is null || z < 0
            || !SessionCalculationPresenter.TryReadRate(KzBox.Text, "Kz",
                out var kz, out _) || kz is null || kz < 0)
        {
            StatusText.Text = "Wpisz VAT, Kp, Z i Kz. Kz może być 0.";
            return;
        }
        var baseRates = PrzedmiarQuoteRates.WmWroclaw2026;
        // The with-expression changes only these four rates, and the null checks above make .Value
        // valid.
        Choice = baseRates with { VatPercent = vat, KpPercent = kp!.Value,
            ZPercent = z!.Value, KzPercent = kz!.Value };
        // Trimmed and case-insensitive. Any other text, including empty, gives Detailed.
        Mode = (ModeBox.Text ?? "").Trim().ToLowerInvariant() switch
        {
            "uproszczona" => QuoteCalcMode.Uproszczony,
            "mieszana" => QuoteCalcMode.Mixed,
            _ => QuoteCalcMode.Detailed,
        };
        // All or nothing: text in either box requires both. For example, "8" and "5" mean 8% from
        // position 5, while a position of 1 is rejected.
        if (!string.IsNullOrWhiteSpace(Vat2Box.Text)
            || !string.IsNullOrWhiteSpace(Vat2FromBox.Text))
        {
            if (!SessionCalculationPresenter.TryReadRate(Vat2Box.Text, "VAT2",
                    out var vat2, out _) || vat2 is null || vat2 < 0 || !int.TryParse(Vat2FromBox.Text,
                    out int from) || from < 2)
            {
                StatusText.Text =
                    "Drugi VAT: wpisz procent i numer pozycji od 2, albo zostaw oba puste.";
                return;
            }
            SecondVatPercent = vat2;
            SecondVatFromPosition = from;
        }
        // The true result reaches a ShowDialog caller.
        Close(true);
    }
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
