/*
 * Runs MainWindow under Avalonia's headless platform with the real App, so the XAML, theme
 * resources and templates load as they do at program start. The assembly attribute makes
 * BuildAvaloniaApp the builder for every AvaloniaFact. One test checks the login view's text and a
 * button brush. The other checks the node list, the collapse of a section and that closing the
 * window disconnects.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using XboardVpn.ViewModels;
using XboardVpn.Vpn;

[assembly: AvaloniaTestApplication(typeof(XboardVpn.Tests.WindowTests))]

namespace XboardVpn.Tests;

/// <summary>The window as the program starts it: App's theme and resources, Populate and the templates.</summary>
[Collection("stand-ins")]
public sealed class WindowTests
{
    /// <summary>
    /// Found through the AvaloniaTestApplication attribute above.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Runs queued dispatcher work and layout first, so bindings the view model just changed show
    /// up; only effectively visible TextBlocks count, so a collapsed section's nodes drop out.
    /// </summary>
    private static IEnumerable<string?> Texts(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);
    }

    [AvaloniaFact]
    public void Start_without_a_session_opens_the_login_view()
    {
        StandIns.Fresh();
        var window = new MainWindow();
        window.Show();
        Assert.Equal("飞翔", window.Title);
        Assert.True(((MainViewModel)window.DataContext!).ShowLogin);
        Assert.Contains("账号密码登录", Texts(window));
        Assert.DoesNotContain("节点", Texts(window));
        // The smart-mode button is found by its label; its background must be the accent brush of
        // the selected mode.
        var smart = window.GetLogicalDescendants().OfType<Button>()
            .Single(b => b.Content is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == "智能分流"));
        Assert.Equal(Color.FromRgb(0x3D, 0x5A, 0xFE), ((ISolidColorBrush)smart.Background!).Color);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Start_with_a_session_shows_the_nodes_by_region_and_closing_disconnects()
    {
        StandIns.Fresh();
        // A separate view model logs in only to save the session; the window builds its own view
        // model, which loads the saved session by itself.
        await new MainViewModel().LoginAsync(Environment.GetEnvironmentVariable("XBOARD_PANEL_URL")!, StandIns.Email, StandIns.Password);
        var window = new MainWindow();
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        while (vm.Loading) await Task.Delay(50);
        Assert.Contains("香港", Texts(window));
        Assert.Contains("2 个节点", Texts(window));
        Assert.Contains("香港 02", Texts(window));

        // Collapsing the first section hides its node rows.
        vm.Sections[0].IsExpanded = false;
        Assert.DoesNotContain("香港 02", Texts(window));

        await vm.ConnectAsync();
        Assert.True(SingBoxController.IsRunning, vm.Message);
        // Closing the window stops the core.
        window.Close();
        Assert.False(SingBoxController.IsRunning);
    }
}
