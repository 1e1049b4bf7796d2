/*
 * Builds the cell templates for the value columns of the results grid, each a TextBlock whose
 * properties bind by path into the row. Four templates share one helper that binds under a named
 * cell object, and the margin cell adds a row-level tooltip. The deviation cell binds only its
 * text under its cell object and takes its background and tooltip from the row itself. Every
 * template ends in the same layout helper.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    // ── Value cells of the results grid ─────────────────────────────────────
    //
    // Right-aligned, vertically centred, non-wrapping text cells. A styled
    // cell takes its text, font style and foreground from the row's cell
    // object.
    private static readonly FuncDataTemplate<object> QuantityCellTemplate =
        new((_, _) => CreateStyledValueCell("QuantityCell"));

    private static readonly FuncDataTemplate<object> UnitPriceCellTemplate =
        new((_, _) => CreateStyledValueCell("UnitPriceCell"));

    private static readonly FuncDataTemplate<object> TotalPriceCellTemplate =
        new((_, _) => CreateStyledValueCell("TotalPriceCell"));

    private static readonly FuncDataTemplate<object> MarginCellTemplate =
        new((_, _) =>
        {
            var cell = CreateStyledValueCell("MarginCell");
            cell.Bind(ToolTip.TipProperty, new Binding("MarginToolTip"));
            return cell;
        });

    /// <summary>
    /// Deviation builds its TextBlock by hand because it binds no font style or foreground, and its
    /// background comes from the row's DeviationBackground.
    /// </summary>
    private static readonly FuncDataTemplate<object> DeviationCellTemplate =
        new((_, _) =>
        {
            var cell = new TextBlock();
            cell.Bind(TextBlock.TextProperty, new Binding("DeviationCell.Text"));
            cell.Bind(TextBlock.BackgroundProperty, new Binding("DeviationBackground"));
            ApplyValueCellLayout(cell);
            cell.Bind(ToolTip.TipProperty, new Binding("DeviationToolTip"));
            return cell;
        });

    /// <summary>
    /// For "QuantityCell" the paths become QuantityCell.Text, QuantityCell.FontStyle and
    /// QuantityCell.Foreground; as strings they are not checked at compile time.
    /// </summary>
    private static TextBlock CreateStyledValueCell(string cellPath)
    {
        var cell = new TextBlock();
        cell.Bind(TextBlock.TextProperty, new Binding(cellPath + ".Text"));
        cell.Bind(TextBlock.FontStyleProperty, new Binding(cellPath + ".FontStyle"));
        cell.Bind(TextBlock.ForegroundProperty, new Binding(cellPath + ".Foreground"));
        ApplyValueCellLayout(cell);
        return cell;
    }

    /// <summary>
    /// Layout is assigned, not bound, so row data never changes it.
    /// </summary>
    private static void ApplyValueCellLayout(TextBlock cell)
    {
        cell.TextAlignment = TextAlignment.Right;
        cell.TextWrapping = TextWrapping.NoWrap;
        cell.VerticalAlignment = VerticalAlignment.Center;
    }
}
