/*
 * Keeps the login session, subscription link, last node, reconnect flag and custom domain lists in
 * one JSON file under the roaming application data folder. The constructor loads the file once.
 * Every setter and Save method changes the in-memory object and then rewrites the whole file.
 * Clear drops the session but carries the two domain lists over.
 */
using System.Text.Json;

namespace XboardVpn.Data;

/// <summary>本地持久化：登录会话、面板地址、偏好设置。</summary>
public sealed class AppPrefs
{
    /// <summary>
    /// Property names become the JSON keys, so renaming a property leaves its stored value unread
    /// on the next load.
    /// </summary>
    private sealed class Session
    {
        public string? PanelUrl { get; set; }
        public string? AuthData { get; set; }
        public string? SubscribeUrl { get; set; }
        public string? Email { get; set; }
        public List<string>? CustomProxyDomains { get; set; }
        public List<string>? CustomDirectDomains { get; set; }
        public string? LastNodeGroup { get; set; }
        public string? LastNodeTag { get; set; }
        public bool WantReconnect { get; set; }
    }

    internal static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "XboardVpn");
    private static readonly string FilePath = Path.Combine(Dir, "prefs.json");

    private Session _session = new();

    public AppPrefs() { Load(); }

    public string? PanelUrl => _session.PanelUrl;
    public string? AuthData => _session.AuthData;
    public string? SubscribeUrl => _session.SubscribeUrl;
    public string? Email => _session.Email;
    public List<string> CustomProxyDomains
    {
        // The getter creates and keeps an empty list when none exists but does not persist it.
        // Edits made to the returned list in place reach disk only on the next Persist call.
        get { return _session.CustomProxyDomains ??= new(); }
        set { _session.CustomProxyDomains = value; Persist(); }
    }
    public List<string> CustomDirectDomains
    {
        get { return _session.CustomDirectDomains ??= new(); }
        set { _session.CustomDirectDomains = value; Persist(); }
    }

    public string? LastNodeGroup { get => _session.LastNodeGroup; set { _session.LastNodeGroup = value; Persist(); } }
    public string? LastNodeTag { get => _session.LastNodeTag; set { _session.LastNodeTag = value; Persist(); } }
    public bool WantReconnect { get => _session.WantReconnect; set { _session.WantReconnect = value; Persist(); } }
    /// <summary>
    /// Sets both node fields and writes the file once instead of twice.
    /// </summary>
    public void SaveLastNode(string group, string node) { _session.LastNodeGroup = group; _session.LastNodeTag = node; Persist(); }

    private void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                _session = JsonSerializer.Deserialize<Session>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* 文件损坏按全新状态处理 */ }
    }

    private void Persist()
    {
        // There is no try here. An IO failure throws to the caller of the setter or Save method
        // after the in-memory value has already changed.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_session));
    }

    public void SaveSession(string panel, string auth, string email)
    {
        _session.PanelUrl = panel;
        _session.AuthData = auth;
        _session.Email = email;
        Persist();
    }

    public void SaveSubscribeUrl(string url)
    {
        _session.SubscribeUrl = url;
        Persist();
    }

    public void Clear()
    {
        // 退出登录只清 token，理应保留用户配置（域名分流、面板地址等）
        _session = new Session { CustomProxyDomains = _session.CustomProxyDomains, CustomDirectDomains = _session.CustomDirectDomains };
        Persist();
    }
}
