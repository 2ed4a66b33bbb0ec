using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolnoRo.Core.Platform;

namespace SolnoRo.Svc;

/// <summary>
/// Named-pipe listener. Protocol: client writes one UTF-8 JSON line, service
/// writes one JSON reply line; one request/reply per connection.
/// ACL: SYSTEM + Administrators full, authenticated users R/W, Network denied.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    public const string PipeName = "SolnoRo.Pipe";
    private const int MaxRequestBytes = 4 * 1024 * 1024;

    private readonly ILogger<PipeServer> _log;
    private readonly CoreProcess _xray;
    private readonly string _runDir;

    public PipeServer(ILogger<PipeServer> log)
    {
        _log = log;
        var coreDir = Path.Combine(AppContext.BaseDirectory, "core");
        _runDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolnoRo", "run");
        _xray = new CoreProcess("xray", Path.Combine(coreDir, "xray.exe"), coreDir);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        PrepareRunDir();
        _log.LogInformation("SolnoRo service started, pipe {Pipe}", PipeName);
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create(
                    PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    inBufferSize: 0, outBufferSize: 0, pipeSecurity: PipeAcl());
                await pipe.WaitForConnectionAsync(ct);
                // HandleClientAsync owns the pipe from here (disposes it on exit);
                // don't await so we can accept the next client immediately.
                var client = pipe;
                pipe = null;
                _ = HandleClientAsync(client, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Pipe accept error");
                pipe?.Dispose();
                await Task.Delay(1000, ct);
            }
        }
        _xray.Stop();
    }

    private static PipeSecurity PipeAcl()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        return security;
    }

    private void PrepareRunDir()
    {
        var dir = Directory.CreateDirectory(_runDir);
        var sec = new DirectorySecurity();
        sec.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        dir.SetAccessControl(sec);
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            await using var _ = pipe;
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 64 * 1024, leaveOpen: true)
                { AutoFlush = true };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var line = await reader.ReadLineAsync(timeout.Token);
            if (line == null) return;
            if (line.Length > MaxRequestBytes)
            {
                await writer.WriteLineAsync(Error("request too large"));
                return;
            }
            await writer.WriteLineAsync(Process(line));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Client handler error");
        }
    }

    private string Process(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var action = root.GetProperty("action").GetString() ?? "";
            switch (action)
            {
                case "ping":
                    return Ok(new { version = typeof(PipeServer).Assembly.GetName().Version?.ToString() });
                case "start":
                    return Start(root);
                case "stop":
                    return Stop();
                case "status":
                    return Status();
                case "log":
                    return Ok(new { lines = _xray.Tail() });
                default:
                    return Error("unknown action " + action);
            }
        }
        catch (Exception ex)
        {
            return Error(ex.Message);
        }
    }

    private string Start(JsonElement root)
    {
        var config = root.GetProperty("config").GetString() ?? "";
        var cfg = JsonNode.Parse(config); // validate
        KeepFilesInRunDir(cfg);
        var path = Path.Combine(_runDir, "xray.json");
        File.WriteAllText(path, cfg?.ToJsonString() ?? config, new UTF8Encoding(false));
        _xray.Start(path);
        _log.LogInformation("Started xray pid {Pid}", _xray.Pid);
        return Ok(new { pid = _xray.Pid });
    }

    /// <summary>
    /// The core runs as SYSTEM: the files its config has it write (the logs, a TLS key log) are
    /// kept in the run folder.
    /// </summary>
    private void KeepFilesInRunDir(JsonNode? cfg)
    {
        if (cfg is not JsonObject obj) return;
        if (obj["log"] is JsonObject log)
            foreach (var key in new[] { "access", "error" }) KeepInRunDir(log, key);
        foreach (var list in new[] { "inbounds", "outbounds" })
            foreach (var bound in (obj[list] as JsonArray)?.OfType<JsonObject>() ?? [])
                if (bound["streamSettings"]?["tlsSettings"] is JsonObject tls) KeepInRunDir(tls, "masterKeyLog");
    }

    private void KeepInRunDir(JsonObject node, string key)
    {
        // "" (the console) and "none" (no log) name no file
        if (node[key] is JsonValue v && v.TryGetValue<string>(out var file) && file is not ("" or "none"))
            node[key] = Path.Combine(_runDir, Path.GetFileName(file));
    }

    private string Stop()
    {
        _xray.Stop();
        return Ok(null);
    }

    private string Status()
        => Ok(new { running = _xray.Running, pid = _xray.Pid, exitCode = _xray.ExitCode });

    private static string Ok(object? data)
        => JsonSerializer.Serialize(new { ok = true, data });
    private static string Error(string msg)
        => JsonSerializer.Serialize(new { ok = false, error = msg });
}
