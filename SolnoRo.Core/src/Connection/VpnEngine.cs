using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SolnoRo.Core.Net;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Subscription;
using SolnoRo.Core.Xray;

namespace SolnoRo.Core.Connection;

/// <summary>
/// Owns the connection lifecycle: connect tries variants in order, sets the system proxy only
/// after verification, watches the core and reconnects on tunnel death, and always restores the
/// proxy and clears engine state. At most one connect/disconnect runs at a time.
/// </summary>
public sealed class VpnEngine : IAsyncDisposable
{
    private readonly ICoreHost _host;
    private readonly ISystemProxy _proxy;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly EngineLog _log;
    private ConnectOptions _options = new();
    private CancellationTokenSource? _sessionCts;
    private Task? _watchdog;
    // The running watchdog's own token, so a network restart can stop it and start a fresh one.
    private CancellationTokenSource? _watchCts;
    private EngineState _state = new(VpnStatus.Disconnected, null, null, null, null, null, null);

    private DateTime _lastNetworkChange = DateTime.MinValue;
    // Protocols that failed verification during this session; Plan demotes them on every
    // later attempt, reconnects included.
    private readonly HashSet<VpnProtocol> _deadProtocols = new();

    // Fastest picked this session; null when connecting by hand.
    private FastestSession? _fastest;
    // The Auto LTE item of this session; null for any other kind of connect.
    private ServerItem? _autoLte;
    // Set when TUN doesn't carry system traffic; the rest of the session uses the system proxy.
    // Reset when the session stops.
    private bool _tunFallback;

    internal TimeSpan ListenTimeout { get; set; } = TimeSpan.FromSeconds(6);
    internal TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(10);
    internal TimeSpan WatchInterval { get; set; } = TimeSpan.FromSeconds(5);
    internal TimeSpan HealthInterval { get; set; } = TimeSpan.FromSeconds(30);
    internal TimeSpan TunSettle { get; set; } = TimeSpan.FromSeconds(2);
    internal TimeSpan TunReadyTimeout { get; set; } = TimeSpan.FromSeconds(20);
    internal TimeSpan TunPoll { get; set; } = TimeSpan.FromMilliseconds(250);
    internal TimeSpan NetworkDebounce { get; set; } = TimeSpan.FromSeconds(4);
    internal TimeSpan[] ReconnectBackoff { get; set; } = [TimeSpan.Zero, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];
    internal Func<string, bool> AdapterExists { get; set; } = TunAdapter.Exists;
    internal Func<int, TimeSpan, CancellationToken, Task<bool>> Probe { get; set; } = HealthProbe.CheckAsync;
    internal Func<TimeSpan, CancellationToken, Task<bool>> TunProbe { get; set; } = HealthProbe.CheckSystemAsync;
    internal Func<int, TimeSpan, CancellationToken, Task<bool>> WaitListening { get; set; } = LocalPorts.WaitListeningAsync;
    // How many of the ranked locations to try before giving up on Fastest.
    internal int FastestMaxTries { get; set; } = 3;

    public event Action<EngineState>? StateChanged;
    public EngineState State => _state;
    public EngineLog Log => _log;

    public VpnEngine(ICoreHost host, ISystemProxy proxy, EngineLog? log = null)
    {
        _host = host;
        _proxy = proxy;
        _log = log ?? new EngineLog();
    }

    /// <summary>
    /// Default order when no preference is set: Hysteria2 first, then gRPC, XTLS Vision, XHTTP,
    /// and Shadowsocks last. The sort is stable, so variants with the same rank keep
    /// subscription order.
    /// </summary>
    private static int DefaultRank(VpnProtocol p) => p switch
    {
        VpnProtocol.Hysteria2 => 0,
        VpnProtocol.Grpc => 1,
        VpnProtocol.Vision => 2,
        VpnProtocol.Xhttp => 3,
        VpnProtocol.Shadowsocks => 4,
        _ => 5,
    };

    /// <summary>
    /// XHTTP is no longer a user pick. Old saved pick → Auto.
    /// </summary>
    public static ProtocolPreference Normalize(ProtocolPreference p)
        => p == ProtocolPreference.Xhttp ? ProtocolPreference.Auto : p;

