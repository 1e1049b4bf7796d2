namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Minimalne szerokości kolumn grida wyceny zapisanej.
/// </summary>
public static class StoredPreviewGridLayout
{
    // Przykładowe łańcuchy do pomiaru szerokości kolumn.
    public const string MoneySample = "11 587,52";
    /// <summary>
    /// A three-level number, such as 1.1.10, which is used to size the Lp column.
    /// </summary>
    public const string LpSample = "1.1.10";

    /// <summary>
    /// Pairs with MoneySample, so a longer amount format needs both values raised.
    /// </summary>
    public const double MoneyMinWidth = 112;
    public const double LpMinWidth = 76;
    public const double UnitMinWidth = 72;
    public const double FileIdMinWidth = 48;
    public const double ExpandMinWidth = 28;
    public const double BasisMinWidth = 140;
    public const double DescriptionMinWidth = 160;
    /// <summary>
    /// Caps the description column so long texts wrap instead of widening the grid.
    /// </summary>
    public const double DescriptionMaxWidth = 480;
    public const double OverheadRateMinWidth = 100;
    public const double OverheadBasisMinWidth = 112;

    /// <summary>
    /// Extra width added for the window frame on top of the column widths.
    /// </summary>
    public const double WindowChromeWidth = 24;

    /// <summary>Stała szerokość kolumn L1.</summary>
    public const double FixedL1ColumnsWidth = 1332;
}
