using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OrrisServer;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Subscription;
using SolnoRo.Core.Xray;
using SolnoRo.Stubs;

namespace SolnoRo.Tests;

/// <summary><see cref="VpnEngine"/> with the real <see cref="CoreHost"/>, the core stand-in and a v2ray server.</summary>
[Collection("vpn")]
public class EngineTests(VpnLab lab)
{
    private readonly MemoryProxy _proxy = new();
    private readonly CoreHost _cores = new();
    private static readonly ConnectOptions Proxy = new() { Mode = ProxyMode.SystemProxy, Routing = DirectRouting.Full };

    private VpnEngine Engine() => new(_cores, _proxy)
    {
        ProbeTimeout = TimeSpan.FromSeconds(1.5),
        WatchInterval = TimeSpan.FromMilliseconds(300),
        ReconnectBackoff = [TimeSpan.Zero],
    };

    private static ServerCatalog Catalog(params ServerDef[] servers) => ServerCatalog.Parse(Subs.Json(servers));

    private static async Task<EngineState> WaitFor(VpnEngine engine, Func<EngineState, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(40);
        while (!done(engine.State))
        {
            Assert.True(DateTime.UtcNow < until, "engine stuck in " + engine.State.Status + "\n" + string.Join("\n", engine.Log.Snapshot()));
            await Task.Delay(100);
        }
        return engine.State;
    }

    [Fact]
    public async Task Connect_carries_traffic_and_disconnect_restores_everything()
    {
        var item = Catalog(new ServerDef($"{Subs.De} Германия · Vision", "127.0.0.1", lab.VisionPort)).Items[0];
        await using var engine = Engine();

        await engine.ConnectAsync(item, Proxy, default);
        var s = engine.State;
        Assert.Equal(VpnStatus.Connected, s.Status);
        Assert.Equal(("127.0.0.1", s.HttpPort!.Value, s.SocksPort!.Value), _proxy.Current);
        var hits = lab.Hits;
        using (var http = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{s.SocksPort}") }))
            Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync("http://site.example/")).StatusCode);
        Assert.True(lab.Hits > hits);

