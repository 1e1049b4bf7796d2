/*
 * Searches public offers for one cost-estimate position through PublicOfferSearch, wraps each
 * returned line in a bindable row, and lets the user toggle rows before applying them. Applying
 * stores the chosen lines and a middle material price in public properties, which the caller can
 * read once the window closes. A search runs only when CanSearch accepts the server call. Apply
 * becomes enabled only when the window was opened with canApply and the search returned at least
 * one line.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

public sealed class RmsDraftRow : INotifyPropertyChanged
{
    public RmsDraftRow(RmsDraftLine line)
    {
        Line = line;
        // The display text is built once here, so later changes to the line are not reflected. The
        // price is formatted to two decimals using the current culture.
        Text = line.Kind + "  " + line.Name + "  " + line.UnitPriceNet.ToString("0.00") + " zł/" + line.Unit + "  " + line.SourceTitle + "  " + line.SourceUrl;
    }

    public RmsDraftLine Line { get; }

    public string Text { get; }

    public bool Chosen { get; private set; }

    public string ButtonText => Chosen ? "Wybrano" : "Wstawić?";

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// ButtonText is computed from Chosen, so it needs its own change notification or the bound
    /// button label would not update.
    /// </summary>
    public void Toggle()
    {
        Chosen = !Chosen;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ButtonText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Chosen)));
    }
}

public partial class RmsDraftWindow : Window
{
    private readonly string  _positionName;
    private readonly string  _unit;
    private readonly bool _canApply;
    private readonly  PublicOfferSearch.ServerCall?  _server;
    /// <summary>
    /// This placeholder note is shown until the first search replaces the draft.
    /// </summary>
    private RmsPriceDraft _draft = RmsPriceDraft.Empty("Szukanie idzie przez serwer KT. Klucz nie jest w programie. Wybierz Szukaj.");
    private RmsDraftRow[] _rows = System.Array.Empty<RmsDraftRow>();

    public IReadOnlyList<RmsDraftLine> ChosenLines { get;  private set; } = System.Array.Empty<RmsDraftLine>();
    public decimal? MaterialPriceToApply { get;  private set; }

    /// <summary>
    /// Passes empty name and unit and canApply false, so the Apply button can never become enabled
    /// from this constructor.
    /// </summary>
    public RmsDraftWindow()  : this(string.Empty, string.Empty, false)
    {
    }
    public RmsDraftWindow(string positionName, string unit, bool canApply,  PublicOfferSearch.ServerCall? server = null)
    {
        InitializeComponent();
        _positionName = positionName;
        _unit = unit;
        _canApply = canApply;
        _server = server;
        NoteText.Text = _positionName + " · " + _draft.Note+ " Szkic. Do kosztorysu wchodzi tylko to, co zaznaczysz. Nakłady nie pochodzą z katalogu wydawcy.";
    }

    /// <summary>
    /// The search button stays disabled while a search runs so searches cannot overlap. Every
    /// exception is caught and shown in the note, because an exception escaping an async void
    /// handler would not reach the caller.
    /// </summary>
    private async void OnSearchClick(object sender, RoutedEventArgs e)
    {
        if (! PublicOfferSearch.CanSearch(_server)) { NoteText.Text = "Zaloguj się na licencję KT. Wyszukiwanie cen jest na serwerze."; return; }
        SearchButton.IsEnabled = false;
        NoteText.Text = "Szukam publicznych ofert…";
        try
        {
            using  HttpClient http = new HttpClient
            {
                Timeout = System.TimeSpan.FromSeconds(60),
            };
            // No kind is requested and the search cannot be cancelled, so it is bounded only by
            // the 60-second client timeout.
            _draft = await  PublicOfferSearch.SearchAsync(http, _positionName, _unit,  null,  System.Threading.CancellationToken.None, _server);
            _rows = _draft.Lines.Select(line => new RmsDraftRow(line)).ToArray();
            LinesList.ItemsSource = _rows;
            // The rejected count is appended only when it is above zero.
            NoteText.Text = _draft.Note + (_draft.Rejected > 0 ? " Odrzucone linie: " + _draft.Rejected + "." : "")  + " Zaznacz linie i wstaw. To szkic, nie katalog wydawcy.";
            ApplyButton.IsEnabled = _canApply && _rows.Length > 0;
        }
        catch (System.Exception ex)
        {
            NoteText.Text = "Nie udało się wyszukać: " + ex.Message;
        }
        finally
        {
            SearchButton.IsEnabled = true;
        }
    }

    private void OnChooseClick(object sender, RoutedEventArgs e)
    {
        // The row is taken from the clicked button's DataContext. Clicks whose context is not a
        // row are ignored.
        if (sender is not Button { DataContext: RmsDraftRow row })
        {
            return;
        }

        row.Toggle();
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // If nothing is chosen, the window stays open and ChosenLines keeps its previous value.
        RmsDraftLine[] selected = _rows.Where(row => row.Chosen).Select(row => row.Line).ToArray();
        if (selected.Length == 0)
        {
            NoteText.Text = "Zaznacz co najmniej jedną linię przyciskiem Wstawić?.";
            return;
        }

        ChosenLines = selected;
        // Material prices are sorted so that the middle element can be picked. For example, [10,
        // 3, 8, 5] sorts to [3, 5, 8, 10], and index 4/2 = 2 gives 8; with an even count this is
        // the upper of the two middle values.
        decimal[] materials = selected.Where(line => line.Kind == RmsDraftKind.Material).Select(line => line.UnitPriceNet).Order().ToArray();
        if (materials.Length > 0)
        {
            // When no material line is chosen, MaterialPriceToApply stays null.
            MaterialPriceToApply = materials[materials.Length / 2];
        }

        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
