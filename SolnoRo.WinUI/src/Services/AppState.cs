/*
 * Holds the app's whole runtime state (settings, signed-in user, server catalog, ping results, VPN
 * engine status) and drives sign-in, subscription refresh, pinging and connecting. The constructor
 * builds the services from loaded settings and subscribes to engine and API events. StartAsync
 * cleans leftovers, shows the cached subscription and starts a refresh. RefreshAsync chains
 * profile, subscription URL, subscription fetch, ApplySnapshot, PingAllAsync and region detection.
 * Work that runs off the window thread reaches observable properties and events through OnUi, and
 * most settings changes are persisted with Settings.Save right away.
 */
using System.Collections.Concurrent;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.UI.Dispatching;

using SolnoRo.Core.Api;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Net;
using SolnoRo.Core.Platform;
using SolnoRo.Core.Subscription;
using SolnoRo.Core.Xray;
using SolnoRo.WinUI.Platform;

namespace SolnoRo.WinUI.Services;

/// <summary>Корневое состояние приложения: сессия, подписка, серверы, движок.</summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Dispatcher of the window thread; OnUi uses it to move property changes and events raised by
    /// background tasks onto that thread.
    /// </summary>
    private readonly DispatcherQueue _ui;
    private readonly SubscriptionClient _subClient;
    private readonly SubscriptionCache _subCache;
    /// <summary>
    /// Token of the connect attempt in flight; ConnectAsync cancels and replaces it, and
    /// ToggleAsync, DisconnectAsync and SignOutAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// One-slot gate for RefreshAsync, taken with a zero timeout, so a refresh requested while
    /// another runs is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    [ObservableProperty] private UserInfo? _user;
    [ObservableProperty] private ServerCatalog _catalog = ServerCatalog.Empty;
    [ObservableProperty] private SubscriptionUsage? _usage;
    [ObservableProperty] private ServerItem? _selected;
    [ObservableProperty] private EngineState _vpn = new(VpnStatus.Disconnected, null, null, null);
    /// <summary>
    /// Set when the subscription fetch throws SubscriptionUnavailableException; the catalog already
    /// shown is kept.
    /// </summary>
    [ObservableProperty] private bool _offline;
    [ObservableProperty] private bool _refreshing;

    public AppSettings Settings { get; }
    public DeviceIdentity Device { get; }
    public OrrisApi Api { get; }
    public CoreHost Cores { get; }
    public WinInetProxy Proxy { get; }
    public VpnEngine Engine { get; }
    public SessionTracker Sessions { get; }
    /// <summary>Пинги по id сервера: null — измерен, но недоступен; отсутствует — не измерялся.</summary>
    public ConcurrentDictionary<string, int?> Pings { get; } = new();
    /// <summary>
    /// Raised once, after a whole PingAllAsync pass ends.
    /// </summary>
    public event Action? PingsUpdated;
    /// <summary>Пинг одного сервера обновился — страница списка перерисовывает свой ряд.</summary>
    public event Action<string, int?>? PingMeasured;

    /// <summary>
    /// Carries the reason passed to SignOutAsync, which is null for a plain sign-out.
    /// </summary>
    public event Action<string?>? SignedOut;

    public bool IsSignedIn => !string.IsNullOrEmpty(Settings.Token);

    /// <summary>
    /// Settings load first because language, device identity and proxy depend on them; Api reads
    /// the token through a lambda, so later sign-ins and sign-outs need no new client.
    /// </summary>
    public AppState(DispatcherQueue ui)
    {
        _ui = ui;
        // One DPAPI protector serves both the settings file and the subscription cache.
        var dpapi = new DpapiProtector();
        Settings = AppSettings.Load(dpapi);
        L.Init(Settings.Language);
        Device = WindowsDevice.Create(Settings);
        Api = new OrrisApi(Device, () => Settings.Token);
        _subClient = new SubscriptionClient(Device);
        _subCache = new SubscriptionCache(
            Path.Combine(AppSettings.Dir, "subscription.bin"), dpapi);
        Cores = new CoreHost();
        Proxy = new WinInetProxy(Settings);
        Engine = new VpnEngine(Cores, Proxy);
        Sessions = new SessionTracker(Api);
        // Трекинг сессий получает события движка напрямую, не через UI-поток.
        Engine.StateChanged += Sessions.OnEngineState;
        // UI-side subscriber: replaces Vpn and starts or stops the exit spread probe.
        Engine.StateChanged += s => OnUi(() => { Vpn = s; TrackAutoSpread(s); });
        // A revoked session triggers a full sign-out on the window thread, with the revoked flag
        // set.
        Api.SessionRevoked += reason => OnUi(() => SignOutAsync(reason, revoked: true));
    }

    /// <summary>
    /// Runs the action inline when already on the window thread, keeping call order for UI callers;
    /// otherwise it is queued to the dispatcher.
    /// </summary>
    private void OnUi(Action a)
    {
        if (_ui.HasThreadAccess)
        {
            a();
            return;
        }
        _ui.TryEnqueue(() => a());
    }

    /// <summary>
    /// Пока туннель поднят, раз в минуту четыре замера выходного IP через SOCKS:
    /// число разных серверов балансировщика, встреченных на выходе.
    /// </summary>
    private CancellationTokenSource? _autoExitCts;
    /// <summary>
    /// Distinct balancer servers seen in the last probe round; reset to 0 whenever the engine is
    /// not connected.
    /// </summary>
    [ObservableProperty] private int _autoSpread;

    private void TrackAutoSpread(EngineState s)
    {
        // The probe only starts for a Connected state using the Auto protocol with a SOCKS port; a
        // Connected state that is not Auto leaves any running probe alone.
        if (s.Status == VpnStatus.Connected && s.Variant?.Protocol == VpnProtocol.Auto && s.SocksPort is { } socks)
        {
            // Engine states repeat while connected, and a live token means a loop already runs, so
            // no second one is started.
            if (_autoExitCts != null) return;
            var cts = _autoExitCts = new CancellationTokenSource();
            var config = s.Variant.ConfigJson;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Balancer servers are resolved once from the variant's config and reused by
                    // every round.
                    var servers = await AutoExit.ResolveBalancerAsync(config, cts.Token);
                    while (!cts.IsCancellationRequested)
                    {
                        var tags = new HashSet<string>();
                        // Each round makes up to four exit-IP probes and maps each IP to a server
                        // tag; the set removes repeats, so probes hitting A, B, A and an unmatched
                        // IP give a spread of 2.
                        for (var i = 0; i < 4 && !cts.IsCancellationRequested; i++)
                        {
                            var ip = await AutoExit.ExitIpAsync(socks, cts.Token);
                            var tag = ip is null ? null : AutoExit.Match(servers, ip);
                            if (tag is not null) tags.Add(tag);
                        }
                        // A round with no matched IP keeps the previous value.
                        if (tags.Count > 0) OnUi(() => AutoSpread = tags.Count);
                        // Cancellation makes the delay throw OperationCanceledException, which the
                        // catch below swallows to end the loop.
                        await Task.Delay(TimeSpan.FromSeconds(60), cts.Token);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }
        else if (s.Status != VpnStatus.Connected)
        {
            // Clearing the token lets the next Connected Auto state start a fresh loop.
            _autoExitCts?.Cancel(); _autoExitCts = null;
            AutoSpread = 0;
        }
    }

    public async Task StartAsync()
    {
        // Остатки прошлого запуска (ядро, наш системный прокси) чистим до любых сетевых запросов.
        await Task.Run(async () =>
        {
            try { await Cores.StopAsync(CancellationToken.None); } catch { }
            // The system proxy is restored only when the current one was set by this app.
            if (Proxy.IsOurProxyActive()) Proxy.Restore();
        });
        // Кэш — сначала: чтобы окно не ждало сеть при старте.
        if (_subCache.Load() is { } cached) ApplySnapshot(cached);
        // Not awaited, so startup returns with the cached catalog while the network refresh
        // continues.
        if (IsSignedIn) _ = RefreshAsync();
        _ = LoadAppConfigAsync();
    }

    /// <summary>Флаг чата поддержки и число непрочитанных сообщений.</summary>
    [ObservableProperty] private bool _supportEnabled;
    [ObservableProperty] private int _supportUnread;

    /// <summary>Конфиг сразу, затем непрочитанные сообщения поддержки каждые 2 минуты
    /// (пока вошли и флаг включён).</summary>
    private async Task LoadAppConfigAsync()
    {
        // If the config request fails, SupportEnabled keeps its value and no polling starts.
        var cfg = await Api.GetAppConfigAsync();
        if (cfg.Success)
            SupportEnabled = cfg.Features?.SupportChatEnabled ?? false;
        if (!SupportEnabled)
            return;
        // The loop has no exit but an exception; while signed out it skips the request and keeps
        // waiting.
        while (true)
        {
            if (IsSignedIn)
            {
                var msgs = await Api.GetSupportMessagesAsync();
                if (msgs.Success)
                    SupportUnread = msgs.Unread;
            }
            await Task.Delay(TimeSpan.FromMinutes(2));
        }
    }

    /// <summary>Завершение входа: токен, профиль, подписка.</summary>
    public async Task CompleteSignInAsync(AuthResult auth)
    {
        // The token is set first because RefreshAsync stops unless signed in; the old subscription
        // URL is cleared so the new account's URL is fetched.
        Settings.Token = auth.Token;
        User = auth.User;
        Settings.SubscriptionUrl = null;
        await RefreshAsync();
    }

    public async Task SignOutAsync(string? reason = null, bool revoked = false)
    {
        // Order: cancel connecting, stop the engine, flush sessions, wipe stored and cached data,
        // clear memory, and raise SignedOut last so listeners see the empty state.
        _connectCts?.Cancel();
        if (revoked)
            // Без ожидания: сетевой сбой не должен задерживать выход.
            _ = Sessions.ForgetAsync();
        await Engine.DisconnectAsync();
        // The flush gets at most 5 seconds; if slower, it keeps running unawaited.
        await Task.WhenAny(Sessions.FlushAsync(), Task.Delay(5000));
        Settings.Token = null;
        Settings.SubscriptionUrl = null;
        Settings.LastServerId = null;
        Settings.Save();
        _subCache.Clear();
        User = null;
        Catalog = ServerCatalog.Empty;
        Usage = null;
        Selected = null;
        Pings.Clear();
        SignedOut?.Invoke(reason);
    }

    /// <summary>Профиль, ссылка подписки, сама подписка, затем пинги и регион.</summary>
    public async Task RefreshAsync()
    {
        if (!await _refreshGate.WaitAsync(0)) return;
        Refreshing = true;
        try
        {
            var me = await Api.GetProfileAsync();
            // A failed profile call keeps the current User.
            if (me.Success && me.User is { } profile)
            {
                User = profile;
                if (!string.IsNullOrEmpty(profile.SubscriptionUrl))
                    Settings.SubscriptionUrl = profile.SubscriptionUrl;
            }
            // The token may have been cleared meanwhile, for example by a sign-out, so nothing
            // more is fetched.
            if (!IsSignedIn) return;

            // The API is asked for a URL only when none is known and the profile call did not fail
            // on the network.
            if (string.IsNullOrEmpty(Settings.SubscriptionUrl) && !me.NetworkFailure)
                Settings.SubscriptionUrl = await ResolveSubscriptionUrlAsync();
            Settings.Save();
            if (string.IsNullOrEmpty(Settings.SubscriptionUrl)) return;

            try
            {
                // Only SubscriptionUnavailableException is handled here; any other error leaves
                // RefreshAsync after the finally block releases the gate.
                var snap = await _subClient.FetchAsync(Settings.SubscriptionUrl);
                _subCache.Save(snap);
                ApplySnapshot(snap);
                Offline = false;
            }
            catch (SubscriptionUnavailableException)
            {
                Offline = true;
            }
            // Pings run unawaited, but region detection is awaited, so Refreshing stays true until
            // it is done.
            _ = PingAllAsync();
            await DetectRegionAsync();
        }
        finally
        {
            Refreshing = false;
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Регион сети по ответу сервера — только без туннеля (отключено или сбой).
    /// Без ответа последнее решение остаётся.
    /// </summary>
    private async Task DetectRegionAsync()
    {
        // Only checked with no tunnel up, that is Disconnected or Failed.
        if (Vpn.Status != VpnStatus.Disconnected && Vpn.Status != VpnStatus.Failed) return;
        var r = await Api.WhoAmIAsync("wifi");
        if (!r.Success) return;
        var crimea = r.Region == "crimea";
        // An unchanged answer saves nothing; a change is saved and Catalog is re-announced so
        // views that depend on IsCrimea redraw.
        if (crimea == Settings.IsCrimea) return;
        Settings.IsCrimea = crimea;
        Settings.Save();
        OnUi(() => OnPropertyChanged(nameof(Catalog)));
    }

    /// <summary>
    /// Returns null on any other error, leaving the URL empty so RefreshAsync stops before
    /// fetching.
    /// </summary>
    private async Task<string?> ResolveSubscriptionUrlAsync()
    {
        var r = await Api.GetSubscriptionAsync();
        if (r.Success) return r.Subscription?.SubscriptionUrl;
        // Ключа ещё нет — создаём и спрашиваем снова.
        if (r.ErrorCode == "NO_KEY")
        {
            // The result of creating the key is not checked; the second subscription request
            // decides.
            await Api.EnsureKeyAsync();
            r = await Api.GetSubscriptionAsync();
            if (r.Success) return r.Subscription?.SubscriptionUrl;
        }
        return null;
    }

    /// <summary>
    /// Parsing runs on the caller's thread; a FormatException leaves catalog, usage and selection
    /// as they were, and only the assignments go to the window thread.
    /// </summary>
    private void ApplySnapshot(SubscriptionSnapshot snap)
    {
        ServerCatalog catalog;
        try { catalog = ServerCatalog.Parse(snap.Json); }
        catch (FormatException) { return; }
        OnUi(() =>
        {
            Catalog = catalog;
            Usage = snap.Usage;
            // Прошлый выбор, иначе крымский сервер (для Крыма), иначе «auto», иначе первый.
            var prev = Settings.LastServerId is { } id ? catalog.Find(id) : null;
            var pick = prev
                ?? (Settings.IsCrimea ? catalog.Items.FirstOrDefault(i => i.IsCrimea) : null)
                ?? catalog.Find("auto") ?? catalog.OfKind(ServerKind.Auto).FirstOrDefault()
                ?? catalog.Items.FirstOrDefault();
            Selected = pick;
        });
    }

    /// <summary>Измерения — TCP-коннект до точки пинга каждого сервера, не больше 8 разом.</summary>
    public async Task PingAllAsync()
    {
        // Exchange returns the previous flag, so a 1 means a pass is already running and this call
        // returns.
        if (Interlocked.Exchange(ref _pingRunning, 1) == 1) return;
        try
        {
            OnUi(() => Pinging = true);
            // Works on a snapshot of the catalog; items without a PingTarget are skipped and keep
            // any older results.
            var items = Catalog.Items.Where(i => i.PingTarget != null).ToList();
            // At most 8 measurements run at once.
            using var limit = new SemaphoreSlim(8);
            await Task.WhenAll(items.Select(async item =>
            {
                await limit.WaitAsync();
                // Stays null on an exception, which is recorded as measured but unreachable.
                int? ms = null;
                try
                {
                    var (host, port) = item.PingTarget!.Value;
                    ms = await TcpPing.MeasureAsync(host, port, CancellationToken.None, 2500);
                }
                catch { }
                finally
                {
                    limit.Release();
                }
                // Оптимистичное обновление до конца списка: каждый ряд получает
                // свой пинг, едва измерен, а не все разом на финише.
                Pings[item.Id] = ms;
                OnUi(() => PingMeasured?.Invoke(item.Id, ms));
            }));
        }
        finally
        {
            // The flag is reset before the UI is told the pass ended.
            Interlocked.Exchange(ref _pingRunning, 0);
            OnUi(() => { Pinging = false; PingsUpdated?.Invoke(); });
        }
    }

    [ObservableProperty] private bool _pinging;
    private int _pingRunning;

    /// <summary>Выбор сервера запоминается в настройках.</summary>
    public void Select(ServerItem item)
    {
        Selected = item;
        Settings.LastServerId = item.Id;
        Settings.Save();
    }

    public bool IsBusy => Vpn.Status is VpnStatus.Connecting or VpnStatus.Reconnecting or VpnStatus.Disconnecting;

    /// <summary>Кнопка: при подключении — отмена, подключено — отключение, иначе — подключение.</summary>
    public async Task ToggleAsync()
    {
        // Any other status, including Disconnecting and Failed, starts a connect.
        switch (Vpn.Status)
        {
            case VpnStatus.Connecting or VpnStatus.Reconnecting:
                _connectCts?.Cancel();
                // Подключение в полёте: ждём отключения движка, чтобы отмена не выглядела зависшей.
                await Engine.DisconnectAsync();
                break;
            case VpnStatus.Connected:
                await DisconnectAsync();
                break;
            default:
                await ConnectAsync();
                break;
        }
    }

    /// <summary>
    /// Сервер текущей сессии: у быстрейшего — пункт «auto» (или выбранный),
    /// иначе — сервер, к которому подключён движок.
    /// </summary>
    public ServerItem? SessionChoice =>
        Vpn.Fastest ? Catalog.Find("auto") ?? Selected ?? Vpn.Item : Vpn.Item;

    /// <summary>
    /// Falls back to Selected and does nothing without a server; picking a different item also
    /// persists it, and any attempt in flight is cancelled.
    /// </summary>
    public async Task ConnectAsync(ServerItem? item = null)
    {
        item ??= Selected;
        if (item == null) return;
        if (!ReferenceEquals(item, Selected)) Select(item);
        _connectCts?.Cancel();
        _connectCts = new CancellationTokenSource();

        // LTE fallback servers are gathered from the whole catalog, and only for Auto and AutoLte
        // items.
        var options = new ConnectOptions
        {
            Mode = Settings.Mode,
            Preference = VpnEngine.Normalize(Settings.Protocol),
            Routing = Routing,
            LteFallback = item.Kind is ServerKind.Auto or ServerKind.AutoLte
                ? VpnEngine.AutoLteFallback(Catalog.Items) : Array.Empty<ServerItem>()
        };
        try
        {
            // Вся работа подключения — в фоне, чтобы не замораживать окно.
            if (item.Kind == ServerKind.Auto)
            {
                var rank = FastestRanker(Catalog, options.Preference);
                var autoLte = Catalog.OfKind(ServerKind.AutoLte).FirstOrDefault();
                await Task.Run(
                    () => Engine.ConnectFastestAsync(item, rank, options, _connectCts.Token,
                                                     autoLte));
            }
            else
                await Task.Run(() => Engine.ConnectAsync(item, options, _connectCts.Token));
        }
        catch (OperationCanceledException) { return; }
        // Ядро не поднялось или туннель остановился — сбросить, чтобы следующее
        // подключение запустило его заново.
        if (Engine.State.Status != VpnStatus.Connected
            && (Engine.State.Message?.StartsWith("xray start")    == true
            || Engine.State.Message?.StartsWith("tun stopped")   == true))
        {
            Cores.Reset();
        }
    }

    /// <summary>Candidates → замер → финалисты по скорости. Только FASTEST.</summary>
    private Func<CancellationToken, Task<IReadOnlyList<ServerItem>>> FastestRanker(
        ServerCatalog catalog, ProtocolPreference preference)
    {
        return async ct =>
        {
            var candidates = FastestPicker.Candidates(catalog, preference);
            var ranked = await FastestPicker.RankAsync(candidates, preference,
                (h, p, t) => TcpPing.MeasureAsync(h, p, t, 1500), ct);
            // Замеры ранжирования — в общий кэш пингов и в ряды списка.
            foreach (var r in ranked)
            {
                Pings[r.Item.Id] = r.Ms;
                OnUi(() => PingMeasured?.Invoke(r.Item.Id, r.Ms));
            }
            // Logs answered over candidates and up to five fastest, e.g. "fastest: 3/5 answered, A
            // 40ms, B 55ms, C 90ms".
            Engine.Log.Add($"fastest: {ranked.Count}/{candidates.Count} answered" +
                string.Concat(ranked.Take(5).Select(r => $", {r.Item.Name} {r.Ms}ms")));
            return ranked.Select(r => r.Item).ToList();
        };
    }

    /// <summary>
    /// Маршрутизация подключения: выбор пользователя, иначе регион по подсказкам ОС,
    /// иначе весь трафик через туннель.
    /// </summary>
    public DirectRouting Routing =>
        Settings.Routing is { } m ? new DirectRouting(m, Settings.DirectRegionCode)
                                  : (DetectedRegion is { } d ? DirectRouting.Regional(d) : DirectRouting.Full);

    /// <summary>Раскладка уже задавалась — мастер больше не появляется сам.</summary>
    public bool RoutingAsked => Settings.RoutingAsked;

    /// <summary>
    /// Сохранённый регион, иначе — определённый по ОС, если пользователь
    /// ещё не выбирал маршрутизацию.
    /// </summary>
    public DirectRegion? SavedRegion
    {
        get
        {
            // The saved code wins; the detected region is offered only while the user has never
            // chosen a routing mode.
            var region = DirectRegion.Find(Settings.DirectRegionCode);
            return region ?? (Settings.Routing == null ? DetectedRegion : null);
        }
    }

    /// <summary>
    /// Регион пользователя по подсказкам ОС (часовой пояс, страна, язык интерфейса).
    /// Считается однажды на процесс.
    /// </summary>
    private bool _detectedDone;
    private DirectRegion? _detected;
    /// <summary>
    /// The result is cached after the first read, null included; each OS hint has its own try, so
    /// one failing only leaves that hint null.
    /// </summary>
    public DirectRegion? DetectedRegion
    {
        get
        {
            if (_detectedDone) return _detected;
            _detectedDone = true;
            string? tz = null;
            string? country = null;
            string? language = null;
            try { tz = TimeZoneInfo.Local.Id; } catch { }
            try { country = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { }
            try { language = System.Globalization.CultureInfo.CurrentUICulture.Name; } catch { }
            return _detected = DirectRegion.Detect(tz, country, language);
        }
    }

    /// <summary>Мастер закрыт осознанно.</summary>
    public void MarkRoutingAsked()
    {
        Settings.RoutingAsked = true;
        Settings.Save();
    }

    /// <summary>
    /// Смена раскладки из UI: если маршрутизация изменилась, идущая сессия
    /// переподключается к тому же серверу.
    /// </summary>
    public async Task SetRoutingAsync(RoutingMode mode, DirectRegion? region = null)
    {
        var before = Routing;
        // The region code is written first because SavedRegion, read next, depends on it; a null
        // region keeps the saved or detected code.
        Settings.DirectRegionCode = region?.Code ?? SavedRegion?.Code;
        // Regional без известного региона сводится к Full.
        Settings.Routing = mode == RoutingMode.RegionalDirect && SavedRegion == null
            ? RoutingMode.FullVpn : mode;
        Settings.Save();
        OnPropertyChanged(nameof(Routing));
        // Reconnects only if effective routing changed, a session server exists, routing applies
        // to its kind and the engine is connecting, connected or reconnecting; e.g. switching Full
        // to Regional while on server X restarts the connection to X.
        if (before == Routing || SessionChoice is not { } session) return;
        if (!DirectRouting.AppliesTo((Vpn.Item ?? session).Kind)) return;
        if (Vpn.Status is not (VpnStatus.Connected or VpnStatus.Reconnecting or VpnStatus.Connecting))
            return;
        await ConnectAsync(session);
    }

    public async Task DisconnectAsync()
    {
        _connectCts?.Cancel();
        await Engine.DisconnectAsync();
    }

    /// <summary>
    /// Cases are tried in order: null, two exact codes, a "tun stopped" prefix, then "not found" in
    /// either language ignoring case; anything else gets the no-traffic text.
    /// </summary>
    public static string DescribeError(string? code) => code switch
    {
        null => L.ErrGeneric,
        "TUN_UNAVAILABLE" => L.ErrTunUnavailable,
        "no traffic through tunnel" => L.ErrNoTraffic,
        _ when code.StartsWith("tun stopped") => L.ErrTunFailed,
        _ when code.Contains("not found", StringComparison.OrdinalIgnoreCase)
            || code.Contains("не найден", StringComparison.OrdinalIgnoreCase) => L.ErrCoreMissing,
        _ => L.ErrNoTraffic
    };

    // ---------- лог ----------

    /// <summary>Журнал + лог xray — для писем поддержки.</summary>
    public async Task<string> CollectLogAsync()
    {
        // Builds a header with version and device, a settings line, the engine log, then the last
        // 80 xray lines; a failing xray log read is left out silently.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"SolnoRo {DeviceIdentity.AppVersion} ({DeviceIdentity.AppBuild}), Windows {Device.OsVersion}, {Device.Model}");
        // Routing shows the effective region code or "full", marked "(auto)" when the user never
        // chose.
        sb.AppendLine($"mode={Settings.Mode}" + (Engine.State.TunFallback ? " (fallback: SystemProxy)" : "") +
            $" protocol={Settings.Protocol}" +
            $" routing={Routing.EffectiveRegion?.Code ?? "full"}{(Settings.Routing == null ? " (auto)" : "")}" +
            $" service={Cores.UsingService} servers={Catalog.Items.Count}");
        foreach (var l in Engine.Log.Snapshot()) sb.AppendLine(l);
        try
        {
            var xray = await Cores.GetLogAsync();
            if (xray.Count > 0)
            {
                sb.AppendLine("--- xray ---");
                foreach (var l in xray.TakeLast(80)) sb.AppendLine(l);
            }
        }
        catch { }
        return sb.ToString();
    }
}
