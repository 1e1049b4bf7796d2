/*
 * Holds the app's colours as hex string constants and parses them into brushes once, during static
 * initialisation, for use from code-behind. Several brushes share one constant, for example Warn
 * backs both WarningBanner and DirtyCell, so changing a constant recolours every brush built from
 * it.
 */
using Avalonia.Media;

namespace Cysator.Desktop.Themes;

/// <summary>
/// Palette mirror for code-behind (XAML uses StaticResource).
/// </summary>
internal static class KtPalette
{
    public const string Navy = "#1F2A44";
    public const string Orange = "#E8641B";
    public const string Paper = "#F4F7FB";
    public const string Surface = "#FFFFFF";
    public const string Ink = "#1A1D24";
    public const string Mute = "#5C616B";
    public const string Line = "#C5D0DC";

    /// <summary>
    /// Row background colours; RowR, RowM and RowS back the ResourceLabor, ResourceMaterial and
    /// ResourceEquipment brushes below.
    /// </summary>
    public const string RowDzial = "#D7E4F2";
    public const string RowPozycja = "#FFFFFF";
    public const string RowPrzedmiar = "#EEF3F8";
    public const string RowR = "#F3E4C4";
    public const string RowM = "#D5EADF";
    public const string RowS = "#E8DFD4";
    public const string RowFallback = "#EEF2F6";

    public const string Warn = "#F8E7B0";
    public const string WarnStrong = "#E6B325";
    public const string Err = "#F6D2CE";
    public const string Ok = "#CDE8D8";
    public const string Stale = "#E4E9EF";

    /// <summary>
    /// Each brush is created once and the same instance is returned to every caller.
    /// </summary>
    public static readonly IBrush ErrorBanner = Brush.Parse(Err);
    public static readonly IBrush WarningBanner = Brush.Parse(Warn);
    public static readonly IBrush OkBanner = Brush.Parse(Ok);

    public static readonly IBrush ElementRow = Brush.Parse(RowDzial);
    public static readonly IBrush PositionRow = Brush.Parse(RowPozycja);
    public static readonly IBrush MeasurementRow = Brush.Parse(RowPrzedmiar);

    public static readonly IBrush ResourceLabor = Brush.Parse(RowR);
    public static readonly IBrush ResourceMaterial = Brush.Parse(RowM);
    public static readonly IBrush ResourceEquipment = Brush.Parse(RowS);
    public static readonly IBrush ResourceFallback = Brush.Parse(RowFallback);

    /// <summary>
    /// Text brushes reuse the base Ink and Mute colours, and the cell highlights reuse the status
    /// colours.
    /// </summary>
    public static readonly IBrush ParsedText = Brush.Parse(Ink);
    public static readonly IBrush UnparsedText = Brush.Parse(Mute);
    public static readonly IBrush DirtyCell = Brush.Parse(Warn);
    public static readonly IBrush DifferenceCell = Brush.Parse(WarnStrong);
    public static readonly IBrush StaleCell = Brush.Parse(Stale);
}
