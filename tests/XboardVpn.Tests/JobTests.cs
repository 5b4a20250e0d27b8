using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using XboardVpn.Data;
using XboardVpn.Net;
using XboardVpn.ViewModels;
using XboardVpn.Vpn;

namespace XboardVpn.Tests;

/// <summary>The jobs of the window, through MainViewModel as MainWindow drives it, against the stand-ins.</summary>
[Collection("stand-ins")]
public sealed class JobTests(StandIns standIns)
{
    private const string Sudoers = "/etc/sudoers.d/xboardvpn";

    /// <summary>
    /// Wipes prefs and stops the core first, so the login below makes the only session. The assert
    /// carries vm.Message, so a failed login reports the program's own reason.
    /// </summary>
    private static async Task<MainViewModel> LoggedInAsync()
    {
        StandIns.Fresh();
        var vm = new MainViewModel();
        await vm.LoginAsync(vm.PanelUrl, StandIns.Email, StandIns.Password);
        Assert.True(vm.LoggedIn, vm.Message);
        return vm;
    }

    /// <summary>
    /// Connecting starts the core with the profile fetched by the fresh login.
    /// </summary>
    private static async Task<MainViewModel> ConnectedAsync()
    {
        var vm = await LoggedInAsync();
        await vm.ConnectAsync();
        Assert.True(vm.IsRunning, vm.Message);
        return vm;
    }

    /// <summary>A session saved with a panel address where nothing listens: the refresh at start fails.</summary>
    private static void BreakPanelAddress()
    {
        // Reads back the session the previous login saved and rewrites it with only the panel
        // address changed, so the auth data and email stay valid and only the network fetch fails;
        // AuthData must already be saved.
        var prefs = new AppPrefs();
        prefs.SaveSession("http://localhost:9", prefs.AuthData!, StandIns.Email);
    }

    [Fact]
    public async Task Login_saves_the_session_or_says_why_not()
    {
        StandIns.Fresh();
        var vm = new MainViewModel();
        // An empty password gets the prompt-for-input message; a wrong one gets the panel's
        // rejection and leaves the login view showing.
        await vm.LoginAsync(vm.PanelUrl, StandIns.Email, "");
        Assert.Equal("请输入邮箱和密码", vm.Message);
        await vm.LoginAsync(vm.PanelUrl, StandIns.Email, "wrong-password");
        Assert.Equal("邮箱或密码错误", vm.Message);
        Assert.True(vm.ShowLogin);

        await vm.LoginAsync(vm.PanelUrl, StandIns.Email, StandIns.Password);
        Assert.True(vm.LoggedIn);
        Assert.False(vm.ShowLogin);
        Assert.Equal(StandIns.Email, vm.Email);
        // Read through a new AppPrefs, so this proves the token reached disk and not just the view
        // model.
        Assert.StartsWith("Bearer ", new AppPrefs().AuthData);
    }

    [Fact]
    public async Task Account_info_shows_remaining_traffic_and_expiry()
    {
        var vm = await LoggedInAsync();
        // The figures come from the account data the panel process serves for this user: remaining
        // and total traffic, each formatted in GB.
        Assert.Equal("96 GB", vm.RemainingTraffic);
        Assert.Equal("共 100 GB", vm.TotalTraffic);
        Assert.Equal("2030-01-01", vm.ExpiryText);

        // A second account whose data has no expiry; its expiry text becomes the fixed label
        // instead of a date.
        StandIns.Fresh();
        var forever = new MainViewModel();
        await forever.LoginAsync(forever.PanelUrl, "forever@example.com", "forever123");
        Assert.Equal("长期有效", forever.ExpiryText);
    }

