/*
 * Builds the controls for a grid's quantity and amount cells, binding each to properties of the
 * row's data context by path name. The quantity cell stacks a read-only text block and an editable
 * text box in one panel, and two bound flags decide which one shows. Edits in the box go to the
 * owning window's lost-focus and key-down handlers. The amount cell only displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    private partial class GridCellTemplates
    {
        public static Control BuildQuantityCell(MainWindow owner)
        {
            // A Panel lays its children over each other, so the text block and text box share the
            // same cell area.
            var panel = new Panel();

            var display = new TextBlock();
            panel.Children.Add(display);
            display.Bind(TextBlock.TextProperty, new Binding("QuantityCell.Text"));
            // Visibility comes from two separate flags, so the row must keep IsQuantityReadOnly
            // and IsQuantityEditable opposite for just one child to appear.
            display.Bind(Visual.IsVisibleProperty, new Binding("IsQuantityReadOnly"));
            display.Bind(TextBlock.FontStyleProperty, new Binding("QuantityCell.FontStyle"));
            display.Bind(TextBlock.ForegroundProperty, new Binding("QuantityCell.Foreground"));
            display.TextAlignment = TextAlignment.Right;
            display.TextWrapping = TextWrapping.NoWrap;
            display.VerticalAlignment = VerticalAlignment.Center;
            display.Bind(ToolTip.TipProperty, new Binding("QuantityToolTip"));

            var editor = new TextBox();
            panel.Children.Add(editor);
            // OneWay means typed text is not written back to QuantityText through this binding; it
            // changes only if the source changes.
            editor.Bind(TextBox.TextProperty, new Binding("QuantityText") { Mode = BindingMode.OneWay });
            editor.Bind(Visual.IsVisibleProperty, new Binding("IsQuantityEditable"));
            editor.AcceptsReturn = false;
            editor.Bind(TextBox.BackgroundProperty, new Binding("QuantityBackground"));
            editor.Bind(TextBox.ForegroundProperty, new Binding("QuantityCell.Foreground"));
            editor.Bind(TextBox.FontStyleProperty, new Binding("QuantityCell.FontStyle"));
            editor.TextAlignment = TextAlignment.Right;
            editor.Bind(ToolTip.TipProperty, new Binding("QuantityToolTip"));
            editor.Tag = "quantity";
            // Direct plus Bubble makes the handler run for events raised on the box itself and for
            // events bubbling up from its inner parts.
            editor.AddHandler(InputElement.LostFocusEvent, owner.OnGridFieldLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            editor.AddHandler(InputElement.KeyDownEvent, owner.OnGridFieldKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            editor.VerticalAlignment = VerticalAlignment.Center;
            editor.BorderThickness = new Thickness(0, 0, 0, 0);

            return panel;
        }

        public static Control BuildAmountCell(MainWindow owner)
        {
            // A bare text block with no editor, so amounts cannot be typed into this cell.
            var display = new TextBlock();
            display.Bind(TextBlock.TextProperty, new Binding("AmountCell.Text"));
            display.Bind(TextBlock.FontStyleProperty, new Binding("AmountCell.FontStyle"));
            display.Bind(TextBlock.ForegroundProperty, new Binding("AmountCell.Foreground"));
            display.TextAlignment = TextAlignment.Right;
            display.TextWrapping = TextWrapping.NoWrap;
            display.VerticalAlignment = VerticalAlignment.Center;
            display.Bind(ToolTip.TipProperty, new Binding("AmountToolTip"));

            return display;
        }
    }
}