    internal static VpnProtocol? Preferred(ProtocolPreference p) => p switch
    {
        ProtocolPreference.Hysteria2 => VpnProtocol.Hysteria2,
        ProtocolPreference.Vision => VpnProtocol.Vision,
        ProtocolPreference.Grpc => VpnProtocol.Grpc,
        _ => null,
    };

    /// <summary>
    /// Pure connection-planning order, most important sort first:
    /// 1. Hard filter — when the item has non-XHTTP variants, XHTTP variants are dropped.
    /// 2. Demotion — variants whose protocol recently failed sink below the rest. Not a hard
    ///    filter: when the demoted protocol is the only one left, it still gets tried last.
    /// 3. Explicit user preference: preferred variants first, then the default rank.
    ///    <see cref="ProtocolPreference.Auto"/> keeps the default rank as it was.
    /// Extracted as a pure function to keep the rules unit-testable.
    /// </summary>
    public static IReadOnlyList<ServerVariant> Plan(ServerItem item, ProtocolPreference preference,
        IReadOnlySet<VpnProtocol>? demoted = null)
    {
        var nonXhttp = item.HasNonXhttp;
        var preferred = Preferred(Normalize(preference));
        return item.Variants
            .Where(v => !nonXhttp || v.Protocol != VpnProtocol.Xhttp)
            .OrderBy(v => demoted != null && demoted.Contains(v.Protocol) ? 1 : 0)
            .ThenBy(v => preferred is { } pref && v.Protocol == pref ? -1 : DefaultRank(v.Protocol))
            .ToList();
    }

    /// <summary>
    /// Preferences to offer in the selector. XHTTP is never listed; a protocol preference is
    /// hidden when no location offers that protocol. Auto is always listed.
    /// </summary>
    public static IReadOnlyList<ProtocolPreference> AvailablePreferences(IEnumerable<ServerItem> items)
    {
        var present = items.Where(i => i.Kind == ServerKind.Location)
            .SelectMany(i => i.Protocols).ToHashSet();
        return Enum.GetValues<ProtocolPreference>()
            .Where(p => p != ProtocolPreference.Xhttp)
            .Where(p => Preferred(p) is not { } pr || present.Contains(pr))
            .ToList();
    }

    /// <summary>
    /// Fallback profiles for Auto LTE: the LTE profiles that have variants (Crimea ones left
    /// out), ordered by transport method and then by list order.
    /// </summary>
    public static IReadOnlyList<ServerItem> AutoLteFallback(IEnumerable<ServerItem> items)
        => items.Select((item, index) => (item, index))
            .Where(x => x.item.Kind == ServerKind.Lte && !x.item.IsCrimea && x.item.Variants.Count > 0)
            .OrderBy(x => MethodOrder(x.item))
            .ThenBy(x => x.index)
            .Select(x => x.item)
            .ToList();

    /// <summary>
    /// Order of an LTE profile by the method number in its note: M1 first, M3 next, other
    /// numbers after them, profiles without a number last.
    /// </summary>
    internal static int MethodOrder(ServerItem item)
    {
        var m = item.Note != null ? MethodNumber.Match(item.Note) : null;
        if (m is null || !m.Success || !int.TryParse(m.Value, out var n)) return 1000;
        return n switch
        {
            1 => 0,
            3 => 1,
            _ => 10 + n,
        };
    }

    // Digits of the «M1 | …» note; no digits means a profile without a transport method.
    private static readonly Regex MethodNumber = new(@"\d+");