    [Fact]
    public async Task Subscription_lists_the_nodes_by_region_with_port_hopping_added()
    {
        var vm = await LoggedInAsync();
        // Sections follow region order, and every node carries the selector group tag so a later
        // selection can target that group.
        Assert.Equal(["香港", "日本", "美国"], vm.Sections.Select(s => s.Name));
        Assert.Equal(["香港 01", "香港 02"], vm.Sections[0].Nodes.Select(n => n.Tag));
        Assert.All(vm.Sections.SelectMany(s => s.Nodes), n => Assert.Equal(StandIns.Group, n.GroupTag));
        // The hop ports are saved under XDG_DATA_HOME at fetch time; the second entry holds its
        // ranges in the colon form the profile uses.
        var hops = JsonNode.Parse(File.ReadAllText(Path.Combine(StandIns.Home, "data", "FeiXiang", "hy2-ports.json")))!;
        Assert.Equal(["20000:20010", "20100:20110"], hops[1]!["server_ports"]!.AsArray().Select(p => (string)p!));
    }

    [Fact]
    public async Task A_failed_fetch_shows_a_message_and_keeps_the_last_list()
    {
        // The first login saves a session and a three-region list; the broken address then makes
        // the new view model's refresh at start fail.
        await LoggedInAsync();
        BreakPanelAddress();
        var vm = new MainViewModel();
        // The constructor starts the refresh by itself, so the test polls Loading instead of
        // awaiting; the three sections survive from the last good fetch.
        StandIns.Eventually(() => !vm.Loading);
        Assert.StartsWith("网络错误", vm.Message);
        Assert.Equal(3, vm.Sections.Count);
    }

    [Fact]
    public async Task Connect_runs_the_fixed_profile_and_shows_live_stats_until_disconnect()
    {
        // Deleting the sudoers rule first shows that connecting sets passwordless mode up by
        // itself.
        File.Delete(Sudoers);
        var vm = await ConnectedAsync();
        Assert.True(SingBoxController.Passwordless);
        Assert.Equal("已连接", vm.StatusLabel);
        Assert.Equal("香港 01", vm.CurrentNode);
        // run.json is the profile the core was started with: route.final names the selector group,
        // and the first outbound, the selector, defaults to the first node.
        var run = StandIns.RunConfig();
        Assert.Equal(StandIns.Group, (string)run["route"]!["final"]!);
        Assert.Equal("香港 01", (string)run["outbounds"]![0]!["default"]!);

        // A tunnel through the core's mixed inbound to the panel port; while it stays open the
        // clash API reports exactly one connection.
        using (var conn = StandIns.ThroughProxy("localhost", standIns.PanelPort))
        {
            StandIns.Eventually(() => vm.Connections == 1);
            var stream = conn.GetStream();
            // Reading the first bytes of the panel's reply moves traffic through the core, so the
            // download total leaves "0 B" and the speed text ends in "/s".
            stream.Write(Encoding.ASCII.GetBytes("GET /nothing HTTP/1.0\r\nHost: localhost\r\n\r\n"));
            stream.ReadExactly(new byte[12]);
            StandIns.Eventually(() => vm.DownTotal != "0 B");
            Assert.EndsWith("/s", vm.DownSpeed);
        }

        vm.Disconnect();
        Assert.False(SingBoxController.IsRunning);
        Assert.Equal("未连接", vm.StatusLabel);
        // After Disconnect the clash API no longer answers, so the request throws.
        Assert.Throws<HttpRequestException>(() => StandIns.Clash("proxies"));
    }

    [Fact]
    public async Task A_core_that_refuses_the_profile_leaves_its_message_and_no_connection()
    {
        await LoggedInAsync();
        // A saved profile with no outbounds; since the broken address makes the refresh fail, the
        // connect starts the core with this profile and the core refuses it.
        File.WriteAllText(Path.Combine(StandIns.PrefsDir, "profile.json"), """{"outbounds":[]}""");
        BreakPanelAddress();
        var vm = new MainViewModel();
        StandIns.Eventually(() => !vm.Loading);
        await vm.ConnectAsync();
        // The core's own error text is kept after the failure prefix.
        Assert.StartsWith("内核启动失败：", vm.Message);
        Assert.Contains("missing outbounds", vm.Message);
        Assert.False(vm.IsRunning);
    }

