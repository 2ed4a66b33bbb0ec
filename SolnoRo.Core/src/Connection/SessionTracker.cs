using SolnoRo.Core.Api;

namespace SolnoRo.Core.Connection;

/// <summary>
/// Surfaces the desktop session-reporter lifecycle as an explicit object. Owns the
/// stale-session-recovery decisions.
///
/// Discipline:
///   - Stale recovery: a heartbeat answered with SESSION_NOT_FOUND means the local id refers to a
///     session the server already closed. We clear local state and start a new session.
///   - Heartbeat runs on a background loop, not tied to engine events, to keep server "last seen"
///     fresh while the engine is connected. Survives brief engine reconnects (our job is
///     "don't lose the session record").
/// </summary>
public sealed class SessionTracker : IDisposable
{
    public static readonly TimeSpan DefaultHeartbeat = TimeSpan.FromMinutes(5);
    private readonly ISessionApi _api;
    private readonly TimeSpan _requestTimeout;

    private long? _id;
    private string? _server;
    private bool _connected;

    private readonly CancellationTokenSource _life = new();
    private readonly object _chainLock = new();
    private Task _chain = Task.CompletedTask;

    // protocol label of the connected variant, sent with the session start
    private string _protocol = "";
    private bool _fresh = true;  // true after Connecting/Disconnected/Failed until the next Connected,
                                 // so restore onto the same server doesn't mint a duplicate session

    public SessionTracker(ISessionApi api, TimeSpan? heartbeat = null, TimeSpan? requestTimeout = null)
    {
        _api = api;
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(20);
        _ = HeartbeatLoopAsync(heartbeat ?? DefaultHeartbeat, _life.Token);
    }

    public long? CurrentId => _id;

    public void OnEngineState(EngineState s) => Enqueue(() => HandleAsync(s));

    public void Pulse() => Enqueue(BeatAsync);

    // Unregister the session and wait for the server to acknowledge, so the quota slot is released
    // before we exit. Idempotent. The caller should bound the wait with Task.WhenAny.
    public Task EndAsync() => Enqueue(EndCurrentAsync);

    // drop the local handle without telling the server - for onSignedOut (the user-facing
    // sign-out endpoint already terminated the row server-side)
    public Task ForgetAsync() => Enqueue(() => { _id = null; return Task.CompletedTask; });

    public Task FlushAsync() => Enqueue(() => Task.CompletedTask);

    /// <summary>
    /// Serialize all session work. A mint round-trip in flight when the engine immediately drops
    /// would otherwise resolve after a drop-handler already forgot the id, adopting an orphan.
    /// </summary>
    private Task Enqueue(Func<Task> op)
    {
        lock (_chainLock)
            return _chain = _chain.ContinueWith(async _ =>
            {
                try { await op().ConfigureAwait(false); } catch { }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    private async Task HandleAsync(EngineState s)
    {
        switch (s.Status)
        {
            case VpnStatus.Connecting:
                _fresh = true;
                break;

            case VpnStatus.Connected:
                _connected = true;
                var name = s.Item?.Name ?? "VPN";
                _protocol = s.Variant?.ProtocolLabel ?? "";
                if (_id is not null)
                {
                    // Reconnecting keeps status until the tunnel is actually back; do not churn the
                    // server session on that transient event
                    if (!_fresh || name == _server) { _server = name; _fresh = false; return; }
                    // the first auto-restore after launch lands on the same server restore-apply
                    // just reported - adopt it rather than minting a duplicate
                }
                _fresh = false;
                await EndCurrentAsync().ConfigureAwait(false);
                await StartAsync(name).ConfigureAwait(false);
                break;

            case VpnStatus.Disconnected:
            case VpnStatus.Failed:
                _connected = false;
                _fresh = true;
                await EndCurrentAsync().ConfigureAwait(false);
                break;
        }
    }

    private async Task StartAsync(string name)
    {
        _server = name;
        using var cts = Timeout();
        var result = await _api.StartSessionAsync(name, _protocol, cts.Token).ConfigureAwait(false);
        if (result.Success && result.Session is { Id: > 0 } s) _id = s.Id;
    }

    private async Task EndCurrentAsync()
    {
        if (_id is not { } id) return;
        _id = null;
        using var cts = Timeout();
        await _api.EndSessionAsync(id, cts.Token).ConfigureAwait(false);
    }

    private async Task BeatAsync()
    {
        if (!_connected || _server is null) return;
        if (_id is not { } id) { await StartAsync(_server).ConfigureAwait(false); return; }

        ApiResult result;
        using (var cts = Timeout()) result = await _api.SessionHeartbeatAsync(id, cts.Token).ConfigureAwait(false);

        if (result.ErrorCode == "SESSION_NOT_FOUND" && _id == id)
        {
            _id = null;
            await StartAsync(_server).ConfigureAwait(false);
        }
    }

    private async Task HeartbeatLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await Enqueue(BeatAsync).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private CancellationTokenSource Timeout()
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        cts.CancelAfter(_requestTimeout);
        return cts;
    }

    public void Dispose()
    {
        _life.Cancel();
        _life.Dispose();
    }
}
