using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OrrisServer;
using SolnoRo.Core.Net;

namespace SolnoRo.Tests;

/// <summary>
/// A VPN server and "the internet" on loopback: Debian's v2ray in server mode (VLESS over TCP and over
/// WebSocket) whose freedom outbound is redirected to a local HTTP responder answering 204, so the
/// engine's probe of cp.cloudflare.com passes through the tunnel with no network. DeadPort has no server.
/// </summary>
public sealed class VpnLab : IAsyncLifetime
{
    private readonly TcpListener _responder = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private Process? _server;
    private int _hits;

    public int VisionPort { get; } = FreePort();
    public int WsPort { get; } = FreePort();
    public int DeadPort { get; } = FreePort();
    /// <summary>Requests that reached the responder through a tunnel.</summary>
    public int Hits => Volatile.Read(ref _hits);

    public async Task InitializeAsync()
    {
        _responder.Start();
        _ = Task.Run(RespondAsync);
        var port = ((IPEndPoint)_responder.LocalEndpoint).Port;
        var config = Path.Combine(Path.GetTempPath(), $"solnoro-lab-{Environment.ProcessId}.json");
        string Inbound(int p, string network) =>
            $$$"""{"listen":"127.0.0.1","port":{{{p}}},"protocol":"vless","settings":{"clients":[{"id":"{{{ServerDef.Uuid}}}"}],"decryption":"none"},"streamSettings":{"network":"{{{network}}}"}}""";
        await File.WriteAllTextAsync(config, $$$"""
            {"log":{"loglevel":"warning"},
             "inbounds":[{{{Inbound(VisionPort, "tcp")}}},{{{Inbound(WsPort, "ws")}}}],
             "outbounds":[{"protocol":"freedom","settings":{"redirect":"127.0.0.1:{{{port}}}"}}]}
            """);
        _server = Process.Start(new ProcessStartInfo("v2ray", ["-config", config]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        foreach (var p in new[] { VisionPort, WsPort })
            Assert.True(await LocalPorts.WaitListeningAsync(p, TimeSpan.FromSeconds(15), default), "v2ray server did not start");
    }

    public Task DisposeAsync()
    {
        _stop.Cancel();
        _responder.Stop();
        try { _server?.Kill(true); } catch (InvalidOperationException) { }
        return Task.CompletedTask;
    }

    private async Task RespondAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _responder.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using var _ = client;
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                Interlocked.Increment(ref _hits);
                await stream.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
            });
        }
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

[CollectionDefinition("vpn")]
public sealed class VpnCollection : ICollectionFixture<VpnLab>;