    [Fact]
    public async Task Selecting_a_node_switches_the_running_selector_and_is_kept_for_the_next_connect()
    {
        var vm = await ConnectedAsync();
        // While connected, the switch goes through the clash API, so the group's "now" field shows
        // the new node.
        await vm.SelectNodeAsync(StandIns.Group, "日本 01");
        Assert.Equal("日本 01", (string)StandIns.Clash("proxies")["proxies"]![StandIns.Group]!["now"]!);
        Assert.Equal("日本 01", vm.CurrentNode);
        // Flags follow the flattened section order: Hong Kong has two nodes, so the Japanese node
        // is the third of four.
        Assert.Equal([false, false, true, false], vm.Sections.SelectMany(s => s.Nodes).Select(n => n.IsCurrent));
        // Saved as LastNodeTag, so the reconnect below starts with the selector defaulting to it.
        Assert.Equal("日本 01", new AppPrefs().LastNodeTag);

        vm.Disconnect();
        await vm.ConnectAsync();
        Assert.Equal("日本 01", (string)StandIns.RunConfig()["outbounds"]![0]!["default"]!);
        vm.Disconnect();
    }

    [Fact]
    public async Task Latency_test_measures_each_node_through_the_core()
    {
        var vm = await LoggedInAsync();
        // With no core running, the test is refused with a message, because latency is measured
        // through the core.
        await vm.UrlTestAsync();
        Assert.Equal("请先连接，测速经由内核进行", vm.Message);

        await vm.ConnectAsync();
        await vm.UrlTestAsync();
        var latency = vm.Sections.SelectMany(s => s.Nodes).ToDictionary(n => n.Tag, n => n.Latency);
        // A reachable node shows a whole number of milliseconds; the US node shows the timeout
        // text.
        Assert.Matches(@"^\d+ ms$", latency["香港 01"]);
        Assert.Equal("超时", latency["美国 01"]);
        vm.Disconnect();
    }

    [Fact]
    public async Task Global_mode_restarts_the_running_core_with_the_domain_rules_dropped()
    {
        var vm = await ConnectedAsync();
        // Smart mode routes by rule sets; switching to global restarts the core, and IsRunning
        // must still hold afterwards.
        Assert.Contains(StandIns.RunConfig()["route"]!["rules"]!.AsArray(), r => r!["rule_set"] != null);
        await vm.SetProxyModeAsync(ProxyMode.Global);
        Assert.True(vm.GlobalSelected);
        Assert.False(vm.SmartSelected);
        Assert.True(vm.IsRunning, vm.Message);
        Assert.DoesNotContain(StandIns.RunConfig()["route"]!["rules"]!.AsArray(), r => r!["rule_set"] != null);
        vm.Disconnect();
    }

    [Fact]
    public async Task Connections_are_listed_proxied_or_direct_as_the_rules_route_them()
    {
        var vm = await ConnectedAsync();
        // The first connection goes through the proxy; its row shows host and port and a route
        // naming the current node, and the summary counts one proxied connection.
        using (StandIns.ThroughProxy("localhost", standIns.PanelPort))
        {
            StandIns.Eventually(() => vm.HasActiveConnections);
            var row = Assert.Single(vm.ActiveConnections);
            Assert.Equal($"localhost:{standIns.PanelPort}", row.Host);
            Assert.Equal("代理 · 香港 01", row.Route);
            Assert.Equal("代理 1 · 直连 0", vm.ConnSummary);
        }

        // Adding a direct rule while connected restarts the core (IsRunning is checked right
        // after), and the same host then routes direct.
        await vm.AddDirectRuleAsync("localhost");
        Assert.True(vm.IsRunning, vm.Message);
        using (StandIns.ThroughProxy("localhost", standIns.PanelPort))
        {
            StandIns.Eventually(() => vm.HasActiveConnections);
            Assert.False(Assert.Single(vm.ActiveConnections).IsProxy);
            Assert.Equal("代理 0 · 直连 1", vm.ConnSummary);
        }
        vm.Disconnect();
        // Disconnect empties the connection list.
        Assert.False(vm.HasActiveConnections);
    }