    /// <summary>
    /// Connect to a server. Variants are tried in <see cref="Plan"/> order; after the first
    /// verified success the tunnel is considered up and the proxy applied. The watchdog then
    /// keeps it honest: core deaths reconnect, and a reconnect walks the whole planned list again
    /// rather than retrying the variant that just failed.
    /// </summary>
    public async Task ConnectAsync(ServerItem item, ConnectOptions options, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopSessionAsync(restoreProxy: false).ConfigureAwait(false);
            _options = options;
            _fastest = null;
            _autoLte = item.Kind == ServerKind.AutoLte ? item : null;
            _sessionCts = new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _sessionCts.Token);
            string? error = item.Kind == ServerKind.AutoLte
                ? await EstablishAutoLteAsync(item, null, VpnStatus.Connecting, linked.Token).ConfigureAwait(false)
                : await EstablishAsync(item, VpnStatus.Connecting, linked.Token).ConfigureAwait(false);
            if (error != null)
            {
                Fail(item, error);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            _log.Add("cancelled: new connection or disconnect");
            await CleanupAsync().ConfigureAwait(false);
            _autoLte = null;
            Set(new EngineState(VpnStatus.Disconnected, null, null, null, null, null, null));
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The Fastest action: ask the caller to rank the location servers by tunnel ms (it owns the
    /// proxy keys; the engine stays out of arbitrary config), then connect through the ranked
    /// locations — fastest first — then Auto, then Auto LTE, instead of a hand-picked server.
    /// A failing tunnel or watchdog death re-runs the whole chain.
    /// </summary>
    public async Task ConnectFastestAsync(ServerItem auto,
        Func<CancellationToken, Task<IReadOnlyList<ServerItem>>> rank, ConnectOptions options,
        CancellationToken ct, ServerItem? autoLte = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await StopSessionAsync(restoreProxy: false).ConfigureAwait(false);
            _options = options;
            _fastest = new FastestSession(auto, rank, autoLte);
            _sessionCts = new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _sessionCts.Token);
            var error = await EstablishFastestAsync(_fastest, null, VpnStatus.Connecting, linked.Token)
                .ConfigureAwait(false);
            if (error != null) Fail(auto, error);
        }
        catch (OperationCanceledException)
        {
            _log.Add("cancelled: new connection or disconnect");
            await CleanupAsync().ConfigureAwait(false);
            _fastest = null;
            Set(new EngineState(VpnStatus.Disconnected, null, null, null, null, null, null));
            throw;
        }
        finally { _gate.Release(); }
    }

