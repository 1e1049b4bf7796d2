/*
 * Builds the Avalonia cell templates for the price columns of the main window's grid. The unit
 * price cell places a read-only text block and an editable text box in one Panel, and each is
 * shown by its own bound flag. The total and total-with-VAT cells are read-only text only. Every
 * text block binds Text, FontStyle and Foreground under one property path prefix.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    private IDataTemplate CreateUnitPriceCellTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var display = CreatePriceText("UnitPrice");
            display.Bind(Visual.IsVisibleProperty, new Binding("IsUnitPriceReadOnly"));
            display.Bind(ToolTip.TipProperty, new Binding("UnitPrice.Text"));

            var editor = new TextBox
            {
                AcceptsReturn = false,
                TextAlignment = TextAlignment.Right,
                Tag = "unitprice",
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0),
            };
            // OneWay mode means typed text is not written back to UnitPriceInput through this
            // binding; the window's lost-focus and key-down handlers receive the edits instead.
            editor.Bind(TextBox.TextProperty, new Binding("UnitPriceInput") { Mode = BindingMode.OneWay });
            editor.Bind(Visual.IsVisibleProperty, new Binding("IsUnitPriceEditable"));
            editor.Bind(TemplatedControl.BackgroundProperty, new Binding("UnitPriceBackground"));
            editor.Bind(TemplatedControl.ForegroundProperty, new Binding("UnitPrice.Foreground"));
            editor.Bind(TemplatedControl.FontStyleProperty, new Binding("UnitPrice.FontStyle"));
            editor.Bind(ToolTip.TipProperty, new Binding("UnitPriceToolTip"));
            editor.LostFocus += OnGridFieldLostFocus;
            editor.KeyDown += OnGridFieldKeyDown;

            // Panel stacks both children in the same spot, so the two visibility bindings decide
            // which one is seen.
            return new Panel { Children = { display, editor } };
        });

    private static IDataTemplate CreateTotalPriceCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreatePriceText("TotalPrice"));

    private static IDataTemplate CreateTotalPriceWithVatCellTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreatePriceText("TotalPriceWithVat"));

    /// <summary>
    /// cellPath names a cell object on the row. For example, "TotalPrice" binds to TotalPrice.Text,
    /// TotalPrice.FontStyle and TotalPrice.Foreground.
    /// </summary>
    private static TextBlock CreatePriceText(string cellPath)
    {
        var text = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Bind(TextBlock.TextProperty, new Binding($"{cellPath}.Text"));
        text.Bind(TextBlock.FontStyleProperty, new Binding($"{cellPath}.FontStyle"));
        text.Bind(TextBlock.ForegroundProperty, new Binding($"{cellPath}.Foreground"));
        return text;
    }
}
