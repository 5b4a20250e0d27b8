/*
 * Takes a sing-box profile as JSON text and returns it rewritten, or returns the input unchanged
 * if any step throws. Fix parses the text once into a mutable JsonObject tree and passes that same
 * root through the helpers in a fixed order: optional global-mode pruning, rule-set mirroring,
 * legacy DNS/inbound/outbound migration, TUN adjustments, default route and QUIC reject,
 * forced-domain rules, hysteria2 dial settings, and finally the clash API block. Later steps
 * depend on earlier ones; for example, the forced-domain rules anchor after the sniff action that
 * the inbound migration may create. Hysteria2 binding reads the host's live interfaces, and the
 * static domain lists are read fresh on each call.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace XboardVpn.Net;

/// <summary>
/// Rewrites a sing-box profile before handing it to the core: migrates legacy
/// syntax, mirrors rule-set downloads, adjusts the TUN inbound and adds the
/// clash API.
/// </summary>
public static partial class ConfigProcessor
{
    /// <summary>Fixed clash API controller the manager polls for live speed.</summary>
    public const string ClashController = "127.0.0.1:39090";
    /// <summary>
    /// Written next to ClashController into experimental.clash_api on every successful Fix, so
    /// whatever polls the controller must present this same value.
    /// </summary>
    public const string ClashSecret = "xboard-vpn";

    /// <summary>
    /// Forced through the proxy unless the identical string also appears in ExtraDirectDomains;
    /// ForceProxyDomains merges it with ExtraProxyDomains.
    /// </summary>
    private static readonly string[] BuiltInProxyDomains = { "iyf.tv" };

    /// <summary>
    /// Static and settable, and read fresh on each Fix call; blank entries are ignored. Assigning
    /// null makes the Concat in ForceProxyDomains throw, which Fix catches, returning the
    /// unmodified profile.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ExtraProxyDomains { get; set; }
        = Array.Empty<string>();

    /// <summary>
    /// Domains sent to the direct outbound by ForceDirectForDomains. An entry here also removes the
    /// identical entry from the proxy list, so direct wins; blank entries are skipped.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ExtraDirectDomains { get; set; }
        = Array.Empty<string>();

    /// <summary>Built-in and extra proxy domains, minus any that are forced direct.</summary>
    private static System.Collections.Generic.IEnumerable<string> ForceProxyDomains
        => BuiltInProxyDomains.Concat(ExtraProxyDomains)
            .Where(d => !string.IsNullOrWhiteSpace(d) && !ForceDirectDomains.Contains(d))
            .Distinct();

    /// <summary>
    /// Distinct collapses duplicates. The match against the proxy list is exact and case-sensitive,
    /// so "Example.com" here would not remove "example.com" there.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> ForceDirectDomains
        => ExtraDirectDomains
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct();

    /// <summary>
    /// Groups 1 to 3 capture owner, repository and branch. Only the prefix up to the branch's
    /// trailing slash is matched, so the file path passes through Mirror unchanged.
    /// </summary>
    [GeneratedRegex(@"https://raw\.githubusercontent\.com/([^/]+)/([^/]+)/([^/]+)/")]
    private static partial Regex RawGithub();

    /// <summary>
    /// Returns the rewritten profile. The steps share one tree in a set order: global pruning sees
    /// the profile's own rules before migration, and the QUIC reject is inserted at index 0 after
    /// the inbound migration has put resolve/sniff at the front, giving e.g. [udp/443 reject,
    /// resolve, sniff, ...].
    /// </summary>
    public static string Fix(string configJson, bool globalMode = false)
    {
        try
        {
            // A literal null document leaves the ! operand null, and a non-object root makes
            // AsObject throw; both cases land in the catch below.
            var root = JsonNode.Parse(configJson)!.AsObject();

            // Looked up once, before migration; the global-mode and forced-direct helpers receive
            // this value, and it stays null when no direct outbound has a tag.
            var directTag = OutboundTagOfType(root, "direct");

            if (globalMode)
            {
                // Global routing: everything through the proxy except whatever is
                // explicitly marked direct (private IPs, DNS handling).
                ApplyGlobalMode(root, directTag);
            }

            // Rule-set downloads from raw.githubusercontent.com are fetched through
            // the jsDelivr mirror instead, and always via the direct outbound.
            if (root["route"]?["rule_set"] is JsonArray ruleSets)
            {
                foreach (var node in ruleSets)
                {
                    if (node is not JsonObject rs) continue;
                    // A url that is not a JSON string makes GetValue throw, which aborts the whole
                    // rewrite via the catch.
                    var url = rs["url"]?.GetValue<string>() ?? "";
                    if (url.Contains("raw.githubusercontent.com"))
                        rs["url"] = Mirror(url);
                    // Without a tagged direct outbound, download_detour is left as the profile set
                    // it.
                    if (directTag is not null)
                        rs["download_detour"] = directTag;
                }
            }

            // Prefer IPv4 name resolution.
            if (root["dns"] is JsonObject dns)
                dns["strategy"] = "ipv4_only";

            // Each of the three migrations may create or edit route; a route object created here
            // is then seen by the final/QUIC block below.
            MigrateLegacyDns(root);
            MigrateLegacyInbounds(root);
            MigrateLegacyOutbounds(root);

            // TUN inbound: gvisor stack, no strict route, default interface name.
            if (root["inbounds"] is JsonArray inbounds)
            {
                foreach (var node in inbounds)
                {
                    if (node is not JsonObject ib) continue;
                    // Only tun inbounds are touched. The IPv6 strip works on address/route_address
                    // as merged from the inet4_/inet6_ keys by MigrateLegacyInbounds just above.
                    if (ib["type"]?.GetValue<string>() == "tun")
                    {
                        ib["stack"] = "gvisor";
                        ib["strict_route"] = false;
                        // 1400 (not 1500) leaves headroom for QUIC-over-UDP when the
                        // path MTU is smaller.
                        ib.Remove("interface_name");
                        ib["mtu"] = 1400;

                        // Drop IPv6 from the TUN entirely.
                        StripIPv6(ib, "address");
                        StripIPv6(ib, "route_address");
                    }
                }
            }

            // Unmatched traffic goes through the selector. Only applies when the
            // profile has no "final".
            if (root["route"] is JsonObject route)
            {
                // When ApplyGlobalMode has already set final, this branch does nothing.
                var finalTag = route["final"]?.GetValue<string>() ?? "";
                if (finalTag.Length == 0)
                {
                    var selectorTag = OutboundTagOfType(root, "selector");
                    if (selectorTag is not null)
                        route["final"] = selectorTag;
                }

                // Reject QUIC (UDP/443) so clients fall back to TCP.
                if (route["rules"] is JsonArray rules)
                {
                    // Inserted at index 0, so it precedes the resolve/sniff rules and every later
                    // insertion. Without a rules array, no reject rule is added.
                    rules.Insert(0, new JsonObject
                    {
                        ["network"] = "udp",
                        ["port"] = 443,
                        ["action"] = "reject",
                    });
                }
            }

            // Proxy rules go in first and direct rules second at the same positions, so the direct
            // rule ends up ahead of the proxy rule in both route.rules and dns.rules.
            ForceProxyForDomains(root);
            ForceDirectForDomains(root, directTag);

            PreferIPv6DialForHysteria2(root);

            // Clash API for the tray's live speed display.
            var experimental = root["experimental"] as JsonObject ?? new JsonObject();
            experimental["clash_api"] = new JsonObject
            {
                ["external_controller"] = ClashController,
                ["secret"] = ClashSecret,
            };
            if (root["experimental"] is not JsonObject) root["experimental"] = experimental;

            // ToJsonString with no options emits compact, unindented JSON.
            return root.ToJsonString();
        }
        catch
        {
            return configJson; // on any parse/edit hiccup, hand over the original rather than a broken config
        }
    }

    /// <summary>
    /// Sets route.final to the first tagged selector, then drops domain-based rules aimed at the
    /// direct outbound. Backward loops keep RemoveAt from shifting unvisited indices. E.g.
    /// {rule_set:"cn", outbound:"direct"} is removed, while {ip_is_private:true, outbound:"direct"}
    /// and {rule_set:"cn", ip_cidr:[...], outbound:"direct"} stay. geoip counts as a domain key
    /// here, and a null directTag keeps every route rule.
    /// </summary>
    private static void ApplyGlobalMode(JsonObject root, string? directTag)
    {
        var route = root["route"] as JsonObject;
        if (route is null) return;

        // Unmatched traffic goes through the selector, not direct.
        var selectorTag = OutboundTagOfType(root, "selector");
        if (selectorTag is not null) route["final"] = selectorTag;

        // Without a rules array, the DNS pass below is skipped as well.
        if (route["rules"] is not JsonArray rules) return;

        // Drop domain-based direct rules. Keep DNS handling and ip-based direct
        // rules (private networks, explicit CIDRs).
        for (var i = rules.Count - 1; i >= 0; i--)
        {
            if (rules[i] is not JsonObject r) continue;
            var outbound = r["outbound"]?.GetValue<string>() ?? "";
            var isDirect = directTag is not null && outbound == directTag;
            var isDomainRule = r.ContainsKey("rule_set") || r.ContainsKey("geosite") ||
                               r.ContainsKey("geoip") || r.ContainsKey("domain_suffix") ||
                               r.ContainsKey("domain") || r.ContainsKey("domain_keyword");
            var isKeptRule = r["protocol"]?.GetValue<string>() == "dns" ||
                             outbound == "dns" ||
                             r["action"]?.GetValue<string>() == "hijack-dns" ||
                             r["ip_is_private"]?.GetValue<bool>() == true ||
                             r.ContainsKey("ip_cidr");
            if (isDirect && isDomainRule && !isKeptRule)
                rules.RemoveAt(i);
        }

        // Drop DNS server rules that route matching queries to the direct DNS
        // server, otherwise DNS still exits via the direct path.
        if (root["dns"] is not JsonObject dns || dns["rules"] is not JsonArray dnsRules)
            return;
        // Only domain-matching DNS rules aimed at the first server detoured via direct are
        // dropped; rules for other servers stay.
        var localServer = LocalDnsTag(root, directTag);
        if (localServer is null) return;
        for (var i = dnsRules.Count - 1; i >= 0; i--)
        {
            if (dnsRules[i] is not JsonObject r) continue;
            var isDomainQuery = r.ContainsKey("rule_set") || r.ContainsKey("geosite") ||
                                r.ContainsKey("domain") || r.ContainsKey("domain_suffix");
            var server = r["server"]?.GetValue<string>();
            if (isDomainQuery && server == localServer)
                dnsRules.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns the tag of the first DNS server whose detour equals directTag. If that server has no
    /// tag, the result is null even when a later server would match. Fake-IP and rcode servers are
    /// not skipped, unlike in DirectDnsTag.
    /// </summary>
    private static string? LocalDnsTag(JsonObject root, string? directTag)
    {
        if (directTag is null) return null;
        if (root["dns"]?["servers"] is not JsonArray servers) return null;

        foreach (var node in servers)
        {
            if (node is not JsonObject s) continue;
            // DNS server detoured through the direct outbound.
            if (s["detour"]?.GetValue<string>() != directTag) continue;
            return s["tag"]?.GetValue<string>();
        }
        return null;
    }

    /// <summary>Legacy inbounds: address instead of inet4_address, and no
    /// per-inbound sniff flags - those are route rule actions now.</summary>
    private static void MigrateLegacyInbounds(JsonObject root)
    {
        if (root["inbounds"] is not JsonArray inbounds) return;

        // Flags are pooled across all inbounds, so a sniff flag on any one inbound yields a single
        // sniff rule for the whole route.
        var hadSniff = false;
        var hadDomainStrategy = false;
        foreach (var node in inbounds)
        {
            if (node is not JsonObject ib) continue;

            if (ib.Remove("sniff")) hadSniff = true;
            ib.Remove("sniff_override_destination");
            ib.Remove("sniff_timeout");
            ib.Remove("udp_disable_domain_unmapping");
            if (ib.Remove("domain_strategy")) hadDomainStrategy = true;

            // Both the inet4_ and inet6_ lists append to the same target in this order, IPv4
            // first, after anything already under the new key.
            MergeAddress(ib, "inet4_address", "address");
            MergeAddress(ib, "inet6_address", "address");
            MergeAddress(ib, "inet4_route_address", "route_address");
            MergeAddress(ib, "inet6_route_address", "route_address");
            MergeAddress(ib, "inet4_route_exclude_address", "route_exclude_address");
            MergeAddress(ib, "inet6_route_exclude_address", "route_exclude_address");
        }

        if (!hadSniff && !hadDomainStrategy) return;

        // These flags were per-inbound; they become route rule actions placed
        // ahead of all existing rules.
        var route = root["route"] as JsonObject ?? new JsonObject();
        // route and rules are built fresh when absent; a new route is attached to root only at the
        // end.
        var rules = route["rules"] as JsonArray ?? new JsonArray();
        var newRules = new JsonArray();
        if (hadDomainStrategy) newRules.Add(new JsonObject { ["action"] = "resolve", ["strategy"] = "ipv4_only" });
        if (hadSniff) newRules.Add(new JsonObject { ["action"] = "sniff" });
        while (rules.Count > 0)
        {
            // A JsonNode can belong to only one parent, so each rule is detached from the old
            // array before it joins newRules. The result is resolve, then sniff, then the original
            // rules in order.
            var r = rules[0]!;
            rules.RemoveAt(0);
            newRules.Add(r);
        }
        route["rules"] = newRules;
        if (root["route"] is not JsonObject) root["route"] = route;
    }

    /// <summary>Legacy outbounds: the dns and block outbound types are gone,
    /// replaced by route rule actions.</summary>
    private static void MigrateLegacyOutbounds(JsonObject root)
    {
        if (root["outbounds"] is not JsonArray outbounds) return;

        var dnsTags = new System.Collections.Generic.HashSet<string>();
        var blockTags = new System.Collections.Generic.HashSet<string>();
        // The loop runs backwards so RemoveAt is safe. Untagged dns/block outbounds are still
        // removed, but with no tag, no rule is rewritten for them.
        for (var i = outbounds.Count - 1; i >= 0; i--)
        {
            if (outbounds[i] is not JsonObject ob) continue;
            var type = ob["type"]?.GetValue<string>();
            var tag = ob["tag"]?.GetValue<string>() ?? "";
            if (type == "dns") { if (tag.Length > 0) dnsTags.Add(tag); outbounds.RemoveAt(i); continue; }
            if (type == "block") { if (tag.Length > 0) blockTags.Add(tag); outbounds.RemoveAt(i); continue; }
        }
        if (dnsTags.Count == 0 && blockTags.Count == 0) return;

        // The outbounds are already removed at this point, even when there are no route rules to
        // rewrite.
        if (root["route"] is not JsonObject route || route["rules"] is not JsonArray rules) return;
        foreach (var node in rules)
        {
            if (node is not JsonObject r) continue;
            var target = r["outbound"]?.GetValue<string>();
            if (target is null) continue;
            // E.g. {port:53, outbound:"dns-out"}, with a dns outbound tagged dns-out, becomes
            // {port:53, action:"hijack-dns"}.
            if (dnsTags.Contains(target))
            {
                r.Remove("outbound");
                r["action"] = "hijack-dns";
            }
            else if (blockTags.Contains(target))
            {
                r.Remove("outbound");
                r["action"] = "reject";
            }
        }
    }

    /// <summary>Removes legacy dns rules that match on 'outbound' and sets
    /// route.default_domain_resolver instead.</summary>
    private static void MigrateLegacyDns(JsonObject root)
    {
        string? proxyResolverTag = null;

        if (root["dns"] is JsonObject dns && dns["rules"] is JsonArray rules)
        {
            // Iterating backwards means the rule nearest the front wins: servers "a" at index 1
            // and "b" at index 3 give "a". A matching rule is removed even when it names no
            // server.
            for (var i = rules.Count - 1; i >= 0; i--)
            {
                if (rules[i] is not JsonObject r) continue;
                if (!r.ContainsKey("outbound")) continue;
                var server = r["server"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(server)) proxyResolverTag = server;
                rules.RemoveAt(i);
            }
        }

        proxyResolverTag ??= FirstResolvableDnsTag(root);
        if (proxyResolverTag is null) return;

        var route = root["route"] as JsonObject ?? new JsonObject();
        // An existing default_domain_resolver in any form is left alone; a route object is created
        // when the profile has none.
        if (route["default_domain_resolver"] is null)
            route["default_domain_resolver"] = new JsonObject { ["server"] = proxyResolverTag };
        if (root["route"] is not JsonObject) root["route"] = route;
    }

    /// <summary>First tagged DNS server that is neither fake-IP nor rcode.</summary>
    private static string? FirstResolvableDnsTag(JsonObject root)
    {
        if (root["dns"]?["servers"] is not JsonArray servers) return null;
        foreach (var node in servers)
        {
            if (node is not JsonObject s) continue;
            var tag = s["tag"]?.GetValue<string>();
            if (string.IsNullOrEmpty(tag)) continue;

            var type = s["type"]?.GetValue<string>() ?? "";
            var address = s["address"]?.GetValue<string>() ?? "";
            // Both the type field and an address prefix are checked, so type "fakeip" and an
            // address beginning "fakeip" are treated the same.
            var isFake = type is "fakeip" or "rcode" ||
                         address.StartsWith("fakeip") ||
                         address.StartsWith("rcode");
            if (!isFake) return tag;
        }
        return null;
    }

    /// <summary>
    /// Binds hysteria2 outbounds to the device's physical IPv6 address when the
    /// node is an IPv6 literal or its tag says IPv6; otherwise any IPv6 bind is
    /// removed. Hostname servers are resolved with prefer_ipv6.
    /// </summary>
    private static void PreferIPv6DialForHysteria2(JsonObject root)
    {
        if (root["outbounds"] is not JsonArray outbounds) return;

        // The resolver is chosen once for all outbounds: a real server detoured via direct, else
        // the first resolvable one. The host IPv6 lookup, which may start a process, also runs
        // once here, even when there is no hysteria2 outbound.
        var resolverTag = DirectDnsTag(root) ?? FirstResolvableDnsTag(root);
        var wanIpv6 = PhysicalIPv6Address();

        foreach (var node in outbounds)
        {
            if (node is not JsonObject ob) continue;
            if (ob["type"]?.GetValue<string>() != "hysteria2") continue;

            // Any interface or IPv4 binding from the profile is removed on every hysteria2
            // outbound.
            ob.Remove("bind_interface");
            ob.Remove("inet4_bind_address");

            // When no host IPv6 address is found, the bind is removed, even for outbounds that ask
            // for it.
            if (NeedsIPv6Bind(ob) && wanIpv6 is not null)
                ob["inet6_bind_address"] = wanIpv6;
            else
                ob.Remove("inet6_bind_address");

            // Hostname servers get a domain resolver that prefers AAAA answers.
            var server = ob["server"]?.GetValue<string>() ?? "";
            // IP-literal servers get no resolver. A string domain_resolver such as "local" becomes
            // {server:"local", strategy:"prefer_ipv6"}; an object without a server gets
            // resolverTag. Any strategy already present is overwritten.
            if (server.Length > 0 && !System.Net.IPAddress.TryParse(server, out _) && resolverTag is not null)
            {
                var resolver = ob["domain_resolver"] as JsonObject ?? new JsonObject();
                if (resolver["server"] is null && ob["domain_resolver"] is JsonValue)
                    resolver["server"] = ob["domain_resolver"]!.GetValue<string>();
                if (resolver["server"] is null || string.IsNullOrEmpty(resolver["server"]!.GetValue<string>()))
                    resolver["server"] = resolverTag;
                resolver["strategy"] = "prefer_ipv6";
                ob["domain_resolver"] = resolver;
            }
        }
    }

    private static bool NeedsIPv6Bind(JsonObject outbound)
    {
        var tag = outbound["tag"]?.GetValue<string>() ?? "";
        if (tag.IndexOf("IPV6", StringComparison.OrdinalIgnoreCase) >= 0
            || tag.IndexOf("IPv6", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        var server = outbound["server"]?.GetValue<string>() ?? "";
        return System.Net.IPAddress.TryParse(server, out var ip)
            && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// Which physical IPv6 address new outbound sockets should bind to. Reads
    /// ifconfig first and falls back to NetworkInterface; a primary address is
    /// preferred over a temporary one.
    /// </summary>
    private static string? PhysicalIPv6Address()
    {
        var iface = PhysicalInterface();
        // PhysicalInterface returns "en0" on its own failure paths; this guard only covers an
        // empty result.
        if (string.IsNullOrEmpty(iface)) iface = "en0";

        var addr = IPv6FromIfconfig(iface);
        if (!string.IsNullOrEmpty(addr)) return addr;

        // The fallback looks only at the interface chosen above, requires it to be Up, and takes
        // its first global IPv6 address, without the primary-over-temporary preference.
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.Name != iface || nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) continue;
                    if (ua.Address.IsIPv6LinkLocal || System.Net.IPAddress.IsLoopback(ua.Address)) continue;
                    return ua.Address.ToString();
                }
            }
        }
        catch
        {
            // ignored: fall through
        }

        return null;
    }

    /// <summary>Scan `ifconfig &lt;iface&gt;` for a usable global inet6 address.</summary>
    private static string? IPv6FromIfconfig(string iface)
    {
        try
        {
            // Runs ifconfig for this one interface and reads all of stdout before waiting, which
            // avoids blocking on a full pipe; the 2-second wait follows the read.
            var psi = new System.Diagnostics.ProcessStartInfo("/sbin/ifconfig", iface)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(2000);

            // Example: "inet6 fe80::1%en0 ..." is skipped as link-local, and "inet6 2001:db8::20
            // ... temporary" plus "inet6 2001:db8::10 ... secured" yield 2001:db8::10. With only
            // the temporary line, 2001:db8::20 is returned.
            string? primary = null, temporary = null;
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("inet6 ", StringComparison.Ordinal)) continue;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;

                var addr = parts[1];
                var pct = addr.IndexOf('%');
                // Drops the %zone suffix so IPAddress.TryParse sees a bare address.
                if (pct >= 0) addr = addr[..pct];

                if (!System.Net.IPAddress.TryParse(addr, out var ip)) continue;
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 ||
                    ip.IsIPv6LinkLocal || System.Net.IPAddress.IsLoopback(ip) ||
                    line.Contains("deprecated", StringComparison.Ordinal))
                    continue;

                var isTemp = line.Contains("temporary", StringComparison.Ordinal);
                if (isTemp) { temporary ??= addr; continue; }
                primary ??= addr;
            }

            return primary ?? temporary;
        }
        catch
        {
            // Any failure to start or read ifconfig yields null, letting the caller try
            // NetworkInterface.
            return null;
        }
    }

    /// <summary>Active physical LAN interface (en&lt;digits&gt;), preferring en0.</summary>
    private static string PhysicalInterface()
    {
        // Considers only Up interfaces named "en" plus digits. The first match is kept as a
        // fallback, each one with a global IPv6 address overwrites it, and en0 with such an
        // address returns at once. E.g. en1 (IPv6) then en0 (no IPv6) gives en1. The result
        // follows the OS enumeration order.
        try
        {
            string? first = null;
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var name = nic.Name ?? "";
                // en<digits>; skip awdl0/llw0/utun*/bridge*/lo0/p2p…
                if (!name.StartsWith("en") || name.Length <= 2) continue;
                // Rejects names with anything but digits after "en", e.g. "enx1".
                if (!name.Skip(2).All(char.IsDigit)) continue;
                first ??= name;

                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) continue;
                    if (ua.Address.IsIPv6LinkLocal || System.Net.IPAddress.IsLoopback(ua.Address)) continue;
                    if (name == "en0") return name;
                    first = name;
                }
            }

            return first ?? "en0";
        }
        catch
        {
            // An enumeration failure falls back to en0.
            return "en0";
        }
    }

    /// <summary>
    /// Tag of a real (not fake-IP, not rcode) DNS server detoured through the
    /// direct outbound.
    /// </summary>
    private static string? DirectDnsTag(JsonObject root)
    {
        // Unlike LocalDnsTag, this keeps scanning past fake-IP, rcode and untagged matches, so the
        // result is the first usable direct server.
        var directTag = OutboundTagOfType(root, "direct");
        if (directTag is null) return null;
        if (root["dns"]?["servers"] is not JsonArray servers) return null;

        foreach (var node in servers)
        {
            if (node is not JsonObject s) continue;
            if (s["detour"]?.GetValue<string>() != directTag) continue;

            // Keep fake-IP and rcode servers out of domain resolution.
            var type = s["type"]?.GetValue<string>() ?? "";
            var address = s["address"]?.GetValue<string>() ?? "";
            var isFake = type is "fakeip" or "rcode" ||
                         address.StartsWith("fakeip") ||
                         address.StartsWith("rcode");
            if (isFake) continue;

            var tag = s["tag"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(tag)) return tag;
        }
        return null;
    }

    private static void StripIPv6(JsonObject ib, string key)
    {
        // Removes entries containing ':' and treats them as IPv6 CIDRs; null entries and non-array
        // values are left as they are. Backward iteration keeps RemoveAt indices valid.
        if (ib[key] is not JsonArray arr) return;
        for (var i = arr.Count - 1; i >= 0; i--)
            if ((arr[i]?.GetValue<string>() ?? "").Contains(':')) arr.RemoveAt(i);
    }

    private static void MergeAddress(JsonObject ib, string from, string to)
    {
        if (!ib.TryGetPropertyValue(from, out var value) || value is null)
        {
            ib.Remove(from);
            return;
        }

        // Normalize to a list
        var addrs = new System.Collections.Generic.List<string>();
        if (value is JsonArray arr)
            addrs.AddRange(arr.Where(x => x is not null).Select(x => x!.GetValue<string>()));
        else
            addrs.Add(value.GetValue<string>());

        ib.Remove(from);
        var dest = ib[to] as JsonArray ?? new JsonArray();
        foreach (var a in addrs)
            dest.Add(a);
        // A non-array value already under to is replaced by the fresh array, which holds only the
        // moved entries.
        if (ib[to] is not JsonArray) ib[to] = dest;
    }

    /// <summary>
    /// Force configured domains through the proxy. The route rule is inserted
    /// right after the sniff action, ahead of other rules.
    /// </summary>
    private static void ForceProxyForDomains(JsonObject root)
    {
        // The domain list is evaluated once per call. Nothing is added without a tagged selector.
        // The DNS rule also needs a server detoured through that selector and an existing
        // dns.rules array; the route rule separately needs route.rules.
        var domains = ForceProxyDomains.ToList();
        if (domains.Count == 0) return;

        var selectorTag = OutboundTagOfType(root, "selector");
        if (selectorTag is null) return;

        // DNS first: these domains resolve through the proxied DNS server.
        var dnsTag = ProxiedDnsTag(root, selectorTag);
        if (dnsTag is not null &&
            root["dns"] is JsonObject dns &&
            dns["rules"] is JsonArray dnsRules)
        {
            var dnsDomains = new JsonArray();
            foreach (var d in domains)
                dnsDomains.Add(d);
            dnsRules.Insert(0, new JsonObject
            {
                ["domain_suffix"] = dnsDomains,
                ["server"] = dnsTag,
            });
        }

        if (root["route"] is not JsonObject route ||
            route["rules"] is not JsonArray rules)
            return;

        // The anchor is just after the first sniff action, or index 0 when there is none. E.g.
        // [reject, resolve, sniff, X] gives anchor 3, placing the new rule before X.
        var anchor = 0;
        for (var i = 0; i < rules.Count; i++)
        {
            if (rules[i] is not JsonObject r) continue;
            if (r["action"]?.GetValue<string>() == "sniff")
            {
                anchor = i + 1;
                break;
            }
        }

        var domainArr = new JsonArray();
        foreach (var d in domains)
            domainArr.Add(d);

        rules.Insert(anchor, new JsonObject
        {
            ["domain_suffix"] = domainArr,
            ["outbound"] = selectorTag,
        });
    }

    /// <summary>
    /// Put configured domains down the direct path (bypassing all proxies).
    /// Anchored right after sniff, ahead of any rule-set match, so it wins.
    /// </summary>
    private static void ForceDirectForDomains(JsonObject root, string? directTag)
    {
        var domains = ForceDirectDomains.ToList();
        if (domains.Count == 0) return;
        // Fix passes the tag it looked up before migration; only a null one triggers a fresh
        // lookup.
        directTag ??= OutboundTagOfType(root, "direct");
        if (directTag is null) return;

        // DNS first: these domains resolve through the direct DNS server.
        var localDns = LocalDnsTag(root, directTag);
        if (localDns is not null &&
            root["dns"] is JsonObject dns &&
            dns["rules"] is JsonArray dnsRules)
        {
            var dnsDomains = new JsonArray();
            foreach (var d in domains)
                dnsDomains.Add(d);
            dnsRules.Insert(0, new JsonObject
            {
                ["domain_suffix"] = dnsDomains,
                ["server"] = localDns,
            });
        }

        if (root["route"] is not JsonObject route ||
            route["rules"] is not JsonArray rules)
            return;

        // This uses the same post-sniff anchor as ForceProxyForDomains; because it runs second,
        // the direct rule lands ahead of the proxy rule.
        var anchor = 0;
        for (var i = 0; i < rules.Count; i++)
        {
            if (rules[i] is not JsonObject r) continue;
            if (r["action"]?.GetValue<string>() == "sniff")
            {
                anchor = i + 1;
                break;
            }
        }

        var domainArr = new JsonArray();
        foreach (var d in domains)
            domainArr.Add(d);

        rules.Insert(anchor, new JsonObject
        {
            ["domain_suffix"] = domainArr,
            ["outbound"] = directTag,
        });
    }

    /// <summary>Remote DNS server tag detoured through the proxy selector.</summary>
    private static string? ProxiedDnsTag(JsonObject root, string selector)
    {
        // Returns the tag of the first server whose detour equals the selector tag; an untagged
        // first match yields null without checking later servers.
        if (root["dns"]?["servers"] is not JsonArray servers) return null;
        foreach (var node in servers)
        {
            if (node is not JsonObject s) continue;
            if (s["detour"]?.GetValue<string>() == selector)
                return s["tag"]?.GetValue<string>();
        }
        return null;
    }

    internal static string? OutboundTagOfType(JsonObject root, string type)
    {
        // Returns the tag of the first outbound of this type that has a non-empty tag; untagged
        // ones are skipped, and null means none qualified.
        if (root["outbounds"] is not JsonArray outbounds) return null;
        foreach (var node in outbounds)
        {
            if (node is not JsonObject ob) continue;
            if (ob["type"]?.GetValue<string>() != type) continue;
            var tag = ob["tag"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(tag)) return tag;
        }
        return null;
    }

    private static string Mirror(string url) =>
        RawGithub().Replace(url, m =>
            $"https://cdn.jsdelivr.net/gh/{m.Groups[1].Value}/{m.Groups[2].Value}@{m.Groups[3].Value}/");
}
