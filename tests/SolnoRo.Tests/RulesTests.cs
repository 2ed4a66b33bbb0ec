using System.Text.Json.Nodes;
using OrrisServer;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Subscription;
using SolnoRo.Core.Xray;

namespace SolnoRo.Tests;

/// <summary>The rules the connection jobs rest on.</summary>
public class RulesTests
{
    private static ServerItem Item(ServerKind kind, params VpnProtocol[] protocols) => new()
    {
        Id = "loc:x", Kind = kind, Name = "X", NameEn = "X",
        Variants = protocols.Select((p, i) => new ServerVariant(p, p.ToString(), "{}", "198.51.100." + i, 443)).ToList(),
    };

    [Fact]
    public void Plan_drops_xhttp_demotes_failed_protocols_and_puts_the_preference_first()
    {
        var item = Item(ServerKind.Location, VpnProtocol.Xhttp, VpnProtocol.Shadowsocks, VpnProtocol.Vision, VpnProtocol.Grpc, VpnProtocol.Hysteria2);
        IEnumerable<VpnProtocol> Plan(ProtocolPreference p, params VpnProtocol[] demoted) =>
            VpnEngine.Plan(item, p, demoted.ToHashSet()).Select(v => v.Protocol);

        Assert.Equal([VpnProtocol.Hysteria2, VpnProtocol.Grpc, VpnProtocol.Vision, VpnProtocol.Shadowsocks], Plan(ProtocolPreference.Auto));
        Assert.Equal([VpnProtocol.Vision, VpnProtocol.Hysteria2, VpnProtocol.Grpc, VpnProtocol.Shadowsocks], Plan(ProtocolPreference.Vision));
        Assert.Equal(Plan(ProtocolPreference.Auto), Plan(ProtocolPreference.Xhttp));
        Assert.Equal([VpnProtocol.Grpc, VpnProtocol.Shadowsocks, VpnProtocol.Hysteria2, VpnProtocol.Vision],
            Plan(ProtocolPreference.Auto, VpnProtocol.Hysteria2, VpnProtocol.Vision));
        Assert.Equal([VpnProtocol.Xhttp], VpnEngine.Plan(Item(ServerKind.Location, VpnProtocol.Xhttp), ProtocolPreference.Auto).Select(v => v.Protocol));
    }

    [Fact]
    public void Available_preferences_follow_the_location_protocols()
    {
        var items = new[] { Item(ServerKind.Location, VpnProtocol.Vision, VpnProtocol.Xhttp), Item(ServerKind.Lte, VpnProtocol.Hysteria2) };
        Assert.Equal([ProtocolPreference.Auto, ProtocolPreference.Vision], VpnEngine.AvailablePreferences(items));
    }

    [Fact]
    public void Prepare_adds_local_inbounds_tun_and_resolved_addresses()
    {
        var sub = new ServerDef("x", "vpn.example", 443).ToXray().ToJsonString();
        var cfg = JsonNode.Parse(XrayConfig.Prepare(sub, 2000, 2001, tun: true,
            new Dictionary<string, string> { ["vpn.example"] = "203.0.113.5" }, "debug", null, "SolnoRo2"))!;

        var inbounds = cfg["inbounds"]!.AsArray();
        Assert.Equal(["socks-in", "http-in", "tun-in"], inbounds.Select(i => (string)i!["tag"]!));
        Assert.Equal((2000, "127.0.0.1"), ((int)inbounds[0]!["port"]!, (string)inbounds[0]!["listen"]!));
        Assert.Equal("""["http","tls"]""", inbounds[2]!["sniffing"]!["destOverride"]!.ToJsonString()); // taken from the subscription
        Assert.Equal("SolnoRo2", TunAdapter.NameInConfig(cfg.ToJsonString()));
        var first = cfg["routing"]!["rules"]![0]!;
        Assert.Equal((53, "dns-out"), ((int)first["port"]!, (string)first["outboundTag"]!));
        Assert.Contains(cfg["outbounds"]!.AsArray(), o => (string?)o!["tag"] == "dns-out");
        Assert.Equal("203.0.113.5", (string)cfg["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"]!);
        Assert.Equal("debug", (string)cfg["log"]!["loglevel"]!);
        Assert.Null(cfg["remarks"]);

        var bare = JsonNode.Parse("""{"outbounds":[{"protocol":"freedom"}]}""")!.ToJsonString();
        var plain = JsonNode.Parse(XrayConfig.Prepare(bare, 1, 2))!;
        Assert.Equal("""["http","tls","quic"]""", plain["inbounds"]![1]!["sniffing"]!["destOverride"]!.ToJsonString());
        Assert.Equal(2, plain["inbounds"]!.AsArray().Count);
    }

