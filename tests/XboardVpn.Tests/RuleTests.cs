/*
 * Tests the rules the jobs rest on, with no window and no view model. Hy2PortHop.Enrich runs on a
 * hand-written profile, Clash YAML and share links; ConfigProcessor.Fix runs on the profile the
 * panel process serves, in smart and global mode; SubscriptionFetcher runs on a token the panel
 * refuses. The Fix test sets ConfigProcessor's static domain lists and resets them at its end, so
 * it depends on the collection running its tests one at a time.
 */
using System.Text.Json.Nodes;
using XboardVpn.Net;

namespace XboardVpn.Tests;

/// <summary>The rules the jobs rest on: port-hop enrichment, the profile rewrite and the fetch's errors.</summary>
[Collection("stand-ins")]
public sealed class RuleTests(StandIns standIns)
{
    /// <summary>
    /// The token picks what the panel process answers: a known token returns a profile, an unknown
    /// one a refusal.
    /// </summary>
    private string SubscribeUrl(string token) => $"http://localhost:{standIns.PanelPort}/api/v1/client/subscribe?token={token}";

    /// <summary>
    /// Single throws when the tag is missing or appears twice, so each lookup also checks that tags
    /// are unique.
    /// </summary>
    private static JsonNode Outbound(JsonNode profile, string tag)
        => profile["outbounds"]!.AsArray().Single(o => (string)o!["tag"]! == tag)!;

    [Fact]
    public void Enrich_takes_hop_ports_from_clash_then_share_tag_then_server()
    {
        // Each outbound probes one case: a Clash match, a Clash port list, a share-link match by
        // tag, a match by server and port, no match, ports already set, and a type that is not
        // enriched.
        const string profile = """
            {"outbounds":[
              {"type":"hysteria2","tag":"clash","server":"a.example","server_port":443},
              {"type":"hysteria2","tag":"list","server":"b.example","server_port":443},
              {"type":"hysteria","tag":"by tag","server":"c.example","server_port":443},
              {"type":"hysteria2","tag":"by server","server":"d.example","server_port":8443},
              {"type":"hysteria2","tag":"none","server":"e.example","server_port":443},
              {"type":"hysteria2","tag":"set","server":"a.example","server_port":443,"server_ports":["1:2"]},
              {"type":"shadowsocks","tag":"ss","server":"a.example","server_port":443}]}
            """;
        const string clash = """
            proxies:
              - {name: clash, type: hysteria2, ports: 443-500, hop-interval: 30}
              - {name: list, type: hysteria2, ports: "443-500,600"}
              - {name: set, type: hysteria2, ports: 700-800}
              - {name: ss, type: ss, ports: 700-800}
            """;
        const string shares = "hysteria2://pw@c.example:443/?mport=1000-1100#by%20tag\n" +
                              "hysteria2://pw@d.example:8443/?sni=d&mport=2000-2100#renamed\nss://x@e.example:443#none";

        // Clash entries come first: 443-500 gives ["443:500"] and hop-interval 30 gives "30s";
        // "443-500,600" gives two ranges, with the single port written as 600:600. Links match by
        // decoded fragment tag, and otherwise by server and port when the fragment names another
        // tag. No match leaves no field, existing ports stay, and shadowsocks is skipped despite
        // its Clash entry.
        var result = JsonNode.Parse(Hy2PortHop.Enrich(profile, clash, shares))!;
        Assert.Equal("""["443:500"]""", Outbound(result, "clash")["server_ports"]!.ToJsonString());
        Assert.Equal("30s", (string)Outbound(result, "clash")["hop_interval"]!);
        Assert.Equal("""["443:500","600:600"]""", Outbound(result, "list")["server_ports"]!.ToJsonString());
        Assert.Equal("""["1000:1100"]""", Outbound(result, "by tag")["server_ports"]!.ToJsonString());
        Assert.Equal("""["2000:2100"]""", Outbound(result, "by server")["server_ports"]!.ToJsonString());
        Assert.Null(Outbound(result, "none")["server_ports"]);
        Assert.Equal("""["1:2"]""", Outbound(result, "set")["server_ports"]!.ToJsonString());
        Assert.Null(Outbound(result, "ss")["server_ports"]);

        // Unparsable YAML and unreadable links return the profile string unchanged, character for
        // character.
        Assert.Equal(profile, Hy2PortHop.Enrich(profile, "proxies: [unclosed", "not a link\n\u0000"));
    }