        var pid = (await _cores.GetStatusAsync(default)).Pid!.Value;
        await engine.DisconnectAsync();
        Assert.Equal(VpnStatus.Disconnected, engine.State.Status);
        Assert.False((await _cores.GetStatusAsync(default)).Running);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        Assert.Null(_proxy.Current);
    }

    [Fact]
    public async Task A_down_variant_is_skipped_and_demoted_and_the_watchdog_reconnects()
    {
        var item = Catalog(
            new ServerDef($"{Subs.De} Германия · Vision", "127.0.0.1", lab.DeadPort),
            new ServerDef($"{Subs.De} Германия · WS", "127.0.0.1", lab.WsPort, "ws")).Items[0];
        await using var engine = Engine();

        await engine.ConnectAsync(item, Proxy, default);
        Assert.Equal(VpnStatus.Connected, engine.State.Status);
        Assert.Equal(VpnProtocol.Other, engine.State.Variant!.Protocol);

        var pid = (await _cores.GetStatusAsync(default)).Pid!.Value;
        Process.GetProcessById(pid).Kill();
        await WaitFor(engine, st => st.Status == VpnStatus.Connected && _cores.GetStatusAsync(default).Result.Pid != pid);
        // The reconnect walked the plan with Vision demoted: WebSocket first.
        var log = engine.Log.Snapshot();
        var afterExit = log.SkipWhile(l => !l.Contains("core exited")).First(l => l.Contains(" connect "));
        Assert.Contains("· WS", afterExit);
    }

    [Fact]
    public async Task A_network_change_reconnects_once_and_leaves_one_watchdog()
    {
        var item = Catalog(new ServerDef($"{Subs.De} Германия · Vision", "127.0.0.1", lab.VisionPort)).Items[0];
        await using var engine = Engine();
        engine.WatchInterval = TimeSpan.FromMilliseconds(20);
        engine.NetworkDebounce = TimeSpan.FromMilliseconds(50);

        await engine.ConnectAsync(item, Proxy, default);
        var pid = (await _cores.GetStatusAsync(default)).Pid!.Value;
        engine.NotifyNetworkChanged();
        await WaitFor(engine, st => st.Status == VpnStatus.Connected && _cores.GetStatusAsync(default).Result.Pid != pid);
        await Task.Delay(3000);
        // The old watchdog must not take the restart for a core death and tear the new tunnel down.
        Assert.Equal(VpnStatus.Connected, engine.State.Status);
        Assert.DoesNotContain(engine.Log.Snapshot(), l => l.Contains("core exited"));
        Assert.Equal(2, engine.Log.Snapshot().Count(l => l.Contains("connected via")));
    }

    [Fact]
    public async Task Fastest_connects_to_the_fastest_answering_location_else_to_Auto()
    {
        static PingFunc TcpConnect() => async (host, port, ct) =>
        {
            var sw = Stopwatch.StartNew();
            using var c = new TcpClient();
            try { await c.ConnectAsync(host, port, ct); return (int)sw.ElapsedMilliseconds + 1; }
            catch (SocketException) { return null; }
        };
        Func<CancellationToken, Task<IReadOnlyList<ServerItem>>> Ranker(ServerCatalog catalog) => async ct =>
            (await FastestPicker.RankAsync(FastestPicker.Candidates(catalog, ProtocolPreference.Auto),
                ProtocolPreference.Auto, TcpConnect(), ct)).Select(r => r.Item).ToList();
        await using var engine = Engine();

        var catalog = Catalog(
            new ServerDef("Auto", "127.0.0.1", lab.VisionPort, Balancer: true),
            new ServerDef($"{Subs.De} Германия · Vision", "127.0.0.1", lab.DeadPort),
            new ServerDef($"{Subs.Fi} Финляндия · Vision", "127.0.0.1", lab.VisionPort));
        await engine.ConnectFastestAsync(catalog.Find("auto")!, Ranker(catalog), Proxy, default);
        Assert.Equal((VpnStatus.Connected, true, "Финляндия"), (engine.State.Status, engine.State.Fastest, engine.State.Item!.Name));

        var silent = Catalog(
            new ServerDef("Auto", "127.0.0.1", lab.VisionPort, Balancer: true),
            new ServerDef($"{Subs.De} Германия · Vision", "127.0.0.1", lab.DeadPort));
        await engine.ConnectFastestAsync(silent.Find("auto")!, Ranker(silent), Proxy, default);
        Assert.Equal((VpnStatus.Connected, "auto"), (engine.State.Status, engine.State.Item!.Id));
    }

    [Fact]
    public async Task Auto_lte_walks_the_lte_fallback_by_method()
    {
        var catalog = Catalog(
            new ServerDef("Auto LTE", "127.0.0.1", lab.DeadPort, Balancer: true),
            new ServerDef($"{Subs.Ru} [LTE] Москва (обход) 3 способ", "127.0.0.1", lab.VisionPort),
            new ServerDef($"{Subs.Ru} [LTE] Казань (обход) 1 способ", "127.0.0.1", lab.DeadPort));
        var fallback = VpnEngine.AutoLteFallback(catalog.Items);
        Assert.Equal(["Казань", "Москва"], fallback.Select(i => i.Name));
        await using var engine = Engine();

        await engine.ConnectAsync(catalog.OfKind(ServerKind.AutoLte).Single(), new ConnectOptions
        {
            Mode = ProxyMode.SystemProxy, Routing = DirectRouting.Full, LteFallback = fallback,
        }, default);
        Assert.Equal((VpnStatus.Connected, "Москва"), (engine.State.Status, engine.State.Item!.Name));
        Assert.Equal(2, engine.Log.Snapshot().Count(l => l.Contains("auto lte: falling back to")));
    }

    [Fact]
    public async Task Tun_without_the_service_fails_with_TUN_UNAVAILABLE()
    {
        var item = Catalog(new ServerDef($"{Subs.De} Германия · Vision", "127.0.0.1", lab.VisionPort)).Items[0];
        await using var engine = Engine();

        await engine.ConnectAsync(item, new ConnectOptions { Mode = ProxyMode.Tun, Routing = DirectRouting.Full }, default);
        Assert.Equal((VpnStatus.Failed, "TUN_UNAVAILABLE"), (engine.State.Status, engine.State.Message));
        Assert.False(_cores.UsingService);
        Assert.False((await _cores.GetStatusAsync(default)).Running);
    }
}
