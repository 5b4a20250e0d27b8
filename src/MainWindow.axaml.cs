/*
 * Code-behind for the main window that turns button clicks and taps into calls on one
 * MainViewModel, which is also the window's DataContext. Login, connect, refresh, mode changes,
 * node choice and rule edits are all awaited on that view model. The rules and connections panels
 * are shown or hidden by flipping their visibility. The passwordless setup runs off the UI thread,
 * then the button label is redrawn from SingBoxController.Passwordless.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Threading.Tasks;
using XboardVpn.ViewModels;
using XboardVpn.Vpn;

namespace XboardVpn;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Closing the window disconnects through the same view model, so disconnect is tied to the
        // window's lifetime.
        Closed += (_, _) => _vm.Disconnect();
        RefreshPwlessLabel();
    }

    private void RefreshPwlessLabel()
    {
        // FindControl returns null when no control has this name, and then the label is left as it
        // is.
        var btn = this.FindControl<Button>("PwlessBtn");
        if (btn != null)
            btn.Content = SingBoxController.Passwordless ? "已免密" : "免密";
    }

    private async void OnInstallPasswordless(object? sender, RoutedEventArgs e)
    {
        _vm.Message = "正在设置免密（会弹一次密码）…";
        // Task.Run keeps the install off the UI thread. The success flag is discarded, only the
        // message is shown, and the label is refreshed either way.
        var (_, msg) = await Task.Run(SingBoxController.InstallPasswordless);
        _vm.Message = msg;
        RefreshPwlessLabel();
    }

    private async void OnLogin(object? sender, RoutedEventArgs e)
    {
        // The password is read from the control instead of the view model; a missing box or null
        // text becomes an empty string. URL and email are trimmed, the password is not.
        var pass = this.FindControl<TextBox>("PasswordBox")?.Text ?? "";
        await _vm.LoginAsync(_vm.PanelUrl.Trim(), _vm.Email.Trim(), pass);
    }

    private async void OnConnect(object? sender, RoutedEventArgs e) => await _vm.ConnectAsync();

    private void OnDisconnect(object? sender, RoutedEventArgs e) => _vm.Disconnect();

    private async void OnRefresh(object? sender, RoutedEventArgs e) => await _vm.RefreshSubscriptionAsync();

    private async void OnUrlTest(object? sender, RoutedEventArgs e) => await _vm.UrlTestAsync();

    private void OnLogout(object? sender, RoutedEventArgs e) => _vm.Logout();

    private async void OnSmartMode(object? sender, RoutedEventArgs e)
        => await _vm.SetProxyModeAsync(ProxyMode.Smart);

    private async void OnGlobalMode(object? sender, RoutedEventArgs e)
        => await _vm.SetProxyModeAsync(ProxyMode.Global);

    private void OnToggleRegion(object? sender, TappedEventArgs e)
    {
        // Only taps whose element is bound to a RegionSection toggle it; other taps are ignored.
        if (sender is Control c && c.DataContext is RegionSection region)
            region.IsExpanded = !region.IsExpanded;
    }

    private async void OnSelectNode(object? sender, TappedEventArgs e)
    {
        // Rows without a GroupTag cannot be selected and are skipped.
        if (sender is Control c && c.DataContext is NodeRow row && row.GroupTag != null)
            await _vm.SelectNodeAsync(row.GroupTag, row.Tag);
    }

    private void OnOpenRules(object? sender, RoutedEventArgs e)
    {
        var border = this.FindControl<Border>("RulesPanel");
        if (border != null) border.IsVisible = true;
    }

    private void OnCloseRules(object? sender, RoutedEventArgs e)
    {
        var border = this.FindControl<Border>("RulesPanel");
        if (border != null) border.IsVisible = false;
    }

    private void OnOpenConnections(object? sender, TappedEventArgs e)
    {
        var border = this.FindControl<Border>("ConnectionsPanel");
        if (border != null) border.IsVisible = true;
    }
    private void OnCloseConnections(object? sender, RoutedEventArgs e)
    {
        var border = this.FindControl<Border>("ConnectionsPanel");
        if (border != null) border.IsVisible = false;
    }

    private async void OnAddRule(object? sender, RoutedEventArgs e)
    {
        var box = this.FindControl<TextBox>("RuleInput");
        if (box != null)
        {
            // The box is cleared only after the add has finished, whatever it contained.
            await _vm.AddProxyRuleAsync(box.Text ?? "");
            box.Text = "";
        }
    }

    private async void OnRemoveRule(object? sender, RoutedEventArgs e)
    {
        // Each remove button is bound to the rule string itself, which is passed back unchanged.
        if (sender is Control c && c.DataContext is string d)
            await _vm.RemoveProxyRuleAsync(d);
    }

    private async void OnAddDirectRule(object? sender, RoutedEventArgs e)
    {
        var box = this.FindControl<TextBox>("DirectRuleInput");
        if (box != null)
        {
            await _vm.AddDirectRuleAsync(box.Text ?? "");
            box.Text = "";
        }
    }

    private async void OnRemoveDirectRule(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is string d)
            await _vm.RemoveDirectRuleAsync(d);
    }
}
