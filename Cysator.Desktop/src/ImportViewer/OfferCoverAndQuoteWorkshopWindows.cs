/*
 * Two Avalonia dialogs. The first collects title-page fields for an offer and closes with true for
 * save or false for cancel; the caller then reads Cover and Style. The second is a calculator
 * window. Its text boxes are parsed by Num into decimals and passed to static QuoteWorkshop
 * routines, and the results are written as plain text into _report. Two buttons instead open a
 * file picker, read the chosen file whole as text, and show what the IFC or DXF reader extracts
 * from it.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Cysator.Domain;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Okno danych strony tytułowej oferty: rodzaj wydruku bierze się z wybranego zestawu, puste pola są pomijane.</summary>
public sealed class OfferCoverWindow : Window {
    /// <summary>
    /// These boxes are read only through Cover and Style, so their text matters at the moment the
    /// caller reads those properties.
    /// </summary>
    private readonly TextBox _investment, _investor, _contractor, _cpv, _style;
    public OfferCoverWindow() {
        Title = "Strona tytułowa oferty";
        Width = 460; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;

        _investment = new TextBox { PlaceholderText = "nazwa" };
        _investor = new TextBox { PlaceholderText = "inwestor" };
        _contractor = new TextBox { PlaceholderText = "wykonawca" };
        _cpv = new TextBox { PlaceholderText = "np. 45.11" };
        // Prefilled so Style has text to parse even if the user never edits this box.
        _style = new TextBox { Text = "Pełny", PlaceholderText = "Pełny, Uproszczony albo Przedmiar" };
        var save = new Button { Content = "Zapisz PDF", MinWidth = 110 };
        var cancel = new Button { Content = "Anuluj", MinWidth = 90 };
        // The bool passed to Close becomes the dialog result, which tells the caller whether to
        // save.
        save.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel {
            Margin = new(16), Spacing = 6,
            Children = {
                new TextBlock { Text = "Rodzaj wydruku bierze się z wybranego zestawu. Puste pola pomijamy.", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = "Inwestycja" }, _investment,
                new TextBlock { Text = "Inwestor" }, _investor,
                new TextBlock { Text = "Wykonawca" }, _contractor,
                new TextBlock { Text = "CPV" }, _cpv,
                new TextBlock { Text = "Styl wydruku: Pełny, Uproszczony albo Przedmiar" }, _style,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, save } }
            }
        };
    }

    /// <summary>
    /// A new OfferCover is built from the boxes' current text on each read, so later edits are
    /// reflected.
    /// </summary>
    public OfferCover Cover => new(_investment.Text, _investor.Text, _contractor.Text, _cpv.Text);
    public PrintStyle Style => PrintStyle.Parse(_style.Text);
}

/// <summary>Warsztat kosztorysu: porównuje warianty A i B, liczy wykonanie, harmonogram, wykop, odpad i cykl życia oraz czyta ilości z IFC i DXF.</summary>
public sealed class QuoteWorkshopWindow : Window {
    /// <summary>
    /// The defaults let the first click on Policz produce a full report; the comma in the depth
    /// default relies on Num accepting commas.
    /// </summary>
    private readonly TextBox _a = new() { Text = "100", Width = 80 };
    private readonly TextBox _b = new() { Text = "80", Width = 80 };
    private readonly TextBox _done = new() { Text = "40", Width = 80 };
    private readonly TextBox _hours = new() { Text = "8", Width = 80 };
    private readonly TextBox _length = new() { Text = "10", Width = 70 };
    private readonly TextBox _width = new() { Text = "2", Width = 70 };
    private readonly TextBox _depth = new() { Text = "1,5", Width = 70 };
    private readonly TextBox _waste = new() { Text = "5", Width = 70 };
    private readonly TextBox _years = new() { Text = "20", Width = 70 };
    private readonly TextBlock _report = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    public QuoteWorkshopWindow() {
        Title = "Warsztat kosztorysu"; Width = 560; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var run = new Button { Content = "Policz" };
        var ifc = new Button { Content = "Otwórz IFC…" };
        var dxf = new Button { Content = "Otwórz DXF…" };
        var close = new Button { Content = "Zamknij" };
        // Each calculation replaces the whole report, and so do the file readers below.
        run.Click += (_, _) => { _report.Text = BuildReport(); };
        // The async handler writes the report only after the picker and file read finish.
        ifc.Click += async (_, _) => _report.Text = await ReadTakeoff("IFC", ["*.ifc"]);
        dxf.Click += async (_, _) => _report.Text = await ReadDrawing();
        close.Click += (_, _) => Close();
        Content = new ScrollViewer { Content = new StackPanel { Margin = new(16), Spacing = 6, Children = {
            new TextBlock { Text = "Wariant A i B, procent wykonania, godziny, wykop L×B×H, odpad %, lata cyklu życia." },
            Row("Wariant A netto", _a, "Wariant B netto", _b),
            Row("% wykonania", _done, "Godziny", _hours),
            Row("Długość", _length, "Szerokość", _width),
            Row("Głębokość", _depth, "Odpad %", _waste),
            Row("Lata", _years, "", new TextBlock()),
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { run, ifc, dxf, close } },
            _report
        } } };
    }

    /// <summary>
    /// Every input passes through Num, so an unparsable field counts as 0 instead of throwing. With
    /// the defaults, a is 100 and b is 80, and both feed the comparison, waste and life-cycle
    /// figures.
    /// </summary>
    private string BuildReport() {
        decimal a = Num(_a.Text), b = Num(_b.Text);
        var variants = QuoteWorkshop.Variants(a, b);
        var compare = QuoteWorkshop.Compare(a, b);
        // Settles a single line item of quantity 1 priced at variant A, using the entered percent
        // done, and reads back only its first result.
        var settled = QuoteWorkshop.Settle([("pozycja", 1m, a, Num(_done.Text))]);
        var schedule = QuoteWorkshop.Schedule([("robota", Num(_hours.Text))]);
        decimal volume = QuoteWorkshop.ExcavationVolume(Num(_length.Text), Num(_width.Text), Num(_depth.Text));
        decimal waste = QuoteWorkshop.WasteValue(a, Num(_waste.Text));
        // The cast truncates the years, so 20,7 becomes 20; the last argument is passed as zero.
        decimal life = QuoteWorkshop.LifeCycle(a, b, (int)Num(_years.Text), 0m);
        // The trail starts empty, so the report shows the single entry recorded here.
        var trail = QuoteWorkshop.RememberChange([], "policzono warsztat");
        var sb = new System.Text.StringBuilder();
        // Only the first two variants are printed, by index.
        sb.Append(variants[0].Name).Append(' ').Append(variants[0].Netto).Append("  ");
        sb.Append(variants[1].Name).Append(' ').Append(variants[1].Netto).AppendLine();
        // Builds one group per variant, each holding one line of quantity 1 at that variant's net
        // price, and reports the combined total and line count.
        var plan = QuoteWorkshop.Compose([("A", [new PrzedmiarBillLine("wariant", "kpl", 1m, a)]), ("B", [new PrzedmiarBillLine("wariant", "kpl", 1m, b)])]);
        sb.Append("Różnica ").Append(compare.Difference).Append("  stosunek ").Append(compare.Ratio).AppendLine();
        sb.Append("Złożony ").Append(plan.Total).Append("  pozycji ").Append(plan.Lines.Count).AppendLine();
        sb.Append("Rozliczenie ").Append(settled[0].DoneValue).AppendLine();
        sb.Append("Harmonogram ").Append(schedule[0].StartHour).Append('-').Append(schedule[0].EndHour).AppendLine();
        sb.Append("Wykop m3 ").Append(volume).AppendLine();
        sb.Append("Odpad ").Append(waste).AppendLine();
        sb.Append("Cykl życia ").Append(life).AppendLine();
        sb.Append(trail[0]);
        return sb.ToString();
    }

    /// <summary>
    /// The title doubles as the picker title and the filter name. Only the first chosen file is
    /// read, and it is read entirely into one string. Each extracted item is shown on its own line
    /// as kind, name and value.
    /// </summary>
    private async Task<string> ReadTakeoff(string title, string[] patterns) {
        var files = await StorageProvider.OpenFilePickerAsync(new() { Title = title, AllowMultiple = false, FileTypeFilter = [new(title) { Patterns = patterns }] });
        if (files.Count == 0) return "Nie wybrano pliku.";
        // The stream is disposed after the reader that wraps it, at the end of the method.
        await using var stream = await files[0].OpenReadAsync();
        using var reader = new StreamReader(stream);
        var items = QuoteWorkshop.ReadIfc(await reader.ReadToEndAsync());
        return items.Count == 0 ? "W IFC nie ma IFCQUANTITYAREA, VOLUME ani LENGTH." : string.Join('\n', items.Select(i => i.Kind + " " + i.Name + " " + i.Value));
    }

    /// <summary>
    /// Follows the same pick-and-read pattern as ReadTakeoff but reports one total line length.
    /// </summary>
    private async Task<string> ReadDrawing() {
        var files = await StorageProvider.OpenFilePickerAsync(new() { Title = "DXF", AllowMultiple = false, FileTypeFilter = [new("DXF") { Patterns = ["*.dxf"] }] });
        if (files.Count == 0) return "Nie wybrano pliku.";
        await using var stream = await files[0].OpenReadAsync();
        using var reader = new StreamReader(stream);
        return "Długość linii DXF: " + QuoteWorkshop.DxfLineLength(await reader.ReadToEndAsync());
    }

    /// <summary>
    /// Trims the text, turns commas into dots, then parses with the invariant culture, so 1,5
    /// becomes 1.5. Because a comma always becomes a decimal point, 1,000 parses as 1. Null or
    /// invalid text yields 0.
    /// </summary>
    private static decimal Num(string text) => decimal.TryParse(text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0m;
    /// <summary>
    /// The fixed label widths of 120 and 110 keep the two columns aligned across all rows.
    /// </summary>
    private static StackPanel Row(string leftLabel, Control left, string rightLabel, Control right) =>
        new() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = leftLabel, Width = 120, VerticalAlignment = VerticalAlignment.Center }, left, new TextBlock { Text = rightLabel, Width = 110, VerticalAlignment = VerticalAlignment.Center }, right } };
}
