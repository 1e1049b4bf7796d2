#pragma warning disable 1591

namespace Cysator.Desktop {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Immutable;
    using Avalonia.Platform;
    using Avalonia.Styling;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// MainWindow
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
    public partial class MainWindow : Window {

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        private partial class XamlClosure_3 {
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_15(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i216 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i216).BeginInit();
                Avalonia.Controls.TextBlock t216 = (Avalonia.Controls.TextBlock)i216;
                ctx.PushParent(t216);
                object o216 = i216;
                Avalonia.Controls.TextBlock w216 = t216;
                Avalonia.Controls.TextBlock x216 = t216;
                Avalonia.StyledProperty<string> y216 = Avalonia.Controls.TextBlock.TextProperty;
                var b502 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bbw(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p502 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d502 = b502.ProvideValue(p502);
                ctx.ProvideTargetProperty = default;
                x216.Bind(y216, d502);
                Avalonia.Controls.TextBlock t502 = w216;
                Avalonia.StyledProperty<Avalonia.Media.IBrush> u502 = Avalonia.Controls.TextBlock.BackgroundProperty;
                var e502 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bbs(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var q502 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.BackgroundProperty;
                Avalonia.Data.CompiledBinding p420 = e502.ProvideValue(q502);
                ctx.ProvideTargetProperty = default;
                t502.Bind(u502, p420);
                w216.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w216.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w216.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension h502 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bbu(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var r502 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.ToolTip.TipProperty;
                Avalonia.Data.CompiledBinding p503 = h502.ProvideValue(r502);
                ctx.ProvideTargetProperty = default;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.bjy(w216, p503);
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o216).EndInit();
                return i216;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_16(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i224 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i224).BeginInit();
                Avalonia.Controls.TextBlock t224 = (Avalonia.Controls.TextBlock)i224;
                ctx.PushParent(t224);
                object o224 = i224;
                Avalonia.Controls.TextBlock w224 = t224;
                Avalonia.Controls.TextBlock x224 = t224;
                Avalonia.StyledProperty<string> y224 = Avalonia.Controls.TextBlock.TextProperty;
                var b503 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bby(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p504 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d503 = b503.ProvideValue(p504);
                ctx.ProvideTargetProperty = default;
                x224.Bind(y224, d503);
                w224.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w224.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w224.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o224).EndInit();
                return i224;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_17(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i229 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i229).BeginInit();
                Avalonia.Controls.TextBlock t229 = (Avalonia.Controls.TextBlock)i229;
                ctx.PushParent(t229);
                object o229 = i229;
                Avalonia.Controls.TextBlock w229 = t229;
                Avalonia.Controls.TextBlock x229 = t229;
                Avalonia.StyledProperty<string> y229 = Avalonia.Controls.TextBlock.TextProperty;
                var b504 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bca(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p505 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d504 = b504.ProvideValue(p505);
                ctx.ProvideTargetProperty = default;
                x229.Bind(y229, d504);
                w229.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w229.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w229.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o229).EndInit();
                return i229;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_18(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i238 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i238).BeginInit();
                Avalonia.Controls.TextBlock t238 = (Avalonia.Controls.TextBlock)i238;
                ctx.PushParent(t238);
                object o238 = i238;
                Avalonia.Controls.TextBlock w238 = t238;
                Avalonia.Controls.TextBlock x238 = t238;
                Avalonia.StyledProperty<string> y238 = Avalonia.Controls.TextBlock.TextProperty;
                var b505 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcc(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p506 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d505 = b505.ProvideValue(p506);
                ctx.ProvideTargetProperty = default;
                x238.Bind(y238, d505);
                w238.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w238.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w238.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o238).EndInit();
                return i238;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_19(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i240 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i240).BeginInit();
                Avalonia.Controls.TextBlock t240 = (Avalonia.Controls.TextBlock)i240;
                ctx.PushParent(t240);
                object o240 = i240;
                Avalonia.Controls.TextBlock w240 = t240;
                Avalonia.Controls.TextBlock x240 = t240;
                Avalonia.StyledProperty<string> y240 = Avalonia.Controls.TextBlock.TextProperty;
                var b506 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bce(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p507 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d506 = b506.ProvideValue(p507);
                ctx.ProvideTargetProperty = default;
                x240.Bind(y240, d506);
                w240.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w240.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w240.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o240).EndInit();
                return i240;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_20(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i242 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i242).BeginInit();
                Avalonia.Controls.TextBlock t242 = (Avalonia.Controls.TextBlock)i242;
                ctx.PushParent(t242);
                object o242 = i242;
                Avalonia.Controls.TextBlock w242 = t242;
                Avalonia.Controls.TextBlock x242 = t242;
                Avalonia.StyledProperty<string> y242 = Avalonia.Controls.TextBlock.TextProperty;
                var b507 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcg(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p508 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d507 = b507.ProvideValue(p508);
                ctx.ProvideTargetProperty = default;
                x242.Bind(y242, d507);
                w242.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w242.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w242.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o242).EndInit();
                return i242;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_21(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i244 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i244).BeginInit();
                Avalonia.Controls.TextBlock t244 = (Avalonia.Controls.TextBlock)i244;
                ctx.PushParent(t244);
                object o244 = i244;
                Avalonia.Controls.TextBlock w244 = t244;
                Avalonia.Controls.TextBlock x244 = t244;
                Avalonia.StyledProperty<string> y244 = Avalonia.Controls.TextBlock.TextProperty;
                var b508 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bci(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.bag(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p509 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d508 = b508.ProvideValue(p509);
                ctx.ProvideTargetProperty = default;
                x244.Bind(y244, d508);
                w244.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w244.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w244.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o244).EndInit();
                return i244;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_22(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i248 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i248).BeginInit();
                Avalonia.Controls.TextBlock t248 = (Avalonia.Controls.TextBlock)i248;
                ctx.PushParent(t248);
                object o248 = i248;
                Avalonia.Controls.TextBlock w248 = t248;
                Avalonia.Controls.TextBlock x248 = t248;
                Avalonia.StyledProperty<string> y248 = Avalonia.Controls.TextBlock.TextProperty;
                var b509 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bco(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p510 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d509 = b509.ProvideValue(p510);
                ctx.ProvideTargetProperty = default;
                x248.Bind(y248, d509);
                w248.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w248.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o248).EndInit();
                return i248;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_23(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i250 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i250).BeginInit();
                Avalonia.Controls.TextBlock t250 = (Avalonia.Controls.TextBlock)i250;
                ctx.PushParent(t250);
                object o250 = i250;
                Avalonia.Controls.TextBlock w250 = t250;
                Avalonia.Controls.TextBlock x250 = t250;
                Avalonia.StyledProperty<string> y250 = Avalonia.Controls.TextBlock.TextProperty;
                var b510 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcq(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p511 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d510 = b510.ProvideValue(p511);
                ctx.ProvideTargetProperty = default;
                x250.Bind(y250, d510);
                w250.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension j510 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bcs(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var s510 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.ToolTip.TipProperty;
                Avalonia.Data.CompiledBinding p512 = j510.ProvideValue(s510);
                ctx.ProvideTargetProperty = default;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.bjy(w250, p512);
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o250).EndInit();
                return i250;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_24(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i295 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i295).BeginInit();
                Avalonia.Controls.TextBlock t295 = (Avalonia.Controls.TextBlock)i295;
                ctx.PushParent(t295);
                object o295 = i295;
                Avalonia.Controls.TextBlock w295 = t295;
                Avalonia.Controls.TextBlock x295 = t295;
                Avalonia.StyledProperty<string> y295 = Avalonia.Controls.TextBlock.TextProperty;
                var b511 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bcu(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p513 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d511 = b511.ProvideValue(p513);
                ctx.ProvideTargetProperty = default;
                x295.Bind(y295, d511);
                w295.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w295.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w295.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension k513 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(global::CompiledAvaloniaXaml.XamlIlHelpers.bcw(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var t513 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.ToolTip.TipProperty;
                Avalonia.Data.CompiledBinding p514 = k513.ProvideValue(t513);
                ctx.ProvideTargetProperty = default;
                global::CompiledAvaloniaXaml.XamlDynamicSetters.bjy(w295, p514);
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o295).EndInit();
                return i295;
            }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1501")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1822")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1506")]
        public static object Build_25(global::System.IServiceProvider p) { // <TextBlock>
                var ctx = CreateContext(p);
                ctx.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object i241 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)i241).BeginInit();
                Avalonia.Controls.TextBlock t241 = (Avalonia.Controls.TextBlock)i241;
                ctx.PushParent(t241);
                object o241 = i241;
                Avalonia.Controls.TextBlock w241 = t241;
                Avalonia.Controls.TextBlock x241 = t241;
                Avalonia.StyledProperty<string> y241 = Avalonia.Controls.TextBlock.TextProperty;
                var b512 = new Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bda(),
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                var p515 = ctx;
                ctx.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                Avalonia.Data.CompiledBinding d512 = b512.ProvideValue(p515);
                ctx.ProvideTargetProperty = default;
                x241.Bind(y241, d512);
                w241.TextAlignment = Avalonia.Media.TextAlignment.Right;
                w241.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
                w241.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)o241).EndInit();
                return i241;
            }
        }
    }
}
