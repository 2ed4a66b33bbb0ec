using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SolnoRo.Core.Platform;

/// <summary>
/// Runs the Xray core: through the SolnoRo service (SYSTEM, so TUN works) over the named pipe
/// <see cref="PipeName"/>, one JSON line in and one out per connection; when the service does not
/// answer, as <c>core/xray.exe</c> beside the app (system proxy only). The choice is made on first
/// use and kept until <see cref="Reset"/>.
/// </summary>
public sealed class CoreHost : ICoreHost
{
    public const string PipeName = "SolnoRo.Pipe";
    private static readonly TimeSpan PipeConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PipeReplyTimeout = TimeSpan.FromSeconds(30);

    private readonly string _pipeName;
    private readonly string _configPath;
    private readonly CoreProcess _local;
    private volatile int _choice; // 0 — not asked yet, 1 — service, 2 — local process

    public CoreHost(string? coreDir = null, string pipeName = PipeName)
    {
        coreDir ??= Path.Combine(AppContext.BaseDirectory, "core");
        _pipeName = pipeName;
        _configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolnoRo", "run", "xray.json");
        _local = new CoreProcess("xray", Path.Combine(coreDir, "xray.exe"), coreDir);
    }

    /// <summary>The core runs through the service.</summary>
    public bool UsingService => Choose() == 1;

    /// <summary>TUN needs the service: the app itself has no rights to create the adapter.</summary>
    public bool SupportsTun => UsingService;

    /// <summary>Forget the choice: the next call asks the service again.</summary>
    public void Reset() => _choice = 0;

    public async Task StartAsync(string configJson, CancellationToken ct)
    {
        if (UsingService)
        {
            await SendAsync(new { action = "start", config = configJson }, ct).ConfigureAwait(false);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
        await File.WriteAllTextAsync(_configPath, configJson, new UTF8Encoding(false), ct).ConfigureAwait(false);
        await Task.Run(() => _local.Start(_configPath), ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (UsingService) await SendAsync(new { action = "stop" }, ct).ConfigureAwait(false);
        else await Task.Run(_local.Stop, ct).ConfigureAwait(false);
    }

    public async Task<CoreStatus> GetStatusAsync(CancellationToken ct)
    {
        if (!UsingService) return new CoreStatus(_local.Running, _local.Pid, _local.ExitCode);
        var data = await SendAsync(new { action = "status" }, ct).ConfigureAwait(false);
        return new CoreStatus(data.GetProperty("running").GetBoolean(), IntOrNull(data, "pid"), IntOrNull(data, "exitCode"));
    }

    public async Task<IReadOnlyList<string>> GetLogAsync(CancellationToken ct = default)
    {
        if (!UsingService) return _local.Tail();
        var data = await SendAsync(new { action = "log" }, ct).ConfigureAwait(false);
        return data.GetProperty("lines").EnumerateArray().Select(l => l.GetString() ?? "").ToList();
    }

    private static int? IntOrNull(JsonElement data, string name) =>
        data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private int Choose()
    {
        if (_choice == 0)
        {
            bool answered;
            try { answered = Task.Run(() => SendAsync(new { action = "ping" }, CancellationToken.None)).Wait(PipeReplyTimeout); }
            catch { answered = false; }
            _choice = answered ? 1 : 2;
        }
        return _choice;
    }

    /// <summary>One request to the service: its <c>data</c> on success, an exception with its error otherwise.</summary>
    private async Task<JsonElement> SendAsync(object request, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(PipeReplyTimeout);
        await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(PipeConnectTimeout, timeout.Token).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token).ConfigureAwait(false);
        var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false)
            ?? throw new IOException("service closed the pipe");
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        if (!root.GetProperty("ok").GetBoolean())
            throw new InvalidOperationException(root.TryGetProperty("error", out var e) ? e.GetString() : "service error");
        return root.TryGetProperty("data", out var data) ? data.Clone() : default;
    }
}