    private async Task<string?> EstablishFastestAsync(FastestSession f, ServerItem? current,
        VpnStatus phase, CancellationToken ct)
    {
        string? error = null;
        var tried = new HashSet<string>();
        if (current is { Kind: ServerKind.Location })
        {
            tried.Add(current.Id);
            error = await EstablishAsync(current, phase, ct).ConfigureAwait(false);
            if (error == null) return null;
            await StopCoreAsync().ConfigureAwait(false);
        }

        Set(new EngineState(phase, f.Auto, null, null, null, null, null));
        IReadOnlyList<ServerItem> ranked;
        try { ranked = await f.Rank(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Add("fastest: ping failed: " + ex.Message);
            ranked = [];
        }
        var pick = ranked.Where(i => !tried.Contains(i.Id)).Take(FastestMaxTries).ToList();
        _log.Add("fastest: " + (pick.Count == 0 ? "no location answered" : string.Join(", ", pick.Select(i => i.Name))));
        bool lteTried = false;
        if (pick.Count == 0 && ranked.Count == 0 && f.AutoLte is { } lteFallback)
        {
            lteTried = true;
            _log.Add("fastest: trying Auto LTE first");
            error = await EstablishAutoLteAsync(lteFallback, null, phase, ct).ConfigureAwait(false);
            if (error == null) return null;
            await StopCoreAsync().ConfigureAwait(false);
        }
        foreach (var location in pick)
        {
            ct.ThrowIfCancellationRequested();
            error = await EstablishAsync(location, phase, ct).ConfigureAwait(false);
            if (error == null) return null;
            await StopCoreAsync().ConfigureAwait(false);
        }

        if (f.Auto != null)
        {
            _log.Add("fastest: falling back to Auto");
            error = await EstablishAsync(f.Auto, phase, ct).ConfigureAwait(false);
            if (error == null) return null;
        }

        if (f.AutoLte is { } lte && !lteTried)
        {
            await StopCoreAsync().ConfigureAwait(false);
            _log.Add("fastest: falling back to Auto LTE");
            error = await EstablishAutoLteAsync(lte, null, phase, ct).ConfigureAwait(false);
            if (error == null) return null;
        }

        return error ?? "NO_VARIANTS";
    }

    /// <summary>
    /// Connect to the Auto LTE server (after the current one, when reconnecting). If it fails,
    /// try the other LTE fallback profiles in list order.
    /// </summary>
    private async Task<string?> EstablishAutoLteAsync(ServerItem auto, ServerItem? current, VpnStatus phase, CancellationToken ct)
    {
        var order = new List<ServerItem>();
        if (current != null && current.Id != auto.Id) order.Add(current);
        order.Add(auto);
        order.AddRange(_options.LteFallback.Where(i => order.All(o => o.Id != i.Id)));
        string? error = null;
        foreach (var item in order)
        {
            ct.ThrowIfCancellationRequested();
            if (error != null)
            {
                await StopCoreAsync().ConfigureAwait(false);
                if (item.Kind == ServerKind.Lte)
                    _log.Add("auto lte: falling back to " + (item.Variants.FirstOrDefault()?.Remark ?? item.Name));
            }
            error = await EstablishAsync(item, phase, ct).ConfigureAwait(false);
            if (error == null) return null;
        }
        return error ?? "NO_VARIANTS";
    }

    private async Task<string?> EstablishAsync(ServerItem item, VpnStatus phase, CancellationToken ct)
    {
        // Without TUN support on the host, fail here instead of spinning a known-impossible
        // "Connecting".
        if (EffectiveMode == ProxyMode.Tun && !_host.SupportsTun) return "TUN_UNAVAILABLE";
        var plan = Plan(item, _options.Preference, _deadProtocols);
        // Direct routing only applies to some server kinds; the rest use the panel's routing.
        var routing = DirectRouting.AppliesTo(item.Kind) ? _options.Routing : null;
        _log.Add("routing " + (routing is null ? "panel" : routing.EffectiveRegion is { } d ? "direct " + d.Code : "full"));
        string? lastError = null;
        for (var index = 0; index < plan.Count; index++)
        {
            var variant = plan[index];
            ct.ThrowIfCancellationRequested();
            Set(new EngineState(phase, item, variant, null, null, null, null));
            _log.Add($"connect {variant.Remark} [{variant.ProtocolLabel}] {variant.Host}:{variant.Port}");
            var started = DateTime.UtcNow;
            Attempt attempt;
            int socks = 0;
            int http = 0;
            try
            {
                attempt = await TryVariantAsync(variant, routing, ct).ConfigureAwait(false);
                socks = attempt.Socks;
                http = attempt.Http;
                // In TUN mode, wait out the settle time, then make sure the core actually
                // created the adapter before probing.
                if (attempt.Error == null && EffectiveMode == ProxyMode.Tun)
                {
                    await Task.Delay(TunSettle, ct).ConfigureAwait(false);
                    var tunError = await WaitTunReadyAsync(ct).ConfigureAwait(false);
                    if (tunError != null)
                    {
                        _log.Add($"  failed: {tunError} ({Elapsed(started)})");
                        await StopCoreAsync().ConfigureAwait(false);
                        return tunError;
                    }
                }
                if (attempt.Error != null)
                {
                    lastError = attempt.Error;
                    _log.Add($"  failed: {attempt.Error}{(attempt.Detail is null ? "" : " — " + attempt.Detail)} ({Elapsed(started)})");
                    await StopCoreAsync().ConfigureAwait(false);
                    continue;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { _log.Add("  failed: cancelled (" + Elapsed(started) + ")"); throw; }
            catch (Exception ex)
            {
                lastError = ex is OperationCanceledException ? "service timeout" : "core: " + ex.Message;
                _log.Add($"  failed: {lastError} ({Elapsed(started)})");
                await StopCoreAsync().ConfigureAwait(false);
                continue;
            }

            if (EffectiveMode != ProxyMode.Tun)
                _proxy.Enable("127.0.0.1", http, socks);
            _log.Add($"  core up via {variant.ProtocolLabel} ({Elapsed(started)})");
            Set(new EngineState(VpnStatus.Connected, item, variant, null, DateTimeOffset.UtcNow, socks, http));

            string? verifyError;
            try { verifyError = await VerifyAsync(socks, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { _log.Add("  failed: cancelled (" + Elapsed(started) + ")"); throw; }
            if (verifyError != null)
            {
                lastError = "no traffic through tunnel";
                _log.Add($"  failed: {lastError} — {verifyError} ({Elapsed(started)})");
                _deadProtocols.Add(variant.Protocol);
                Set(new EngineState(phase, item, variant, null, null, null, null));
                await StopCoreAsync().ConfigureAwait(false);
                continue;
            }

            // The SOCKS probe above proves the core path. In TUN mode, normal system traffic may
            // still stay on the old route. TunProbe is the system check; on failure, restart on
            // the exact same variant through the system proxy (TunFallback).
            if (EffectiveMode == ProxyMode.Tun)
            {
                bool tunWorks;
                try { tunWorks = await VerifyTunAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                { _log.Add("  failed: cancelled (" + Elapsed(started) + ")"); throw; }
                if (!tunWorks)
                {
                    _log.Add("  tun: tunnel works, but system traffic does not pass the adapter (" + Elapsed(started) + ") — switching to system proxy");
                    _tunFallback = true;
                    Set(new EngineState(phase, item, variant, null, null, null, null));
                    await StopCoreAsync().ConfigureAwait(false);
                    index--;
                    continue;
                }
            }

            _log.Add($"  connected via {variant.ProtocolLabel} ({Elapsed(started)})");
            _watchCts = CancellationTokenSource.CreateLinkedTokenSource(_sessionCts!.Token);
            var watchToken = _watchCts.Token;
            _watchdog = Task.Run(() => WatchAsync(item, socks, watchToken));
            return null;
        }

        return lastError ?? "NO_VARIANTS";
    }

    /// <summary>
    /// Wait up to <see cref="TunReadyTimeout"/> for the adapter: <see cref="TunAdapter.Evaluate"/>
    /// says Ready once the core log proves the creation; a stopped core fails at once.
    /// </summary>
    private async Task<string?> WaitTunReadyAsync(CancellationToken ct)
    {
        var until = DateTime.UtcNow + TunReadyTimeout;
        while (true)
        {
            var status = await _host.GetStatusAsync(ct).ConfigureAwait(false);
            if (!status.Running)
            {
                var last = await LastLogLineAsync().ConfigureAwait(false);
                return "tun stopped" + (last == null ? "" : ": " + last);
            }
            IReadOnlyList<string> lines;
            try { lines = await _host.GetLogAsync(ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { lines = []; }
            if (TunAdapter.Evaluate(lines) == TunAdapter.Readiness.Ready) return null;
            if (DateTime.UtcNow >= until) return "tun adapter not created";
            await Task.Delay(TunPoll, ct).ConfigureAwait(false);
        }
    }

    private static string Elapsed(DateTime started)
        => $"{(DateTime.UtcNow - started).TotalSeconds:0.0}s";

    /// <summary>
    /// One pass over a variant: pick ports, write the config, start the core, wait for its
    /// SOCKS inbound. Error is null when the core is listening; config and start failures are
    /// returned as errors.
    /// </summary>
    private async Task<Attempt> TryVariantAsync(ServerVariant variant, DirectRouting? routing, CancellationToken ct)
    {
        var socks = LocalPorts.Pick(10808);
        var http = LocalPorts.Pick(10809, new[] { socks });
        var tun = EffectiveMode == ProxyMode.Tun;
        string config;
        try
        {
            // In TUN mode the server hosts are resolved to IPv4 up front and handed to the config.
            IReadOnlyDictionary<string, string>? hostMap = null;
            if (tun) hostMap = await ResolveHostsAsync(variant.ConfigJson, ct).ConfigureAwait(false);
            var name = tun ? TunAdapter.PickName(XrayConfig.TunName, AdapterExists) : XrayConfig.TunName;
            if (tun && name != XrayConfig.TunName) _log.Add("  previous adapter still present, using " + name);
            config = XrayConfig.Prepare(variant.ConfigJson, socks, http, tun, hostMap, "warning", routing, name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new Attempt("bad config: " + ex.Message, null, socks, http); }

        try { await _host.StartAsync(config, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new Attempt("xray start: service timeout", null, socks, http); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new Attempt("xray start: " + ex.Message, null, socks, http); }

        if (!await WaitListening(socks, ListenTimeout, ct).ConfigureAwait(false))
        {
            var detail = await LastLogLineAsync().ConfigureAwait(false);
            return new Attempt("xray did not start" + (detail is null ? "" : ": " + detail), null, socks, http);
        }

        return new Attempt(null, null, socks, http);
    }

    /// <summary>
    /// Two probes: VLESS+REALITY occasionally pauses its target connection even while the
    /// tunnel is healthy, so one timeout is not a verdict.
    /// </summary>
    private async Task<string?> VerifyAsync(int socks, CancellationToken ct)
    {
        for (var i = 0; i < 2; i++)
        {
            if (await Probe(socks, ProbeTimeout, ct).ConfigureAwait(false)) return null;
        }

        var detail = await LastLogLineAsync().ConfigureAwait(false);
        return "probe timeout" + (detail is null ? "" : ": " + detail);
    }

    private async Task<bool> VerifyTunAsync(CancellationToken ct)
    {
        for (var i = 0; i < 2; i++)
            if (await TunProbe(ProbeTimeout, ct).ConfigureAwait(false)) return true;
        return false;
    }

    /// <summary>
    /// The mode this session actually uses: after a TUN fallback the system proxy, otherwise the
    /// chosen mode.
    /// </summary>
    private ProxyMode EffectiveMode => _tunFallback ? ProxyMode.SystemProxy : _options.Mode;

    private void ResetSessionMemory()
    {
        _tunFallback = false;
        _deadProtocols.Clear();
    }

    /// <summary>
    /// Hostname → first IPv4 address for each server host in the config. Hosts that don't
    /// resolve are left out; an empty map leaves the config unchanged.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>> ResolveHostsAsync(string configJson, CancellationToken ct)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var host in XrayConfig.ServerHosts(configJson))
        {
            try
            {
                var ip = (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).ConfigureAwait(false)).FirstOrDefault();
                if (ip != null) map[host] = ip.ToString();
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        return map;
    }

    private async Task StopCoreAsync()
    {
        try { await _host.StopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _log.Add("core stop: " + (ex is OperationCanceledException ? "service timeout" : ex.Message)); }
    }

    private async Task<string?> LastLogLineAsync()
    {
        try
        {
            var lines = await _host.GetLogAsync(CancellationToken.None).ConfigureAwait(false);
            return lines.LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
        }
        catch { return null; }
    }

    private void Fail(ServerItem item, string error)
    {
        _proxy.Restore();
        _log.Add("failed: " + error);
        Set(new EngineState(VpnStatus.Failed, item, null, error, null, null, null));
    }

    /// <summary>
    /// Watch the core and the tunnel. A dead process yields the last log line; periodic
    /// explicit-proxy probes catch endpoint trouble; in TUN mode a system-traffic probe catches
    /// traffic that stopped passing the adapter. Any failure starts a reconnect.
    /// </summary>
    private async Task WatchAsync(ServerItem item, int socks, CancellationToken ct)
    {
        var healthFails = 0;
        var tunFails = 0;
        var sinceHealth = TimeSpan.Zero;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(WatchInterval, ct).ConfigureAwait(false);
                sinceHealth += WatchInterval;

                CoreStatus status;
                try { status = await _host.GetStatusAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                { _log.Add("watchdog: core status: " + (ex is OperationCanceledException ? "service timeout" : ex.Message)); continue; }
                if (!status.Running)
                {
                    var last = await LastLogLineAsync().ConfigureAwait(false);
                    _log.Add($"core exited ({status.ExitCode}){(last is null ? "" : ": " + last)}");
                    await ReconnectAsync(item, ct).ConfigureAwait(false);
                    return;
                }

                if (sinceHealth >= HealthInterval)
                {
                    sinceHealth = TimeSpan.Zero;
                    var ok = await Probe(socks, ProbeTimeout, ct).ConfigureAwait(false);
                    healthFails = ok ? 0 : healthFails + 1;
                    if (healthFails >= 2)
                    {
                        _log.Add("tunnel silent, reconnecting");
                        await ReconnectAsync(item, ct).ConfigureAwait(false);
                        return;
                    }

                    if (healthFails == 0 && EffectiveMode == ProxyMode.Tun)
                    {
                        ok = await TunProbe(ProbeTimeout, ct).ConfigureAwait(false);
                        tunFails = ok ? 0 : tunFails + 1;
                        if (tunFails >= 2)
                        {
                            _log.Add("tun: system traffic stopped passing the adapter, reconnecting");
                            await ReconnectAsync(item, ct).ConfigureAwait(false);
                            return;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Add("watchdog: " + ex.Message); }
    }

    /// <summary>
    /// Reconnect with backoff 0s / 5s / 15s, walking the full <see cref="Plan"/> list — and,
    /// for a Fastest session, the whole ranked chain — rather than retrying the variant that
    /// just failed. After the last attempt the tunnel is declared dead.
    /// </summary>
    private async Task ReconnectAsync(ServerItem item, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string? error = null;
            foreach (var delay in ReconnectBackoff)
            {
                ct.ThrowIfCancellationRequested();
                if (delay > TimeSpan.Zero)
                {
                    Set(new EngineState(VpnStatus.Reconnecting, item, null, null, null, null, null));
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }

                await StopCoreAsync().ConfigureAwait(false);
                error = _fastest is { } f
                    ? await EstablishFastestAsync(f, item, VpnStatus.Reconnecting, ct).ConfigureAwait(false)
                    : _autoLte is { } lte
                        ? await EstablishAutoLteAsync(lte, item, VpnStatus.Reconnecting, ct).ConfigureAwait(false)
                        : await EstablishAsync(item, VpnStatus.Reconnecting, ct).ConfigureAwait(false);
                if (error == null) return;
            }

            await StopCoreAsync().ConfigureAwait(false);
            Fail(_fastest?.Auto ?? _autoLte ?? item, error ?? "NO_VARIANTS");
        }
        catch (OperationCanceledException) { }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The OS reported a network change. After a short debounce the session reconnects;
    /// ReconnectAsync queues behind any connect or disconnect that is already in flight.
    /// </summary>
    public void NotifyNetworkChanged()
    {
        _lastNetworkChange = DateTime.UtcNow;
        var stamp = _lastNetworkChange;
        var item = _state.Item;
        var cts = _sessionCts;
        if (item is null || cts is null || _state.Status != VpnStatus.Connected) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(NetworkDebounce, cts.Token).ConfigureAwait(false);
                // A second change inside the window moves the stamp; only the last event leads
                // to a reconnect, and a manual disconnect in the meantime wins outright.
                if (stamp != _lastNetworkChange || _state.Status != VpnStatus.Connected) return;
                _log.Add("network changed, restarting core");
                // Failures seen on the old network say nothing about the new one.
                _deadProtocols.Clear();
                // The reconnect starts its own watchdog; the old one must not take the restart for a core death.
                _watchCts?.Cancel();
                await ReconnectAsync(item, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Disconnect and restore the system proxy. Safe to call when already disconnected.</summary>
    public async Task DisconnectAsync()
    {
        var current = _state.Item;
        _sessionCts?.Cancel();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_state.Status == VpnStatus.Disconnected) return;
            Set(new EngineState(VpnStatus.Disconnecting, current, null, null, null, null, null));
            await StopSessionAsync(restoreProxy: true).ConfigureAwait(false);
            _log.Add("disconnected");
            Set(new EngineState(VpnStatus.Disconnected, current, null, null, null, null, null));
        }
        finally { _gate.Release(); }
    }

    private async Task StopSessionAsync(bool restoreProxy)
    {
        _sessionCts?.Cancel();
        if (_watchdog != null)
        {
            try { await _watchdog.ConfigureAwait(false); } catch { }
            _watchdog = null;
        }
        _sessionCts?.Dispose();
        _sessionCts = null;
        _fastest = null;
        _autoLte = null;
        ResetSessionMemory();
        await CleanupAsync(restoreProxy).ConfigureAwait(false);
    }

    private async Task CleanupAsync(bool restoreProxy = true)
    {
        await StopCoreAsync().ConfigureAwait(false);
        if (restoreProxy) _proxy.Restore();
    }

    private void Set(EngineState s)
    {
        if (_fastest is not null) s = s with { Fastest = true };
        if (_tunFallback) s = s with { TunFallback = true };
        _state = s;
        try { StateChanged?.Invoke(s); } catch { }
    }

    /// <summary>
    /// One connection attempt with its own ports. <see cref="Error"/> is null when the core is
    /// listening.
    /// </summary>
    private sealed record Attempt(string? Error, string? Detail, int Socks, int Http);

    private sealed record FastestSession(
        ServerItem Auto,
        Func<CancellationToken, Task<IReadOnlyList<ServerItem>>> Rank,
        ServerItem? AutoLte = null);

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _gate.Dispose();
    }
}
