/*
 * Builds MainWindow's whole visual tree in code. It sets the window's look, adds window-wide
 * styles for buttons and text boxes, and lays a login view and a main view in the same root grid
 * cell. Two hidden overlay dialogs are added last, so they draw on top of both views. Every
 * dynamic value comes from string bindings with no explicit source, so each resolves against the
 * DataContext the window provides; Populate never sets one. Clicks go to handlers on the window,
 * lists build their rows through TemplateBuilders using the captured service provider, and
 * controls that handlers must find by name are registered in one NameScope, which is attached and
 * completed only after the tree is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using XboardVpn.ViewModels;

namespace XboardVpn
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so every instance member it touches is reached through the passed window. It
        /// builds the tree top-down, and because later siblings in the root grid draw over earlier
        /// ones, the order of the Add calls decides what covers what. The window must already be
        /// able to resolve the SelBrush resource, because the mode buttons look it up while they
        /// are being built.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, MainWindow window)
        {
            // Reads the uint as ARGB, with alpha in the top byte. For example, 0xFF3D5AFE is fully
            // opaque, 0x00FFFFFF has alpha 0 and is fully transparent, and 0x99000000 is black at
            // alpha 153/255, about 60 percent.
            static IBrush SolidBrush(uint argb) => new ImmutableSolidColorBrush(argb);

            // Collects the named controls while the tree is built. It is attached to the window
            // only at the end, so lookups through the window find nothing until Populate returns.
            var nameScope = new NameScope();

            window.Title = "飞翔";
            window.Width = 460;
            window.Height = 720;
            // The comma-separated list is a fallback chain: Avalonia uses the first family it can
            // find on the machine.
            window.FontFamily = new FontFamily("PingFang SC, Helvetica Neue, Segoe UI");
            window.Background = SolidBrush(0xFFF7F7F8);

            // OfType matches the exact Button type, not subclasses, and only buttons carrying the
            // "primary" class get these setters. Any value set locally on a button still wins over
            // a style setter.
            var primaryStyle = new Style(x => x.OfType<Button>().Class("primary"));
            primaryStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0xFF3D5AFE)));
            primaryStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFFFFFFFF)));
            primaryStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            // The d suffix keeps the setter values typed as double, matching the type of the
            // Height and FontSize properties.
            primaryStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 44d));
            primaryStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 15d));
            primaryStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)));
            primaryStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            primaryStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            primaryStyle.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            primaryStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            window.Styles.Add(primaryStyle);

            var linkStyle = new Style(x => x.OfType<Button>().Class("link"));
            // Alpha 0 makes link buttons show no fill, so only their coloured text stands out.
            linkStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)));
            linkStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, SolidBrush(0xFF3D5AFE)));
            linkStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            linkStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            linkStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)));
            window.Styles.Add(linkStyle);

            // No class filter is used, so every TextBox in the window gets a 40-pixel height. That
            // includes the password box and both rule inputs in the rules overlay.
            var textBoxStyle = new Style(x => x.OfType<TextBox>());
            textBoxStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 40d));
            textBoxStyle.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            textBoxStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 14d));
            window.Styles.Add(textBoxStyle);

            // The grid has no row or column definitions, so every child added to root shares one
            // cell and they overlap. Which view shows depends only on the IsVisible bindings and
            // the add order.
            var root = new Grid { Margin = new Thickness(20) };
            window.Content = root;

            // Login view
            var loginPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The login view shows only while ShowLogin is true. Nothing here stops the main view,
            // bound to LoggedIn, from showing at the same time if both are true.
            loginPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowLogin"));
            root.Children.Add(loginPanel);

            loginPanel.Children.Add(new TextBlock
            {
                Text = "飞翔",
                FontSize = 34,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            loginPanel.Children.Add(new TextBlock
            {
                Text = "账号密码登录",
                Foreground = SolidBrush(0xFF808080),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 24)
            });
            loginPanel.Children.Add(new TextBlock
            {
                Text = "账号 / 邮箱",
                Margin = new Thickness(0, 0, 0, 4)
            });

            var emailBox = new TextBox();
            // TwoWay sends each edit back to Email. The same property also feeds the read-only
            // account label in the main view.
            emailBox.Bind(TextBox.TextProperty, new Binding("Email") { Mode = BindingMode.TwoWay });
            loginPanel.Children.Add(emailBox);

            loginPanel.Children.Add(new TextBlock
            {
                Text = "密码",
                Margin = new Thickness(0, 14, 0, 4)
            });

            // The password box has no binding, unlike the email box, so its text reaches no
            // view-model property that way. It is registered under "PasswordBox" so code can find
            // it by name in the window's scope.
            var passwordBox = new TextBox { Name = "PasswordBox", PasswordChar = '●' };
            nameScope.Register("PasswordBox", passwordBox);
            loginPanel.Children.Add(passwordBox);

            var loginButton = new Button { Content = "登录", Margin = new Thickness(0, 24, 0, 0) };
            loginButton.Classes.Add("primary");
            // Clicks go straight to the window's OnLogin handler rather than through a command, so
            // this button's enabled state follows no view-model flag.
            loginButton.Click += window.OnLogin;
            loginPanel.Children.Add(loginButton);

            var loginProgress = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 3,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Both progress bars bind to the same Loading flag. Whichever view is showing displays
            // the indicator.
            loginProgress.Bind(Visual.IsVisibleProperty, new Binding("Loading"));
            loginPanel.Children.Add(loginProgress);

            var loginMessage = new TextBlock
            {
                Foreground = SolidBrush(0xFFC62828),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Message feeds both this text and the main view's message. Only the view that is
            // currently visible shows it.
            loginMessage.Bind(TextBlock.TextProperty, new Binding("Message"));
            loginPanel.Children.Add(loginMessage);

            // Main view
            var mainPanel = new DockPanel();
            // A DockPanel lays out children in the order they are added. Every Top-docked child
            // stacks downward, the logout button takes the bottom, and the last child added, the
            // node list scroller, fills whatever space is left.
            mainPanel.Bind(Visual.IsVisibleProperty, new Binding("LoggedIn"));
            root.Children.Add(mainPanel);

            // The account panel and the status panel share this grid's single cell. They sit side
            // by side only because one is aligned left and the other right.
            var header = new Grid();
            DockPanel.SetDock(header, Dock.Top);
            mainPanel.Children.Add(header);

            var accountPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
            header.Children.Add(accountPanel);
            var accountEmail = new TextBlock { Foreground = SolidBrush(0xFF808080), FontSize = 12 };
            // A TextBlock binding is one-way, so this label only mirrors the Email typed at login.
            accountEmail.Bind(TextBlock.TextProperty, new Binding("Email"));
            accountPanel.Children.Add(accountEmail);

            var statusPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(statusPanel);

            var statusLabel = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontSize = 16,
                FontWeight = FontWeight.SemiBold
            };
            statusLabel.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            statusPanel.Children.Add(statusLabel);

            var currentNode = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontSize = 12,
                Foreground = SolidBrush(0xFF3D5AFE),
                FontWeight = FontWeight.SemiBold
            };
            currentNode.Bind(TextBlock.TextProperty, new Binding("CurrentNode"));
            // The node name is shown only while IsRunning is true. When idle, only the status
            // label remains in the right-hand panel.
            currentNode.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
            statusPanel.Children.Add(currentNode);

            var accountCard = new Border
            {
                Background = SolidBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(accountCard, Dock.Top);
            // The whole account card hides when HasAccountInfo is false, so the traffic and expiry
            // fields never show as empty text.
            accountCard.Bind(Visual.IsVisibleProperty, new Binding("HasAccountInfo"));
            mainPanel.Children.Add(accountCard);

            // "*,*" splits the card into two equal columns. For a 400-pixel-wide card, after the
            // 16-pixel margins, each column gets 184 pixels.
            var accountGrid = new Grid
            {
                Margin = new Thickness(16),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            accountCard.Child = accountGrid;

            var trafficPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(trafficPanel, 0);
            accountGrid.Children.Add(trafficPanel);
            trafficPanel.Children.Add(new TextBlock
            {
                Text = "剩余流量",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var remainingTraffic = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            remainingTraffic.Bind(TextBlock.TextProperty, new Binding("RemainingTraffic"));
            trafficPanel.Children.Add(remainingTraffic);
            var totalTraffic = new TextBlock
            {
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            totalTraffic.Bind(TextBlock.TextProperty, new Binding("TotalTraffic"));
            trafficPanel.Children.Add(totalTraffic);

            var expiryPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(expiryPanel, 1);
            accountGrid.Children.Add(expiryPanel);
            expiryPanel.Children.Add(new TextBlock
            {
                Text = "到期时间",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var expiryText = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            expiryText.Bind(TextBlock.TextProperty, new Binding("ExpiryText"));
            expiryPanel.Children.Add(expiryText);

            // Both the connect and disconnect buttons sit in this grid's single cell. Their
            // opposite IsRunning bindings make exactly one of them visible at a time, so they take
            // turns in one spot.
            var connectGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(connectGrid, Dock.Top);
            mainPanel.Children.Add(connectGrid);

            var connectButton = new Button { Content = "连接" };
            connectButton.Classes.Add("primary");
            connectButton.Click += window.OnConnect;
            // BoolConverters.Not flips IsRunning. For example, false gives true, so the connect
            // button shows while nothing is running.
            connectButton.Bind(Visual.IsVisibleProperty, new Binding("IsRunning") { Converter = BoolConverters.Not });
            connectGrid.Children.Add(connectButton);

            // The local red Background outranks the primary style's blue setter. The button keeps
            // the primary height, shape and text colour but shows red.
            var disconnectButton = new Button
            {
                Content = "断开",
                Background = SolidBrush(0xFFC62828)
            };
            disconnectButton.Classes.Add("primary");
            disconnectButton.Click += window.OnDisconnect;
            disconnectButton.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
            connectGrid.Children.Add(disconnectButton);

            var mainMessage = new TextBlock
            {
                Foreground = SolidBrush(0xFFE74C3C),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 2, 0)
            };
            DockPanel.SetDock(mainMessage, Dock.Top);
            mainMessage.Bind(TextBlock.TextProperty, new Binding("Message"));
            mainPanel.Children.Add(mainMessage);

            var mainProgress = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 3,
                Margin = new Thickness(0, 8, 0, 0)
            };
            DockPanel.SetDock(mainProgress, Dock.Top);
            mainProgress.Bind(Visual.IsVisibleProperty, new Binding("Loading"));
            mainPanel.Children.Add(mainProgress);

            // The dark card with 4 pixels of padding holds the two mode buttons. The padding
            // leaves a thin dark rim around whichever button is highlighted.
            var modeCard = new Border
            {
                Background = SolidBrush(0xFF16202F),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(4)
            };
            DockPanel.SetDock(modeCard, Dock.Top);
            mainPanel.Children.Add(modeCard);

            var modeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            modeCard.Child = modeGrid;

            var smartButton = new Button
            {
                Cursor = new Cursor(StandardCursorType.Hand),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(smartButton, 0);
            smartButton.Click += window.OnSmartMode;
            // SelBrush is fetched from the window's resources once, at build time, and cast to
            // IValueConverter. The resource must be a converter that turns the SmartSelected value
            // into a brush; an object of any other type makes the cast throw here.
            smartButton.Bind(TemplatedControl.BackgroundProperty, new Binding("SmartSelected")
            {
                Converter = (IValueConverter)window.FindResource("SelBrush")
            });
            var smartContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // The label colours are fixed and not bound, so they stay light on the dark card
            // whether or not this mode is selected.
            smartContent.Children.Add(new TextBlock
            {
                Text = "智能分流",
                Foreground = SolidBrush(0xFFFFFFFF),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            smartContent.Children.Add(new TextBlock
            {
                Text = "仅代理海外流量",
                Foreground = SolidBrush(0xFFB8C2D0),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            smartButton.Content = smartContent;
            modeGrid.Children.Add(smartButton);

            var globalButton = new Button
            {
                Cursor = new Cursor(StandardCursorType.Hand),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(globalButton, 1);
            globalButton.Click += window.OnGlobalMode;
            // Reuses the same SelBrush converter with GlobalSelected. Which button looks selected
            // depends entirely on the two flags the view model exposes, not on which button was
            // clicked.
            globalButton.Bind(TemplatedControl.BackgroundProperty, new Binding("GlobalSelected")
            {
                Converter = (IValueConverter)window.FindResource("SelBrush")
            });
            var globalContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            globalContent.Children.Add(new TextBlock
            {
                Text = "全局代理",
                Foreground = SolidBrush(0xFFFFFFFF),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            globalContent.Children.Add(new TextBlock
            {
                Text = "所有流量走代理",
                Foreground = SolidBrush(0xFFB8C2D0),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            globalButton.Content = globalContent;
            modeGrid.Children.Add(globalButton);

            var statsCard = new Border
            {
                Background = SolidBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(statsCard, Dock.Top);
            // Speed and connection statistics show only while IsRunning is true, in step with the
            // disconnect button.
            statsCard.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
            mainPanel.Children.Add(statsCard);

            // Three equal columns hold download, upload and the connection tile, in column indexes
            // 0, 1 and 2.
            var statsGrid = new Grid
            {
                Margin = new Thickness(16),
                ColumnDefinitions = new ColumnDefinitions("*,*,*")
            };
            statsCard.Child = statsGrid;

            var downPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(downPanel, 0);
            statsGrid.Children.Add(downPanel);
            downPanel.Children.Add(new TextBlock
            {
                Text = "↓ 下载",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var downSpeed = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            downSpeed.Bind(TextBlock.TextProperty, new Binding("DownSpeed"));
            downPanel.Children.Add(downSpeed);
            var downTotal = new TextBlock
            {
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            downTotal.Bind(TextBlock.TextProperty, new Binding("DownTotal"));
            downPanel.Children.Add(downTotal);

            var upPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Grid.SetColumn(upPanel, 1);
            statsGrid.Children.Add(upPanel);
            upPanel.Children.Add(new TextBlock
            {
                Text = "↑ 上传",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var upSpeed = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            upSpeed.Bind(TextBlock.TextProperty, new Binding("UpSpeed"));
            upPanel.Children.Add(upSpeed);
            var upTotal = new TextBlock
            {
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            upTotal.Bind(TextBlock.TextProperty, new Binding("UpTotal"));
            upPanel.Children.Add(upTotal);

            // A Border with no background ignores pointer input over its empty areas. The
            // transparent brush makes the whole tile hit-testable, so a tap anywhere inside it
            // counts, not just a tap on its text.
            var connectionsTile = new Border
            {
                Background = SolidBrush(0x00FFFFFF),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(connectionsTile, 2);
            // Border has no Click event, so Tapped opens the connections view. It fires for both a
            // mouse click and a touch tap.
            connectionsTile.Tapped += window.OnOpenConnections;
            ToolTip.SetTip(connectionsTile, "点击查看活跃连接明细（代理 / 直连）");
            statsGrid.Children.Add(connectionsTile);

            var connectionsTilePanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            connectionsTile.Child = connectionsTilePanel;
            connectionsTilePanel.Children.Add(new TextBlock
            {
                Text = "连接 ›",
                Foreground = SolidBrush(0xFF3D5AFE),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            var connectionsCount = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            connectionsCount.Bind(TextBlock.TextProperty, new Binding("Connections"));
            connectionsTilePanel.Children.Add(connectionsCount);
            connectionsTilePanel.Children.Add(new TextBlock
            {
                Text = "活跃",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // The title and the action buttons overlap in this grid's single cell. The action row
            // is aligned right so the two don't collide.
            var nodesHeader = new Grid { Margin = new Thickness(0, 16, 0, 6) };
            DockPanel.SetDock(nodesHeader, Dock.Top);
            mainPanel.Children.Add(nodesHeader);

            nodesHeader.Children.Add(new TextBlock
            {
                Text = "节点",
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });

            var nodeActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            nodesHeader.Children.Add(nodeActions);

            var rulesButton = new Button { Content = "规则" };
            rulesButton.Classes.Add("link");
            rulesButton.Click += window.OnOpenRules;
            nodeActions.Children.Add(rulesButton);

            // Registered as "PwlessBtn" so code can find this button by name later, for example to
            // change it after the action runs.
            var passwordlessButton = new Button { Name = "PwlessBtn", Content = "免密" };
            nameScope.Register("PwlessBtn", passwordlessButton);
            passwordlessButton.Classes.Add("link");
            passwordlessButton.Click += window.OnInstallPasswordless;
            nodeActions.Children.Add(passwordlessButton);

            var speedTestButton = new Button { Content = "测速" };
            speedTestButton.Classes.Add("link");
            speedTestButton.Click += window.OnUrlTest;
            nodeActions.Children.Add(speedTestButton);

            var refreshButton = new Button { Content = "刷新订阅" };
            refreshButton.Classes.Add("link");
            refreshButton.Click += window.OnRefresh;
            nodeActions.Children.Add(refreshButton);

            // This button has no style class, so every visual value is set locally: a transparent
            // fill with a grey border makes it look like an outlined button.
            var logoutButton = new Button
            {
                Content = "退出登录",
                Height = 40,
                Background = SolidBrush(0x00FFFFFF),
                Foreground = SolidBrush(0xFF555555),
                BorderBrush = SolidBrush(0xFFCCCCCC),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // It must be added before the scroller. Otherwise the scroller, as the last child,
            // would fill the space first and the bottom dock would have no room.
            DockPanel.SetDock(logoutButton, Dock.Bottom);
            logoutButton.Click += window.OnLogout;
            mainPanel.Children.Add(logoutButton);

            // As the DockPanel's last child it takes the remaining height between the top-docked
            // cards and the logout button. That bounded height is what lets the node list scroll
            // instead of growing the window.
            var sectionsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            mainPanel.Children.Add(sectionsScroll);

            // The typed template applies only to RegionSection items. The builder ignores its item
            // and scope arguments and builds a fresh control for each item, which then picks up
            // that item as its DataContext.
            var sectionsList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<RegionSection>((_, _) => TemplateBuilders.BuildRegionSection(serviceProvider))
            };
            sectionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
            sectionsScroll.Content = sectionsList;

            // Active connections overlay
            var connectionsPanel = new Border
            {
                Name = "ConnectionsPanel",
                IsVisible = false,
                Background = SolidBrush(0x99000000),
                Margin = new Thickness(-20)
            };
            nameScope.Register("ConnectionsPanel", connectionsPanel);
            // Added after both views, so it draws over them. The -20 margin cancels root's
            // 20-pixel margin so the dim backdrop covers the whole window. It starts hidden and
            // nothing binds its visibility, so code must set IsVisible to show it; the registered
            // name makes that lookup possible.
            root.Children.Add(connectionsPanel);

            // The fixed width and MaxHeight keep the dialog smaller than the 460 by 720 window.
            // With centre alignment this leaves a dim frame of backdrop on every side.
            var connectionsDialog = new Border
            {
                Background = SolidBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(12),
                Width = 400,
                MaxHeight = 640,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(16)
            };
            connectionsPanel.Child = connectionsDialog;

            var connectionsDock = new DockPanel();
            connectionsDialog.Child = connectionsDock;

            // "*,Auto" gives the summary exactly the width it needs on the right, and the title
            // takes the rest.
            var connectionsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            DockPanel.SetDock(connectionsHeader, Dock.Top);
            connectionsDock.Children.Add(connectionsHeader);
            connectionsHeader.Children.Add(new TextBlock
            {
                Text = "活跃连接",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var connectionsSummary = new TextBlock
            {
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(connectionsSummary, 1);
            connectionsSummary.Bind(TextBlock.TextProperty, new Binding("ConnSummary"));
            connectionsHeader.Children.Add(connectionsSummary);

            var connectionsHint = new TextBlock
            {
                Text = "每秒刷新；蓝色为走代理，绿色为国内直连",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 10)
            };
            DockPanel.SetDock(connectionsHint, Dock.Top);
            connectionsDock.Children.Add(connectionsHint);

            var closeConnectionsButton = new Button
            {
                Content = "关闭",
                Height = 38,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // Docked to the bottom before the list is added, so the close button stays in view
            // however long the list grows.
            DockPanel.SetDock(closeConnectionsButton, Dock.Bottom);
            closeConnectionsButton.Click += window.OnCloseConnections;
            connectionsDock.Children.Add(closeConnectionsButton);

            var noConnections = new TextBlock
            {
                Text = "暂无活跃连接",
                Foreground = SolidBrush(0xFF808080),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30, 0, 30)
            };
            // A leading "!" in an Avalonia binding path negates the value. This gives the same
            // effect as the BoolConverters.Not converter used for the connect button, so the
            // empty-state text and the list scroller never show together.
            noConnections.Bind(Visual.IsVisibleProperty, new Binding("!HasActiveConnections"));
            connectionsDock.Children.Add(noConnections);

            var connectionsScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            connectionsScroll.Bind(Visual.IsVisibleProperty, new Binding("HasActiveConnections"));
            // Added last, so it fills the dialog's remaining space, capped by the 640-pixel
            // MaxHeight, and scrolls once rows exceed it.
            connectionsDock.Children.Add(connectionsScroll);

            // Like the node list, the typed template builds a new row through TemplateBuilders for
            // each ConnectionRow. Items of any other type get no row from this template.
            var connectionsList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ConnectionRow>((_, _) => TemplateBuilders.BuildConnectionRow(serviceProvider))
            };
            connectionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ActiveConnections"));
            connectionsScroll.Content = connectionsList;

            // Custom rules overlay
            var rulesPanel = new Border
            {
                Name = "RulesPanel",
                IsVisible = false,
                Background = SolidBrush(0x99000000),
                Margin = new Thickness(-20)
            };
            nameScope.Register("RulesPanel", rulesPanel);
            // Built exactly like the connections overlay: the same backdrop, the same -20 margin,
            // hidden at first, and added last so it is the topmost layer when both overlays are
            // visible.
            root.Children.Add(rulesPanel);

            var rulesDialog = new Border
            {
                Background = SolidBrush(0xFFFFFFFF),
                CornerRadius = new CornerRadius(12),
                Width = 380,
                MaxHeight = 620,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(16)
            };
            rulesPanel.Child = rulesDialog;

            var rulesDock = new DockPanel();
            rulesDialog.Child = rulesDock;

            var rulesTitle = new TextBlock
            {
                Text = "自定义代理规则",
                FontSize = 16,
                FontWeight = FontWeight.Bold
            };
            DockPanel.SetDock(rulesTitle, Dock.Top);
            rulesDock.Children.Add(rulesTitle);

            var closeRulesButton = new Button
            {
                Content = "关闭",
                Height = 38,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            DockPanel.SetDock(closeRulesButton, Dock.Bottom);
            closeRulesButton.Click += window.OnCloseRules;
            rulesDock.Children.Add(closeRulesButton);

            var rulesScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            rulesDock.Children.Add(rulesScroll);

            var rulesContent = new StackPanel();
            rulesScroll.Content = rulesContent;

            rulesContent.Children.Add(new TextBlock
            {
                Text = "强制走代理",
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 10, 0, 0)
            });
            rulesContent.Children.Add(new TextBlock
            {
                Text = "下列域名（含子域名）始终走代理，覆盖国内直连判定",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8)
            });

            var proxyRuleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            rulesContent.Children.Add(proxyRuleRow);

            // The rule input has no binding, so the OnAddRule handler has no bound property to
            // read. It is registered under "RuleInput" so the handler can find the box by name.
            var ruleInput = new TextBox { Name = "RuleInput", Watermark = "例如 netflix.com" };
            nameScope.Register("RuleInput", ruleInput);
            proxyRuleRow.Children.Add(ruleInput);

            // Like the logout button, it uses local values instead of the primary class, so it
            // takes none of the primary style's 44-pixel height or stretch alignment. The blue
            // matches the proxy theme colour.
            var addRuleButton = new Button
            {
                Content = "添加",
                Background = SolidBrush(0xFF3D5AFE),
                Foreground = SolidBrush(0xFFFFFFFF),
                Width = 60,
                Height = 36,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(addRuleButton, 1);
            addRuleButton.Click += window.OnAddRule;
            proxyRuleRow.Children.Add(addRuleButton);

            // This template's predicate accepts every item whatever its type. Any object placed in
            // ProxyRules gets a row built by BuildProxyRuleRow.
            var proxyRulesList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate(_ => true, (_, _) => TemplateBuilders.BuildProxyRuleRow(serviceProvider))
            };
            proxyRulesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProxyRules"));
            rulesContent.Children.Add(proxyRulesList);

            // A 1-pixel border with a fill acts as a horizontal divider between the proxy-rule
            // section and the direct-rule section.
            rulesContent.Children.Add(new Border
            {
                Height = 1,
                Background = SolidBrush(0xFFE6ECF3),
                Margin = new Thickness(0, 14, 0, 0)
            });

            rulesContent.Children.Add(new TextBlock
            {
                Text = "不走代理（强制国内直连）",
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 12, 0, 0)
            });
            rulesContent.Children.Add(new TextBlock
            {
                Text = "下列域名（含子域名）始终直连，不经过代理；全局代理模式下同样生效",
                Foreground = SolidBrush(0xFF808080),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8)
            });

            var directRuleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            rulesContent.Children.Add(directRuleRow);

            // Registered as "DirectRuleInput" for the same name-based lookup as the proxy rule
            // input. Both inputs are plain boxes with no bindings.
            var directRuleInput = new TextBox { Name = "DirectRuleInput", Watermark = "例如 bilibili.com" };
            nameScope.Register("DirectRuleInput", directRuleInput);
            directRuleRow.Children.Add(directRuleInput);

            // The green fill sets this add button apart from the blue proxy one, matching the
            // colours the connections hint uses for proxied and direct traffic.
            var addDirectRuleButton = new Button
            {
                Content = "添加",
                Background = SolidBrush(0xFF2E8B57),
                Foreground = SolidBrush(0xFFFFFFFF),
                Width = 60,
                Height = 36,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(addDirectRuleButton, 1);
            addDirectRuleButton.Click += window.OnAddDirectRule;
            directRuleRow.Children.Add(addDirectRuleButton);

            var directRulesList = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate(_ => true, (_, _) => TemplateBuilders.BuildDirectRuleRow(serviceProvider))
            };
            directRulesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DirectRules"));
            rulesContent.Children.Add(directRulesList);

            // Attaching the scope to the window lets name lookups through the window reach the
            // registered controls. Complete then seals it, and Avalonia rejects any later Register
            // call on a completed scope, so every name must be registered above this line.
            NameScope.SetNameScope(window, nameScope);
            nameScope.Complete();
        }
    }
}
