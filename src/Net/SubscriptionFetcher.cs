/*
 * Builds the proxy configuration for a subscription link by downloading it in several formats. The
 * JSON format is required and must contain an outbounds key. The share-link and clash-style
 * formats are optional, each tried through its own fallback chain, and all three results go to
 * Hy2PortHop.Enrich. The enriched result is summarized into a diagnostic file before it is
 * returned, and that step never stops the caller. Every request rewrites the flag query parameter
 * to choose the format and sends a matching User-Agent.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace XboardVpn.Net;

/// <summary>
/// 把订阅链接解析为可直接交给 sing-box 的节点。
///
/// 订阅要求带 <c>?flag=sing-box</c> 才返回 JSON，因此这里自己完成两件事：
/// 1. 带正确的 flag 拉取，确保拿到的是 JSON；
/// 2. 把本段端口跳跃写进出站 —— sing-box 1.11 只支持逗号分隔的列表，
///    不认 Mihomo/Clash 支持的 <c>443-500</c> 区间语法。
/// </summary>
public sealed class SubscriptionFetcher
{
    private readonly HttpClient _client;

    public SubscriptionFetcher(HttpClient? client = null)
    {
        // Uses the shared Network.HttpClient when no client is passed in.
        _client = client ?? Network.HttpClient;
    }

    /// <summary>返回可直接写进配置文件的 sing-box JSON。</summary>
    public async Task<string> FetchSingBoxConfigAsync(string subscribeUrl, CancellationToken ct = default)
    {
        var raw = await FetchTextAsync(subscribeUrl, "sing-box", "sing-box", ct).ConfigureAwait(false);
        // This is a text check, not a parse: any body containing the quoted outbounds key passes,
        // and an HTML or error page fails here with a readable message.
        if (!raw.Contains("\"outbounds\""))
            throw new InvalidOperationException("订阅返回的不是有效的 sing-box 配置");
        // Each ?? moves on to the next format only when the previous fetch returned null, which
        // happens after three failed or blank attempts.
        var shares = await TryFetchTextAsync(subscribeUrl, "v2ray", "v2ray", ct).ConfigureAwait(false)
                     ?? await TryFetchTextAsync(subscribeUrl, "shadowrocket", "shadowrocket", ct).ConfigureAwait(false);
        // Mihomo/Clash 原生支持 443-500；sing-box 1.11 只吃逗号列表。
        var clash = await TryFetchTextAsync(subscribeUrl, "meta", "clash-meta", ct).ConfigureAwait(false)
                    ?? await TryFetchTextAsync(subscribeUrl, "meta", "ClashMeta", ct).ConfigureAwait(false)
                    ?? await TryFetchTextAsync(subscribeUrl, "clash", "clash", ct).ConfigureAwait(false);
        // Shares may be null when both share formats failed, and DecodeMaybeBase64 returns that
        // null unchanged.
        var enriched = Hy2PortHop.Enrich(raw, clash, DecodeMaybeBase64(shares));
        // Runs after enrichment, so the file records the port fields that are actually returned.
        WriteHopDebug(enriched);
        return enriched;
    }

    /// <summary>诊断日志：记录每个 Hy2 出站实际带了哪些端口跳跃字段。放在
    /// LocalAppData\FeiXiang\hy2-ports.json，用于判断复制包是否带齐了端口集。</summary>
    private static void WriteHopDebug(string singBoxJson)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "FeiXiang");
            Directory.CreateDirectory(dir);
            // A parse error or a non-object root throws here and ends in the catch below, so no
            // file is written and any earlier one stays.
            var root = System.Text.Json.Nodes.JsonNode.Parse(singBoxJson)?.AsObject();
            if (root?["outbounds"] is not System.Text.Json.Nodes.JsonArray outs) return;
            var hy2 = new System.Text.Json.Nodes.JsonArray();
            foreach (var o in outs)
            {
                if (o is not System.Text.Json.Nodes.JsonObject ob) continue;
                // sing-box 1.13 把 hysteria2 改成 type="hysteria"，两者都算
                if (ob["type"]?.GetValue<string>() is not ("hysteria2" or "hysteria")) continue;
                // DeepClone is needed because a JsonNode can belong to only one parent, and the
                // originals are still attached to the outbound.
                hy2.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["tag"] = ob["tag"]?.GetValue<string>() ?? "",
                    ["server"] = ob["server"]?.GetValue<string>() ?? "",
                    ["server_port"] = ob["server_port"]?.DeepClone(),
                    ["server_ports"] = ob["server_ports"]?.DeepClone(),
                    ["hop_interval"] = ob["hop_interval"]?.DeepClone(),
                });
            }
            File.WriteAllText(Path.Combine(dir, "hy2-ports.json"), hy2.ToJsonString());
        }
        catch (Exception ex)
        {
            Trace.WriteLine("WriteHopDebug failed: " + ex.Message);  // 调试信息不影响连接
        }
    }

    /// <summary>下载必需的文本内容；失败直接抛出。</summary>
    private async Task<string> FetchTextAsync(string subscribeUrl, string flag, string userAgent, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, WithFlag(subscribeUrl, flag));
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        using var resp = await _client.SendAsync(req, ct).ConfigureAwait(false);
        // The required JSON gets a single attempt, and any non-success status aborts the whole
        // fetch.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"订阅获取失败: HTTP {resp.StatusCode}");
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>可选内容：失败或为空时返回 null，避免干扰主流程。</summary>
    private async Task<string?> TryFetchTextAsync(string subscribeUrl, string flag, string userAgent, CancellationToken ct)
    {
        // Up to three attempts. A non-success status, a blank body or any exception other than the
        // caller's cancellation moves on to the next try, and null is returned after the third.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, WithFlag(subscribeUrl, flag));
                req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                using var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;
                var content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(content)) return content;
            }
            catch when (!ct.IsCancellationRequested) { }
        }
        return null;
    }

    /// <summary>替换或追加 flag 参数，保留已有的其余参数。</summary>
    private static string WithFlag(string url, string flag)
    {
        // Example: "s?token=a&flag=clash" matches "&flag=clash" and becomes "s?token=a&", which is
        // trimmed to "s?token=a". "s?flag=v&token=a" matches "?flag=v&" and also becomes
        // "s?token=a".
        var cleaned = Regex.Replace(url, "([?&])flag=[^&]*&?",
            m => m.Groups[1].Value == "?" ? "?" : "&").TrimEnd('?', '&');
        // If cleaning removed the only parameter, the question mark went with it, so the separator
        // becomes "?".
        var sep = cleaned.Contains('?') ? "&" : "?";
        return cleaned + sep + "flag=" + flag;
    }

    /// <summary>v2ray 订阅返回的是 Base64 编码的分享链接。</summary>
    private static string DecodeMaybeBase64(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;
        var t = text.Trim();
        // Text that already holds a scheme separator is taken as plain share links and is not
        // decoded.
        if (t.Contains("hysteria2://", StringComparison.OrdinalIgnoreCase) || t.Contains("://"))
            return t;
        try
        {
            // Invalid Base64 throws FormatException, which is caught below. Decoded text without
            // "://" is also discarded, and the trimmed original is returned.
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(t));
            if (decoded.Contains("://")) return decoded;
        }
        catch { }
        return t;
    }
}
