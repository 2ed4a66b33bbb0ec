/*
 * Interfaces with no implementation here that the platform layer provides. One runs a core that is
 * started from a JSON configuration string, stopped, and asked for its status and log lines. One
 * protects and unprotects byte arrays. One enables a system proxy on a single host with separate
 * HTTP and SOCKS ports, restores it, and reports whether its own proxy is active.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoRo.Core.Platform;

public interface ICoreHost
{
    /// <summary>True if current platform supports VPN/TUN mode.</summary>
    bool SupportsTun { get; }

    Task StartAsync(string configJson, CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    Task<CoreStatus> GetStatusAsync(CancellationToken ct);
    Task<IReadOnlyList<string>> GetLogAsync(CancellationToken ct);
}

public interface IDataProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] cipher);
}

public interface ISystemProxy
{
    void Enable(string host, int httpPort, int socksPort);
    void Restore();
    bool IsOurProxyActive();
}
