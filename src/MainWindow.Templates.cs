/*
 * The parts of the window that Populate (the layout) calls: InitializeComponent, and the item
 * templates of the node sections, the active connections and the two domain lists. Each template
 * gets the window from the service provider, so that its rows reach the window's handlers.
 */
using System.ComponentModel.Design;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using XboardVpn.ViewModels;

namespace XboardVpn;

public partial class MainWindow
{
    /// <summary>
    /// Registers this window in a ServiceContainer, so each template builder's Window(services)
    /// lookup returns it. Populate must get this same container, or the cast yields null and
    /// subscribing the row handlers throws.
    /// </summary>
    private void InitializeComponent()
    {
        var services = new ServiceContainer();
        services.AddService(typeof(MainWindow), this);
        Populate(services, this);
    }

    private static class TemplateBuilders
    {
        private static readonly IBrush Blue = new SolidColorBrush(0xFF3D5AFE);
        private static readonly IBrush Green = new SolidColorBrush(0xFF2E8B57);
        private static readonly IBrush Grey = new SolidColorBrush(0xFF808080);

        /// <summary>
        /// Casts the registered service. If none was registered, this returns null, and using one
        /// of its handlers throws a null reference exception.
        /// </summary>
        private static MainWindow Window(IServiceProvider services) => (MainWindow)services.GetService(typeof(MainWindow))!;

        /// <summary>
        /// Builds a vertically centered TextBlock whose text is bound to path on the current data
        /// context. The size defaults to 14, and the theme's foreground is kept when none is given.
        /// </summary>
        private static TextBlock Text(string path, double size = 14, IBrush? foreground = null)
        {
            var text = new TextBlock { FontSize = size, VerticalAlignment = VerticalAlignment.Center };
            if (foreground != null) text.Foreground = foreground;
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>RegionSection: a header that folds the section, and its node rows.</summary>
        public static Control BuildRegionSection(IServiceProvider services)
        {
            // A transparent background, rather than none, makes the whole header hit-testable, so
            // a tap anywhere on it folds the section, not just a tap on its text.
            var header = new Border { Background = Brushes.Transparent, Padding = new Thickness(4, 10, 4, 4), Cursor = new Cursor(StandardCursorType.Hand) };
            header.Tapped += Window(services).OnToggleRegion;
            // The region name fills the star column, and the node count sits in the Auto column at
            // the right.
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var name = Text("Name", 13);
            name.FontWeight = FontWeight.SemiBold;
            headerGrid.Children.Add(name);
            var count = Text("CountText", 12, Grey);
            Grid.SetColumn(count, 1);
            headerGrid.Children.Add(count);
            header.Child = headerGrid;

            // Node rows are built from the same services, so their taps reach the same window. The
            // template ignores its arguments and relies only on bindings to the NodeRow data
            // context.
            var nodes = new ItemsControl { ItemTemplate = new FuncDataTemplate<NodeRow>((_, _) => BuildNodeRow(services)) };
            nodes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Nodes"));
            // Folding only hides the rows. Nodes keeps them, so a node's marks and latency survive
            // a fold.
            nodes.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
            return new StackPanel { Children = { header, nodes } };
        }

        /// <summary>NodeRow: tag, latency, and a mark on the current node; a tap selects it.</summary>
        public static Control BuildNodeRow(IServiceProvider services)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10),
                Margin = new Thickness(0, 2),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The current node gets a light blue fill and the other nodes white, driven by
            // NodeRow.IsCurrent.
            row.Bind(Border.BackgroundProperty, new Binding("IsCurrent")
            {
                Converter = new FuncValueConverter<bool, IBrush>(current => current ? new SolidColorBrush(0xFFE8ECFF) : Brushes.White),
            });
            row.Tapped += Window(services).OnSelectNode;
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            // Column 0 is Auto, so when the mark is hidden it takes no space and the tag moves
            // left.
            var mark = new TextBlock { Text = "✓ ", Foreground = Blue, VerticalAlignment = VerticalAlignment.Center };
            mark.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
            grid.Children.Add(mark);
            var tag = Text("Tag");
            Grid.SetColumn(tag, 1);
            grid.Children.Add(tag);
            // Empty until a URL test writes a value into NodeRow.Latency.
            var latency = Text("Latency", 12, Grey);
            Grid.SetColumn(latency, 2);
            grid.Children.Add(latency);
            row.Child = grid;
            return row;
        }

        /// <summary>ConnectionRow: host and route, blue when proxied, green when direct.</summary>
        public static Control BuildConnectionRow(IServiceProvider services)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
            // One converter binding is shared by host and route, so both texts of a row always
            // take the same color.
            var color = new Binding("IsProxy") { Converter = new FuncValueConverter<bool, IBrush>(proxied => proxied ? Blue : Green) };
            var host = Text("Host", 13);
            // Long host names are cut with an ellipsis, so the Auto route column keeps its full
            // width.
            host.TextTrimming = TextTrimming.CharacterEllipsis;
            host.Bind(TextBlock.ForegroundProperty, color);
            grid.Children.Add(host);
            var route = Text("Route", 12);
            route.Bind(TextBlock.ForegroundProperty, color);
            Grid.SetColumn(route, 1);
            grid.Children.Add(route);
            return grid;
        }

        /// <summary>A force-proxy domain with its remove button.</summary>
        public static Control BuildProxyRuleRow(IServiceProvider services) => RuleRow(Window(services).OnRemoveRule);

        /// <summary>A force-direct domain with its remove button.</summary>
        public static Control BuildDirectRuleRow(IServiceProvider services) => RuleRow(Window(services).OnRemoveDirectRule);

        /// <summary>
        /// Shared by both domain lists; the two differ only in the remove handler. Each row's data
        /// context is the domain string itself.
        /// </summary>
        private static Control RuleRow(EventHandler<RoutedEventArgs> onRemove)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2) };
            // The path "." binds to the whole data context, which in these lists is the domain
            // string.
            grid.Children.Add(Text("."));
            var remove = new Button { Content = "删除", Foreground = new SolidColorBrush(0xFFC62828), Background = Brushes.Transparent };
            // The button inherits the row's domain string as its DataContext, so the handler can
            // reach it through the sender.
            remove.Click += onRemove;
            Grid.SetColumn(remove, 1);
            grid.Children.Add(remove);
            return grid;
        }
    }
}
