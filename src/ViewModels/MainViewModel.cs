/*
 * Joins the window to the panel, the subscription, the core and the prefs. Every public method
 * that the window awaits ends in Message, never in an exception, and Loading is true while it runs.
 * The profile fetched from the subscription is kept beside prefs.json, so the last node list is
 * there at the next start; the core runs a copy rewritten by ConfigProcessor.Fix.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XboardVpn.Data;
using XboardVpn.Net;
using XboardVpn.Vpn;

namespace XboardVpn.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds the last profile fetched from the subscription. The constructor reads it back, so
    /// nodes show before any refresh.
    /// </summary>
    private static readonly string ProfilePath = Path.Combine(AppPrefs.Dir, "profile.json");
    /// <summary>
    /// Holds the rewritten profile the core is started with. It is written again on every start.
    /// </summary>
    private static readonly string RunConfigPath = Path.Combine(AppPrefs.Dir, "run.json");
    /// <summary>
    /// Target that the clash delay endpoint fetches through each node during UrlTestAsync.
    /// </summary>
    private const string DelayTestUrl = "https://www.gstatic.com/generate_204";

    private readonly AppPrefs _prefs = new();
    /// <summary>
    /// Raw profile text behind Sections. It stays null until ShowNodes succeeds and is set to null
    /// again by Logout; while null, StartCoreAsync refuses to connect.
    /// </summary>
    private string? _profile;
    /// <summary>
    /// Tag of the direct outbound in the running config. A connection whose chain contains it
    /// counts as direct in ShowStats.
    /// </summary>
    private string _directTag = "direct";
    private ProxyMode _mode = ProxyMode.Smart;
    /// <summary>
    /// Cancels the stats poll of the current core run. A new one is made on each start, and
    /// StopCore clears it.
    /// </summary>
    private CancellationTokenSource? _statsCts;
    /// <summary>
    /// Previous cumulative totals. The value -1 means no sample yet, so the first speed shown is 0.
    /// </summary>
    private long _lastDown = -1, _lastUp = -1;

    private string _email = "", _message = "", _currentNode = "";
    private bool _loggedIn, _loading, _isRunning, _hasAccountInfo;
    private string _remaining = "", _total = "", _expiry = "";
    private string _downSpeed = "", _downTotal = "", _upSpeed = "", _upTotal = "", _connSummary = "";
    private int _connections;
    private IReadOnlyList<RegionSection> _sections = [];
    private IReadOnlyList<ConnectionRow> _activeConnections = [];

    /// <summary>
    /// Prefs are read first, then the saved profile. Only a stored auth token leads to showing
    /// cached nodes and to starting the resume.
    /// </summary>
    public MainViewModel()
    {
        // Prefs win over the XBOARD_PANEL_URL environment variable. With neither set, the URL
        // stays empty until login.
        PanelUrl = _prefs.PanelUrl ?? Environment.GetEnvironmentVariable("XBOARD_PANEL_URL") ?? "";
        _email = _prefs.Email ?? "";
        ProxyRules = new(_prefs.CustomProxyDomains);
        DirectRules = new(_prefs.CustomDirectDomains);
        _loggedIn = _prefs.AuthData != null;
        if (!_loggedIn) return;
        // A missing or unreadable profile throws here and leaves Sections empty.
        try { ShowNodes(File.ReadAllText(ProfilePath)); }
        catch { /* 没有或读不懂上次的节点，等刷新 */ }
        // Not awaited, so the constructor returns at once. Both steps of the resume run through
        // RunAsync, so their failures end up in Message.
        _ = ResumeAsync();
    }

    public string PanelUrl { get; private set; }
    public string Email { get => _email; set => Set(ref _email, value); }
    public string Message { get => _message; set => Set(ref _message, value); }

    public bool LoggedIn
    {
        get => _loggedIn;
        // ShowLogin is derived from LoggedIn, so it is raised only when Set reports a real change.
        private set { if (Set(ref _loggedIn, value)) Raise(nameof(ShowLogin)); }
    }
    public bool ShowLogin => !LoggedIn;
    public bool Loading { get => _loading; private set => Set(ref _loading, value); }

    public bool IsRunning
    {
        get => _isRunning;
        private set { if (Set(ref _isRunning, value)) Raise(nameof(StatusLabel)); }
    }
    public string StatusLabel => IsRunning ? "已连接" : "未连接";
    public string CurrentNode { get => _currentNode; private set => Set(ref _currentNode, value); }

    public bool HasAccountInfo { get => _hasAccountInfo; private set => Set(ref _hasAccountInfo, value); }
    public string RemainingTraffic { get => _remaining; private set => Set(ref _remaining, value); }
    public string TotalTraffic { get => _total; private set => Set(ref _total, value); }
    public string ExpiryText { get => _expiry; private set => Set(ref _expiry, value); }

    public bool SmartSelected => _mode == ProxyMode.Smart;
    public bool GlobalSelected => _mode == ProxyMode.Global;

    public string DownSpeed { get => _downSpeed; private set => Set(ref _downSpeed, value); }
    public string DownTotal { get => _downTotal; private set => Set(ref _downTotal, value); }
    public string UpSpeed { get => _upSpeed; private set => Set(ref _upSpeed, value); }
    public string UpTotal { get => _upTotal; private set => Set(ref _upTotal, value); }
    public int Connections { get => _connections; private set => Set(ref _connections, value); }
    public string ConnSummary { get => _connSummary; private set => Set(ref _connSummary, value); }

    public IReadOnlyList<ConnectionRow> ActiveConnections
    {
        get => _activeConnections;
        private set { if (Set(ref _activeConnections, value)) Raise(nameof(HasActiveConnections)); }
    }
    public bool HasActiveConnections => ActiveConnections.Count > 0;

    public IReadOnlyList<RegionSection> Sections { get => _sections; private set => Set(ref _sections, value); }
    /// <summary>
    /// Flattens the rows of every section, so nodes can be marked, found and tested across regions.
    /// </summary>
    private IEnumerable<NodeRow> AllNodes => Sections.SelectMany(s => s.Nodes);

    public ObservableCollection<string> ProxyRules { get; }
    public ObservableCollection<string> DirectRules { get; }

    private async Task ResumeAsync()
    {
        await RefreshSubscriptionAsync();
        // WantReconnect is set by a confirmed start and cleared by Disconnect. A session left
        // connected therefore reconnects at the next launch, even if the refresh failed, using the
        // cached profile.
        if (_prefs.WantReconnect) await ConnectAsync();
    }

    /// <summary>
    /// Wraps the public actions. Loading is true while the work runs. An HttpRequestException
    /// becomes a network-error Message, any other exception becomes its own text, and Loading is
    /// cleared even after a failure.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        Loading = true;
        try { await work(); }
        catch (HttpRequestException ex) { Message = "网络错误：" + ex.Message; }
        catch (Exception ex) { Message = ex.Message; }
        finally { Loading = false; }
    }

    public Task LoginAsync(string panel, string email, string password) => RunAsync(async () =>
    {
        // Empty fields stop here, before any request is sent.
        if (email.Length == 0 || password.Length == 0) { Message = "请输入邮箱和密码"; return; }
        var resp = await new XboardApi(Network.HttpClient, panel).LoginAsync(email, password);
        // A reply without a non-empty auth_data counts as a failure. The panel's message is shown
        // if there is one, otherwise a generic text.
        if (resp?.Data?.AuthData is not { Length: > 0 } auth) { Message = resp?.Message ?? "登录失败"; return; }
        // The session is saved before the subscription fetch, so a failed fetch still leaves the
        // user logged in.
        _prefs.SaveSession(panel, auth, email);
        PanelUrl = panel;
        Email = email;
        Message = "";
        LoggedIn = true;
        await FetchSubscriptionAsync();
    });

    /// <summary>
    /// LoginAsync calls FetchSubscriptionAsync directly, so a login and its fetch run inside one
    /// RunAsync.
    /// </summary>
    public Task RefreshSubscriptionAsync() => RunAsync(FetchSubscriptionAsync);

    private async Task FetchSubscriptionAsync()
    {
        var resp = await new XboardApi(Network.HttpClient, PanelUrl).GetSubscribeAsync(_prefs.AuthData ?? "");
        if (resp?.Data is not { } sub) { Message = resp?.Message ?? "获取订阅信息失败"; return; }
        // The remaining figure is TransferEnable minus U minus D. For example, 10737418240 -
        // 1073741824 - 2147483648 = 7516192768, shown as "7 GB".
        RemainingTraffic = FormatBytes(sub.TransferEnable - sub.U - sub.D);
        TotalTraffic = "共 " + FormatBytes(sub.TransferEnable);
        ExpiryText = sub.ExpiredAt is { } at
            ? DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("yyyy-MM-dd")
            : "长期有效";
        HasAccountInfo = true;
        // The account figures are already shown, and they stay shown when the link is missing.
        if (string.IsNullOrEmpty(sub.SubscribeUrl)) { Message = "面板没有给出订阅链接"; return; }
        _prefs.SaveSubscribeUrl(sub.SubscribeUrl);
        var profile = await new SubscriptionFetcher(Network.HttpClient).FetchSingBoxConfigAsync(sub.SubscribeUrl);
        // ShowNodes runs before the write, so a profile that fails to parse throws and never
        // replaces the saved file.
        ShowNodes(profile);
        File.WriteAllText(ProfilePath, profile);
        Message = "";
    }

    /// <summary>Node outbounds by region: "香港 01" and "香港 02" go under "香港".</summary>
    private void ShowNodes(string profile)
    {
        // Throws when the profile has no outbounds array. The constructor catches this, and
        // RunAsync turns it into Message.
        var outbounds = JsonNode.Parse(profile)!["outbounds"]!.AsArray();
        // Only the first selector counts. Its members get its tag as GroupTag, so a selection can
        // be sent to the core.
        var selector = outbounds.FirstOrDefault(o => TypeOf(o) == "selector");
        var groupTag = selector?["tag"]?.GetValue<string>();
        var members = selector?["outbounds"]?.AsArray().Select(m => m?.GetValue<string>()).ToHashSet() ?? [];
        // Every outbound that is not a group or utility type becomes a node row, including
        // outbounds outside the selector, which get a null GroupTag.
        var rows = outbounds
            .Where(o => TypeOf(o) is not ("selector" or "urltest" or "direct" or "block" or "dns"))
            .Select(o => o!["tag"]!.GetValue<string>())
            .Select(tag => new NodeRow(members.Contains(tag) ? groupTag : null, tag))
            .ToList();
        _profile = profile;
        // The region key drops a trailing number together with any spaces, underscores, hyphens or
        // # before it: "JP_2" becomes "JP". An all-digit tag such as "123" would leave an empty
        // key, so it keeps its own tag. Groups keep the order in which they first appear.
        Sections = rows
            .GroupBy(r => Regex.Replace(r.Tag, @"[\s_\-#]*\d+$", "") is { Length: > 0 } region ? region : r.Tag)
            .Select(g => new RegionSection(g.Key, g.ToList()))
            .ToList();
        // Marks the saved last node if it still exists, otherwise the first row, otherwise
        // nothing.
        MarkCurrent((rows.FirstOrDefault(r => r.Tag == _prefs.LastNodeTag) ?? rows.FirstOrDefault())?.Tag ?? "");
    }

    private void MarkCurrent(string tag)
    {
        foreach (var node in AllNodes) node.IsCurrent = node.Tag == tag;
        CurrentNode = tag;
    }

    private static string? TypeOf(JsonNode? outbound) => outbound?["type"]?.GetValue<string>();

    public Task ConnectAsync() => RunAsync(StartCoreAsync);

    /// <summary>
    /// Steps, in order: refuse without a profile, make sure the passwordless rule exists, write the
    /// rewritten config with the chosen node as selector default, start the core, then poll the
    /// clash API until it answers.
    /// </summary>
    private async Task StartCoreAsync()
    {
        if (_profile is null) { Message = "还没有节点，请先刷新订阅"; return; }
        if (!SingBoxController.Passwordless)
        {
            // Runs off the UI thread because the install blocks until the admin prompt is
            // answered.
            var (ok, msg) = await Task.Run(SingBoxController.InstallPasswordless);
            if (!ok) { Message = msg; return; }
        }
        // ConfigProcessor takes the custom domains through static properties, so they must be set
        // before Fix reads them.
        ConfigProcessor.ExtraProxyDomains = ProxyRules.ToList();
        ConfigProcessor.ExtraDirectDomains = DirectRules.ToList();
        var root = JsonNode.Parse(ConfigProcessor.Fix(_profile, _mode == ProxyMode.Global))!.AsObject();
        var outbounds = root["outbounds"]!.AsArray();
        // Only a current node that belongs to a selector can become that selector's default.
        // Otherwise the profile's own default stays.
        var current = AllNodes.FirstOrDefault(n => n.IsCurrent && n.GroupTag != null);
        var selector = outbounds.FirstOrDefault(o => TypeOf(o) == "selector" && o!["tag"]?.GetValue<string>() == current?.GroupTag);
        if (selector is not null) selector["default"] = current!.Tag;
        // Read from the rewritten config, because ShowStats compares connection chains against it.
        // Falls back to "direct".
        _directTag = ConfigProcessor.OutboundTagOfType(root, "direct") ?? "direct";
        File.WriteAllText(RunConfigPath, root.ToJsonString());

        SingBoxController.Start(RunConfigPath);
        // Retries every 200 ms. It stops with the core's stderr if the process has exited, or
        // stops the core after 50 waits, which is about 10 s plus request time.
        for (var tries = 0; !await ClashReadyAsync(); tries++)
        {
            if (!SingBoxController.IsRunning) { Message = "内核启动失败：" + SingBoxController.ErrorOutput; return; }
            if (tries == 50) { SingBoxController.Stop(); Message = "内核启动超时：clash API 没有响应"; return; }
            await Task.Delay(200);
        }
        IsRunning = true;
        Message = "";
        // Only a confirmed start marks the session for reconnection at the next launch.
        _prefs.WantReconnect = true;
        _statsCts = new CancellationTokenSource();
        // Not awaited. The poll ends when StopCore cancels this token.
        _ = PollStatsAsync(_statsCts.Token);
    }

    private void StopCore()
    {
        // The poll is cancelled before the core stops. Resetting the totals to -1 makes the next
        // run's first speed read 0.
        _statsCts?.Cancel();
        _statsCts = null;
        SingBoxController.Stop();
        IsRunning = false;
        _lastDown = _lastUp = -1;
        DownSpeed = DownTotal = UpSpeed = UpTotal = ConnSummary = "";
        Connections = 0;
        ActiveConnections = [];
    }

    public void Disconnect()
    {
        StopCore();
        // Only an explicit disconnect clears WantReconnect. A restart, which goes through StopCore
        // alone, keeps it.
        _prefs.WantReconnect = false;
    }

    /// <summary>A mode or rule change reaches a running core only through a restart.</summary>
    private async Task RestartIfRunningAsync()
    {
        // StartCoreAsync rereads the mode, both rule lists and the current node, which is how a
        // change takes effect.
        if (!IsRunning) return;
        StopCore();
        await StartCoreAsync();
    }

    public Task SelectNodeAsync(string group, string tag) => RunAsync(async () =>
    {
        // Saved and marked even while disconnected, so the next start uses this node as its
        // selector's default.
        _prefs.SaveLastNode(group, tag);
        MarkCurrent(tag);
        // While running, the core's selector is switched at once through the clash API, with no
        // restart.
        if (IsRunning) await ClashAsync(HttpMethod.Put, "proxies/" + Uri.EscapeDataString(group), new JsonObject { ["name"] = tag });
    });

    public Task UrlTestAsync() => RunAsync(async () =>
    {
        if (!IsRunning) { Message = "请先连接，测速经由内核进行"; return; }
        // All nodes are tested in parallel. Each shows an ellipsis while pending, then the delay
        // in ms, or the timeout text when the request fails or returns an error status.
        await Task.WhenAll(AllNodes.Select(async node =>
        {
            node.Latency = "…";
            try
            {
                var result = await ClashAsync(HttpMethod.Get,
                    $"proxies/{Uri.EscapeDataString(node.Tag)}/delay?url={Uri.EscapeDataString(DelayTestUrl)}&timeout=5000");
                node.Latency = $"{result?["delay"]} ms";
            }
            catch (HttpRequestException) { node.Latency = "超时"; }
        }));
    });

    public Task SetProxyModeAsync(ProxyMode mode) => RunAsync(async () =>
    {
        // Choosing the mode already in use returns early, so no restart happens.
        if (_mode == mode) return;
        _mode = mode;
        Raise(nameof(SmartSelected));
        Raise(nameof(GlobalSelected));
        await RestartIfRunningAsync();
    });

    /// <summary>
    /// Added domains are trimmed. Removal matches the string exactly as it appears in the list.
    /// </summary>
    public Task AddProxyRuleAsync(string domain)
        => EditRulesAsync(ProxyRules, l => _prefs.CustomProxyDomains = l, domain.Trim(), add: true);
    public Task RemoveProxyRuleAsync(string domain)
        => EditRulesAsync(ProxyRules, l => _prefs.CustomProxyDomains = l, domain, add: false);
    public Task AddDirectRuleAsync(string domain)
        => EditRulesAsync(DirectRules, l => _prefs.CustomDirectDomains = l, domain.Trim(), add: true);
    public Task RemoveDirectRuleAsync(string domain)
        => EditRulesAsync(DirectRules, l => _prefs.CustomDirectDomains = l, domain, add: false);

    private Task EditRulesAsync(ObservableCollection<string> rules, Action<List<string>> save, string domain, bool add)
        => RunAsync(async () =>
        {
            // Returns without a save or restart for an empty or duplicate add, and for the removal
            // of a domain that is not in the list.
            if (add ? domain.Length == 0 || rules.Contains(domain) : !rules.Remove(domain)) return;
            if (add) rules.Add(domain);
            // The whole list is copied into prefs on every change.
            save(rules.ToList());
            await RestartIfRunningAsync();
        });

    public void Logout()
    {
        // Disconnect runs first, so the core stops and WantReconnect is cleared before prefs are
        // wiped.
        Disconnect();
        _prefs.Clear();
        _profile = null;
        Sections = [];
        HasAccountInfo = false;
        Message = "";
        LoggedIn = false;
    }

    private async Task PollStatsAsync(CancellationToken ct)
    {
        // Ticks once a second. Each tick reads a snapshot of the core's connections.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                JsonNode? stats;
                try { stats = await ClashAsync(HttpMethod.Get, "connections", ct: ct); }
                catch (HttpRequestException) { continue; } // 内核一时没响应，下一秒再取
                // A reply that arrives after cancellation is dropped, so it cannot refill the
                // fields that StopCore just cleared.
                if (!ct.IsCancellationRequested && stats is not null) ShowStats(stats);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void ShowStats(JsonNode stats)
    {
        // The totals are cumulative bytes, and the speed is the difference from the previous
        // one-second sample: 5000 then 7048 gives "2 KB/s".
        var down = stats["downloadTotal"]?.GetValue<long>() ?? 0;
        var up = stats["uploadTotal"]?.GetValue<long>() ?? 0;
        DownSpeed = FormatBytes(_lastDown < 0 ? 0 : down - _lastDown) + "/s";
        UpSpeed = FormatBytes(_lastUp < 0 ? 0 : up - _lastUp) + "/s";
        DownTotal = FormatBytes(down);
        UpTotal = FormatBytes(up);
        _lastDown = down;
        _lastUp = up;

        // A connection counts as proxied unless its chain contains the direct tag. Its route then
        // shows the first chain entry.
        var rows = (stats["connections"] as JsonArray ?? []).Select(c =>
        {
            var meta = c?["metadata"];
            var chains = (c?["chains"] as JsonArray ?? []).Select(x => x?.GetValue<string>()).ToList();
            var proxied = !chains.Contains(_directTag);
            // Uses the host name, and falls back to the destination IP when the name is empty or
            // missing.
            var host = meta?["host"]?.ToString() is { Length: > 0 } name ? name : meta?["destinationIP"]?.ToString();
            return new ConnectionRow($"{host}:{meta?["destinationPort"]}",
                proxied ? "代理 · " + chains.FirstOrDefault() : "直连", proxied);
        }).ToList();
        Connections = rows.Count;
        ActiveConnections = rows;
        ConnSummary = $"代理 {rows.Count(r => r.IsProxy)} · 直连 {rows.Count(r => !r.IsProxy)}";
    }

    /// <summary>
    /// Calls the core's clash API at the address and with the secret that ConfigProcessor provides.
    /// A non-success status throws HttpRequestException, and an empty body returns null.
    /// </summary>
    private static async Task<JsonNode?> ClashAsync(HttpMethod method, string path, JsonNode? body = null,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, $"http://{ConfigProcessor.ClashController}/{path}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ConfigProcessor.ClashSecret);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await Network.HttpClient.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var text = await resp.Content.ReadAsStringAsync(ct);
        return text.Length > 0 ? JsonNode.Parse(text) : null;
    }

    /// <summary>
    /// Any success reply means the core is up. Only an HttpRequestException counts as not ready;
    /// other exceptions reach RunAsync.
    /// </summary>
    private static async Task<bool> ClashReadyAsync()
    {
        try { await ClashAsync(HttpMethod.Get, "proxies"); return true; }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>
    /// Divides by 1024 up to TB and prints at most two decimals: 1536 gives "1.5 KB". Negative
    /// values keep their sign and are scaled by their magnitude.
    /// </summary>
    private static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var i = 0;
        for (; Math.Abs(bytes) >= 1024 && i < units.Length - 1; i++) bytes /= 1024;
        return $"{bytes:0.##} {units[i]}";
    }
}