    [Fact]
    public async Task Fix_migrates_the_panel_profile_and_forced_direct_wins_over_forced_proxy()
    {
        var raw = await Network.HttpClient.GetStringAsync(SubscribeUrl("demo-subscribe-token") + "&flag=sing-box");
        // both.example sits in both lists, so the checks below show the direct rule winning.
        ConfigProcessor.ExtraProxyDomains = ["both.example", "proxy.example"];
        ConfigProcessor.ExtraDirectDomains = ["both.example"];
        var smart = JsonNode.Parse(ConfigProcessor.Fix(raw))!;

        Assert.DoesNotContain(smart["outbounds"]!.AsArray(), o => (string)o!["type"]! is "dns" or "block");
        var rules = smart["route"]!["rules"]!.AsArray().Select(r => r!.ToJsonString()).ToList();
        // Order matters: UDP 443 is rejected first, sniff sits at index 2, and forced direct at 3
        // comes before forced proxy at 4.
        Assert.Equal("""{"network":"udp","port":443,"action":"reject"}""", rules[0]);
        Assert.Equal("""{"action":"sniff"}""", rules[2]);
        Assert.Equal("""{"domain_suffix":["both.example"],"outbound":"direct"}""", rules[3]);
        // Built as a JsonObject, so the expected string escapes the group name exactly as the
        // output's ToJsonString does.
        var proxyRule = new JsonObject { ["domain_suffix"] = new JsonArray("iyf.tv", "proxy.example"), ["outbound"] = "节点选择" };
        Assert.Equal(proxyRule.ToJsonString(), rules[4]);
        Assert.Contains("""{"protocol":"dns","action":"hijack-dns"}""", rules);
        Assert.Contains("""{"domain_suffix":["ads.example"],"action":"reject"}""", rules);
        Assert.Equal("节点选择", (string)smart["route"]!["final"]!);
        // The dns and block outbounds are gone, the default resolver is "local", and the rule set
        // downloads through the direct outbound.
        Assert.Equal("local", (string)smart["route"]!["default_domain_resolver"]!["server"]!);
        var ruleSet = smart["route"]!["rule_set"]![0]!;
        Assert.StartsWith("https://cdn.jsdelivr.net/gh/SagerNet/sing-geosite@rule-set/", (string)ruleSet["url"]!);
        Assert.Equal("direct", (string)ruleSet["download_detour"]!);
        // The TUN inbound gets its address replaced and loses its sniff field, since sniffing is
        // now a route rule; the clash API gets its secret.
        var tun = smart["inbounds"]![0]!;
        Assert.Equal("""["172.19.0.1/30"]""", tun["address"]!.ToJsonString());
        Assert.Null(tun["sniff"]);
        Assert.Equal("xboard-vpn", (string)smart["experimental"]!["clash_api"]!["secret"]!);

        // Global mode drops every rule_set rule from both route and DNS and keeps private
        // addresses direct.
        var global = JsonNode.Parse(ConfigProcessor.Fix(raw, globalMode: true))!;
        var globalRules = global["route"]!["rules"]!.AsArray().Select(r => r!.ToJsonString()).ToList();
        Assert.DoesNotContain(globalRules, r => r.Contains("rule_set"));
        Assert.Contains("""{"ip_is_private":true,"outbound":"direct"}""", globalRules);
        Assert.DoesNotContain(global["dns"]!["rules"]!.AsArray(), r => r!["rule_set"] != null);
        // The lists are static, so they are reset here for the tests that run after this one.
        ConfigProcessor.ExtraProxyDomains = ConfigProcessor.ExtraDirectDomains = [];
    }

    [Fact]
    public async Task Fetch_of_an_unknown_subscription_fails_with_the_status()
    {
        // The panel answers an unknown token with Forbidden, and the fetcher turns that status
        // into an InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SubscriptionFetcher().FetchSingBoxConfigAsync(SubscribeUrl("unknown")));
        Assert.Equal("订阅获取失败: HTTP Forbidden", error.Message);
    }
}
