/*
 * Builds Avalonia controls whose text and items bind by property name to whatever DataContext they
 * receive. Each named builder delegates to one of three helpers: right-aligned single-line text,
 * wrapping text, or a collapsed expander that lists diagnostics.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Cysator.Desktop.ImportViewer;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    // Right-aligned, single-line value cells.

    private static Control BuildCountCell() => BuildValueCell("Count");

    private static Control BuildAmountCell() => BuildValueCell("Amount");

    private static Control BuildTotalCell() => BuildValueCell("Total");

    private static Control BuildDifferenceCell() => BuildValueCell("Difference");

    private static Control BuildPercentCell() => BuildValueCell("Percent");

    // Wrapping text blocks.

    private static Control BuildSummaryText() => BuildWrappingText("Summary");

    private static Control BuildDetailsText() => BuildWrappingText("Details");

    private static Control BuildMessageText() => BuildWrappingText("Message");

    // Collapsible diagnostic lists.

    private static Control BuildFirstDiagnosticsExpander() => BuildDiagnosticsExpander();

    /// <summary>
    /// Each call builds a new expander tree, identical to the one from the first diagnostics
    /// builder.
    /// </summary>
    private static Control BuildSecondDiagnosticsExpander() => BuildDiagnosticsExpander();

    /// <summary>
    /// The ! indexer binds TextProperty to the given path, so a wrong property name is not caught
    /// at compile time.
    /// </summary>
    private static TextBlock BuildValueCell(string propertyName) => new()
    {
        [!TextBlock.TextProperty] = new Binding(propertyName),
        TextAlignment = TextAlignment.Right,
        TextWrapping = TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static TextBlock BuildWrappingText(string propertyName) => new()
    {
        [!TextBlock.TextProperty] = new Binding(propertyName),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The list is capped at 160 pixels, so long lists scroll inside the expander. Each item is
    /// wrapping text bound to Text on a DiagnosticDisplayRow.
    /// </summary>
    private static Expander BuildDiagnosticsExpander() => new()
    {
        [!Expander.HeaderProperty] = new Binding("Header"),
        IsExpanded = false,
        Margin = new Thickness(0, 0, 0, 4),
        Content = new ListBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
            MaxHeight = 160,
            ItemTemplate = new FuncDataTemplate<DiagnosticDisplayRow>(
                (_, _) => BuildWrappingText("Text")),
        },
    };
}
