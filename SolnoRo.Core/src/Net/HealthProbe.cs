/*
 * Checks connectivity by requesting generate_204 endpoints, either through the local SOCKS5 port
 * or directly over IPv4 without any proxy. Both methods try the targets in order and stop at the
 * first 200 or 204 response. Any other failure moves on to the next target, and only cancellation
 * by the caller propagates.
 */
using System.Net;
using System.Net.Http;

namespace SolnoRo.Core.Net;

public static class HealthProbe
{
    // Plain HTTP (не HTTPS): проверяется именно путь через локальный SOCKS5,
    // а не TLS-стек машины.
    static readonly string[] Targets =
    {
        "http://cp.cloudflare.com/generate_204",
        "http://www.gstatic.com/generate_204",
    };

    /// <summary>
    /// The timeout covers the connect step and each request separately, so the worst case is about
    /// one timeout per target.
    /// </summary>
    public static async Task<bool> CheckAsync(int socksPort, TimeSpan timeout, CancellationToken ct)
    {
        using var handler = new SocketsHttpHandler
        {
            Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}"),
            UseProxy = true,
            ConnectTimeout = timeout,
        };
        using var http = new HttpClient(handler) { Timeout = timeout };
        foreach (var url in Targets)
        {
            try
            {
                // ResponseHeadersRead lets the status be checked without reading a body.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // Any other status, such as a redirect, falls through to the next target.
                if (resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent) return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* следующий target */ }
        }
        // Returns false only after every target has failed.
        return false;
    }

    // Проверка системного маршрута напрямую, без прокси (например, в режиме TUN,
    // где SOCKS-проба не показывает состояние пути через TUN).
    public static async Task<bool> CheckSystemAsync(TimeSpan timeout, CancellationToken ct)
    {
        // A zero PooledConnectionLifetime prevents connection reuse, so each request dials through
        // ConnectCallback.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = timeout,
            PooledConnectionLifetime = TimeSpan.Zero,
            // Подключаемся только по IPv4.
            ConnectCallback = async (ctx, token) =>
            {
                // On success the returned NetworkStream owns the socket. On failure the socket is
                // disposed here before rethrowing.
                var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
                { NoDelay = true };
                try
                {
                    // A DnsEndPoint with InterNetwork limits name resolution to IPv4 addresses.
                    await s.ConnectAsync(new DnsEndPoint(ctx.DnsEndPoint.Host, ctx.DnsEndPoint.Port,
                        System.Net.Sockets.AddressFamily.InterNetwork), token).ConfigureAwait(false);
                    return new System.Net.Sockets.NetworkStream(s, ownsSocket: true);
                }
                catch { s.Dispose(); throw; }
            },
        };
        using var http = new HttpClient(handler) { Timeout = timeout };
        foreach (var url in Targets)
        {
            try
            {
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (resp.StatusCode is HttpStatusCode.OK or HttpStatusCode.NoContent) return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* следующий target */ }
        }
        return false;
    }
}