    [Fact]
    public async Task Custom_domains_are_kept_across_logout_and_passed_to_the_profile()
    {
        var vm = await LoggedInAsync();
        // Blank input is ignored, surrounding spaces are trimmed and a repeat is dropped, so one
        // proxy entry remains; the removal takes out a direct entry.
        await vm.AddProxyRuleAsync("  ");
        await vm.AddProxyRuleAsync(" netflix.com ");
        await vm.AddProxyRuleAsync("netflix.com");
        await vm.AddDirectRuleAsync("bilibili.com");
        await vm.AddDirectRuleAsync("example.org");
        await vm.RemoveDirectRuleAsync("example.org");
        Assert.Equal(["netflix.com"], vm.ProxyRules);
        Assert.Equal(["bilibili.com"], vm.DirectRules);

        await vm.ConnectAsync();
        var rules = StandIns.RunConfig()["route"]!["rules"]!.AsArray();
        // The proxy domain_suffix rule carries iyf.tv ahead of the user's domains and points at
        // the group; the direct rule points at "direct".
        Assert.Contains(rules, r => r!["domain_suffix"]?.ToJsonString() == """["iyf.tv","netflix.com"]""" && (string)r["outbound"]! == StandIns.Group);
        Assert.Contains(rules, r => r!["domain_suffix"]?.ToJsonString() == """["bilibili.com"]""" && (string)r["outbound"]! == "direct");

        // Logout forgets the session, yet a new view model still reads both lists, so they are
        // stored apart from the session.
        vm.Logout();
        var restarted = new MainViewModel();
        Assert.Equal(["netflix.com"], restarted.ProxyRules);
        Assert.Equal(["bilibili.com"], restarted.DirectRules);
    }

    [Fact]
    public void Passwordless_install_writes_the_sudoers_rule_and_a_refusal_says_why()
    {
        File.Delete(Sudoers);
        // With the stubs folder first on PATH the install succeeds, and the sudoers rule names the
        // core script under stubs.
        var (ok, message) = SingBoxController.InstallPasswordless();
        Assert.True(ok, message);
        Assert.True(SingBoxController.Passwordless);
        Assert.Contains("NOPASSWD: " + Path.Combine(StandIns.Repo, "stubs", "sing-box"), File.ReadAllText(Sudoers));

        var path = Environment.GetEnvironmentVariable("PATH");
        // Without the stubs folder on PATH the install fails with the failure prefix; PATH is
        // process-wide, so finally restores it for later tests.
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        try
        {
            var (refused, why) = SingBoxController.InstallPasswordless();
            Assert.False(refused);
            Assert.StartsWith("免密设置失败：", why);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Logout_disconnects_and_forgets_the_session()
    {
        var vm = await ConnectedAsync();
        // Logout stops the core and clears AuthData, so a new view model opens at the login view.
        vm.Logout();
        Assert.True(vm.ShowLogin);
        Assert.False(SingBoxController.IsRunning);
        Assert.Null(new AppPrefs().AuthData);
        Assert.True(new MainViewModel().ShowLogin);
    }

    [Fact]
    public async Task A_start_with_the_reconnect_flag_connects_by_itself()
    {
        await ConnectedAsync();
        // Stopping without Disconnect leaves WantReconnect set, so a new view model reconnects by
        // itself to the saved node; Disconnect then clears the flag.
        SingBoxController.Stop(); // the program ended without a disconnect
        var vm = new MainViewModel();
        StandIns.Eventually(() => vm.IsRunning);
        Assert.Equal("香港 01", vm.CurrentNode);
        vm.Disconnect();
        Assert.False(new AppPrefs().WantReconnect);
    }
}