    [Fact]
    public void Direct_routing_keeps_private_values_and_inserts_the_region_before_the_catch_all()
    {
        JsonObject Config() => JsonNode.Parse("""
            {"outbounds":[{"tag":"proxy","protocol":"vless"}],
             "routing":{"rules":[
               {"type":"field","domain":["geosite:private","domain:example.ru"],"outboundTag":"direct"},
               {"type":"field","ip":["10.0.0.0/8","1.2.3.4"],"outboundTag":"direct"},
               {"type":"field","domain":["domain:ads.example"],"outboundTag":"block"},
               {"type":"field","outboundTag":"proxy"}]}}
            """)!.AsObject();

        var kz = Config();
        DirectRouting.Regional(DirectRegion.Find("kz")!).Apply(kz);
        var rules = kz["routing"]!["rules"]!.AsArray();
        Assert.Equal("""["geosite:private"]""", rules[0]!["domain"]!.ToJsonString());
        Assert.Equal("""["10.0.0.0/8"]""", rules[1]!["ip"]!.ToJsonString());
        Assert.Equal("""["domain:kz"]""", rules[3]!["domain"]!.ToJsonString());
        Assert.Equal("proxy", (string)rules[4]!["outboundTag"]!);
        Assert.Contains(kz["outbounds"]!.AsArray(), o => (string?)o!["tag"] == "direct" && (string?)o["protocol"] == "freedom");

        var full = Config();
        DirectRouting.Full.Apply(full);
        Assert.Equal(4, full["routing"]!["rules"]!.AsArray().Count);
        var ru = Config();
        DirectRouting.Regional(DirectRegion.Russia).Apply(ru);
        Assert.Equal("""["geosite:private","domain:example.ru"]""", ru["routing"]!["rules"]![0]!["domain"]!.ToJsonString());

        Assert.True(DirectRouting.AppliesTo(ServerKind.Location));
        Assert.False(DirectRouting.AppliesTo(ServerKind.Lte));
        Assert.False(DirectRouting.AppliesTo(ServerKind.Special));
    }

    [Fact]
    public void Fastest_candidates_narrow_to_the_auto_pool()
    {
        var auto = new ServerItem
        {
            Id = "auto", Kind = ServerKind.Auto, Name = "Auto", NameEn = "Auto",
            Variants = [new ServerVariant(VpnProtocol.Auto, "Auto", $$$"""
                {"outbounds":[{"tag":"{{{Subs.De}}} Германия","protocol":"vless","settings":{"vnext":[{"address":"198.51.100.2"}]}},
                              {"tag":"direct","protocol":"freedom"}],
                 "routing":{"balancers":[{"tag":"b","selector":["{{{Subs.Fi}}} Финляндия"]}]}}
                """, "198.51.100.2", 443)],
        };
        var catalog = ServerCatalog.Parse(Subs.Json(
            new ServerDef($"{Subs.De} Германия · Vision", "198.51.100.2", 443),
            new ServerDef($"{Subs.Fi} Финляндия · Vision", "198.51.100.3", 443),
            new ServerDef($"{Subs.Nl} Нидерланды · Vision", "198.51.100.9", 443)));
        var items = catalog.Items.Append(auto).ToList();

        Assert.Equal(["Германия", "Финляндия"], FastestPicker.Candidates(items, auto, ProtocolPreference.Auto).Select(i => i.Name));
        Assert.Empty(FastestPicker.Candidates(items, auto, ProtocolPreference.Hysteria2));
        Assert.Equal(3, FastestPicker.Candidates(catalog.Items, null, ProtocolPreference.Auto).Count);
    }

    [Fact]
    public void Notices_and_tray_glyphs_for_status_moves()
    {
        Assert.Equal(StatusNotice.None, StatusLook.NoticeFor(VpnStatus.Connecting, VpnStatus.Connected, windowVisible: true));
        Assert.Equal(StatusNotice.Connected, StatusLook.NoticeFor(VpnStatus.Connecting, VpnStatus.Connected, false));
        Assert.Equal(StatusNotice.Restored, StatusLook.NoticeFor(VpnStatus.Reconnecting, VpnStatus.Connected, false));
        Assert.Equal(StatusNotice.Lost, StatusLook.NoticeFor(VpnStatus.Connected, VpnStatus.Failed, false));
        Assert.Equal(StatusNotice.Failed, StatusLook.NoticeFor(VpnStatus.Connecting, VpnStatus.Failed, false));
        Assert.Equal(StatusNotice.None, StatusLook.NoticeFor(VpnStatus.Connected, VpnStatus.Disconnected, false));
        Assert.Equal([TrayGlyph.Disconnected, TrayGlyph.Protected], new[] { 0, 1 }.Select(t => StatusLook.TrayFor(VpnStatus.Reconnecting, t)));
        Assert.Equal("orris-tray-error-light.ico", StatusLook.TrayFile(StatusLook.TrayFor(VpnStatus.Failed), true));
    }

    [Fact]
    public async Task Startup_gate_waits_for_the_network_within_its_bound()
    {
        var calls = 0;
        Assert.True(await StartupGate.WaitForNetworkAsync(() => ++calls >= 3, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(10)));
        Assert.Equal(3, calls);
        Assert.False(await StartupGate.WaitForNetworkAsync(() => throw new InvalidOperationException(), TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(10)));
    }

    [Fact]
    public void Tun_readiness_counts_only_the_last_adapter_and_names_skip_leftovers()
    {
        Assert.Equal(TunAdapter.Readiness.Ready, TunAdapter.Evaluate(["core started"]));
        Assert.Equal(TunAdapter.Readiness.Pending, TunAdapter.Evaluate(["Creating adapter", "tun started", "Creating adapter"]));
        Assert.Equal(TunAdapter.Readiness.Ready, TunAdapter.Evaluate(["Creating adapter", "x", "tun started"]));

        Assert.Equal("SolnoRo", TunAdapter.PickName("SolnoRo", _ => false));
        Assert.Equal("SolnoRo4", TunAdapter.PickName("SolnoRo", n => n is "SolnoRo" or "SolnoRo2" or "SolnoRo3"));
        Assert.Equal("SolnoRo", TunAdapter.PickName("SolnoRo", _ => true));
    }
}
