/*
 * Adds port hopping to the hysteria2 outbounds of a sing-box profile. The panel's sing-box JSON
 * leaves server_ports out, so the hop ports are taken from the same subscription in its other
 * formats: the clash-style YAML (ports: 443-500) or the share links (mport=443-500).
 */
using System.Text.Json.Nodes;
using YamlDotNet.RepresentationModel;

namespace XboardVpn.Net;

public static class Hy2PortHop
{
    private sealed record Hop(string Ports, string? Interval);

    private sealed record Link(string Tag, string Server, string Port, Hop Hop);

    /// <summary>
    /// For each hysteria2/hysteria outbound without server_ports: the clash proxy of the same name,
    /// else the share link whose #fragment is the tag, else one with the same server and port.
    /// Text that can't be read is passed over; an outbound with no hop info stays as it was.
    /// </summary>
    public static string Enrich(string singBoxJson, string? clash, string? shares)
    {
        JsonObject root;
        try { root = JsonNode.Parse(singBoxJson)!.AsObject(); }
        catch { return singBoxJson; }
        if (root["outbounds"] is not JsonArray outbounds) return singBoxJson;

        var clashHops = ReadClash(clash);
        var links = ReadShares(shares);
        var changed = false;
        foreach (var node in outbounds)
        {
            if (node is not JsonObject ob) continue;
            if (ob["type"]?.GetValue<string>() is not ("hysteria2" or "hysteria")) continue;
            if (ob.ContainsKey("server_ports")) continue;

            var tag = ob["tag"]?.GetValue<string>() ?? "";
            var server = ob["server"]?.GetValue<string>() ?? "";
            var port = ob["server_port"]?.ToString() ?? "";
            var hop = clashHops.GetValueOrDefault(tag)
                      ?? links.FirstOrDefault(l => l.Tag == tag)?.Hop
                      ?? links.FirstOrDefault(l => l.Server == server && l.Port == port)?.Hop;
            var ranges = hop is null ? null : ToRanges(hop.Ports);
            if (ranges is null) continue;

            ob["server_ports"] = ranges;
            if (hop!.Interval is not null) ob["hop_interval"] = hop.Interval;
            changed = true;
        }
        return changed ? root.ToJsonString() : singBoxJson;
    }

    /// <summary>"443-500,600" → ["443:500", "600:600"]; null when any part is not a port range.</summary>
    private static JsonArray? ToRanges(string ports)
    {
        var ranges = new JsonArray();
        foreach (var part in ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length > 2 || !ends.All(e => ushort.TryParse(e, out var p) && p > 0)) return null;
            ranges.Add($"{ends[0]}:{ends[^1]}");
        }
        return ranges.Count > 0 ? ranges : null;
    }

    private static Dictionary<string, Hop> ReadClash(string? yaml)
    {
        var hops = new Dictionary<string, Hop>();
        if (string.IsNullOrWhiteSpace(yaml)) return hops;
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(yaml));
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode map) return hops;
            if (!map.Children.TryGetValue(new YamlScalarNode("proxies"), out var proxies) || proxies is not YamlSequenceNode list)
                return hops;
            foreach (var proxy in list.Children.OfType<YamlMappingNode>())
            {
                var name = Scalar(proxy, "name");
                var ports = Scalar(proxy, "ports");
                if (name is null || ports is null) continue;
                // clash 的 hop-interval 是秒数，sing-box 要带单位的时长
                var interval = Scalar(proxy, "hop-interval");
                if (interval is not null && interval.All(char.IsDigit)) interval += "s";
                hops.TryAdd(name, new Hop(ports, interval));
            }
        }
        catch { /* 读不懂的 YAML 当作没有 */ }
        return hops;
    }

    private static string? Scalar(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(new YamlScalarNode(key), out var value) && value is YamlScalarNode s ? s.Value : null;

    private static List<Link> ReadShares(string? shares)
    {
        var links = new List<Link>();
        if (string.IsNullOrWhiteSpace(shares)) return links;
        foreach (var line in shares.Split('\n'))
        {
            if (!Uri.TryCreate(line.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("hysteria2" or "hy2"))
                continue;
            var mport = uri.Query.TrimStart('?').Split('&')
                .Select(p => p.Split('=', 2))
                .FirstOrDefault(kv => kv.Length == 2 && kv[0] == "mport")?[1];
            if (string.IsNullOrEmpty(mport)) continue;
            links.Add(new Link(Uri.UnescapeDataString(uri.Fragment.TrimStart('#')), uri.Host.Trim('[', ']'),
                uri.Port.ToString(), new Hop(Uri.UnescapeDataString(mport), null)));
        }
        return links;
    }
}
