/*
 * Builds two cell templates for MainWindow, one for a name and one for a unit, each returned as a
 * Panel that holds a TextBlock and a TextBox showing the same bound value. Every binding in both
 * cells is made by CreateCellBinding, so it reads from the cell's data context and needs property
 * change notifications to update. The TextBox text bindings are one-way, so typed text reaches the
 * data only through the window's OnGridFieldLostFocus and OnGridFieldKeyDown handlers, which both
 * boxes share and which differ only by the box's Tag. Warning 1591, for missing XML documentation
 * on public members, is off for this file.
 */
#pragma warning disable 1591

namespace Cysator.Desktop {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : global::Avalonia.Controls.Window {
        
        private partial class XamlClosure_3 {
            
            /// <summary>
            /// The serviceProvider must resolve to a context whose root object is the MainWindow;
            /// that instance is used only to attach its handler methods.
            /// </summary>
            public static object Build_3(global::System.IServiceProvider serviceProvider) {
                MainWindow window = CreateContext(serviceProvider).RootObject;
                Panel panel = new Panel();
                // The margin comes from the data item rather than a constant, so spacing can
                // differ per row.
                panel.Bind(Layoutable.MarginProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.CellMarginInfo()));

                TextBlock nameText = new TextBlock();
                panel.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.NameInfo()));
                // The TextBlock and the TextBox take visibility from two different properties, and
                // because a Panel overlays its children, both draw in the same space whenever both
                // are true.
                nameText.Bind(Visual.IsVisibleProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.DisplayVisibleInfo()));
                nameText.TextWrapping = TextWrapping.Wrap;
                nameText.VerticalAlignment = VerticalAlignment.Center;
                nameText.Bind(ToolTip.TipProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.NameToolTipInfo()));

                TextBox nameBox = new TextBox();
                panel.Children.Add(nameBox);
                // A separate binding instance is created here because its Mode is changed, and the
                // other bindings are left at their default mode.
                CompiledBindingExtension nameBinding = CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.NameInfo());
                // With OneWay, edits in the box never write back to the name property, and a later
                // change to that property replaces whatever was typed.
                nameBinding.Mode = BindingMode.OneWay;
                nameBox.Bind(TextBox.TextProperty, nameBinding);
                nameBox.Bind(Visual.IsVisibleProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.EditorVisibleInfo()));
                // With AcceptsReturn false, Enter inserts no line break and the box stays
                // single-line.
                nameBox.AcceptsReturn = false;
                nameBox.Bind(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.NameBackgroundInfo()));
                nameBox.Bind(ToolTip.TipProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.NameToolTipInfo()));
                nameBox.Tag = "name";
                // The final false means the handler is skipped once an earlier handler has marked
                // the event handled.
                nameBox.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(window.OnGridFieldLostFocus), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                nameBox.AddHandler<KeyEventArgs>(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(window.OnGridFieldKeyDown), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                nameBox.VerticalAlignment = VerticalAlignment.Center;
                // A zero border lets the editor sit flush inside the cell.
                nameBox.BorderThickness = new Thickness(0D, 0D, 0D, 0D);
                return panel;
            }

            /// <summary>
            /// Same layout as Build_3 for the unit field, but with no margin binding and with the
            /// display text kept to one line.
            /// </summary>
            public static object Build_4(global::System.IServiceProvider serviceProvider) {
                MainWindow window = CreateContext(serviceProvider).RootObject;
                Panel panel = new Panel();

                TextBlock unitText = new TextBlock();
                panel.Children.Add(unitText);
                unitText.Bind(TextBlock.TextProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.UnitInfo()));
                unitText.Bind(Visual.IsVisibleProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.DisplayVisibleInfo()));
                unitText.TextWrapping = TextWrapping.NoWrap;
                unitText.VerticalAlignment = VerticalAlignment.Center;
                unitText.Bind(ToolTip.TipProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.UnitToolTipInfo()));

                TextBox unitBox = new TextBox();
                panel.Children.Add(unitBox);
                CompiledBindingExtension unitBinding = CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.UnitInfo());
                unitBinding.Mode = BindingMode.OneWay;
                unitBox.Bind(TextBox.TextProperty, unitBinding);
                unitBox.Bind(Visual.IsVisibleProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.EditorVisibleInfo()));
                unitBox.AcceptsReturn = false;
                unitBox.Bind(global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.UnitBackgroundInfo()));
                unitBox.Bind(ToolTip.TipProperty, CreateCellBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.UnitToolTipInfo()));
                // The Tag "unit" is the only value set on this box that differs from the name box
                // besides its bindings.
                unitBox.Tag = "unit";
                unitBox.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(window.OnGridFieldLostFocus), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                unitBox.AddHandler<KeyEventArgs>(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(window.OnGridFieldKeyDown), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                unitBox.VerticalAlignment = VerticalAlignment.Center;
                unitBox.BorderThickness = new Thickness(0D, 0D, 0D, 0D);
                return panel;
            }

            /// <summary>
            /// Builds a one-step compiled path to the given property, reading it through an
            /// INotifyPropertyChanged accessor that holds the source weakly.
            /// </summary>
            private static CompiledBindingExtension CreateCellBinding(IPropertyInfo property) {
                return new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(property, new Func<WeakReference<object>, IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(PropertyInfoAccessorFactory.CreateInpcPropertyAccessor))
                    .Build());
            }
        }
    }
}
