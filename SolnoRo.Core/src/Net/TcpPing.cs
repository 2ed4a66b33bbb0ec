using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace SolnoRo.Core.Net;

// Таймер строки СЕРВЕРЫ: TCP-handshake = реальная задержка до сервера,
// без подключения к VPN.
public static class TcpPing
{
    // Порог (мс): быстрее этого handshake считается перехватом локальным
    // стеком, а не соединением по сети.
    internal const int LocalInterceptMs = 3;

    // Возвращает RTT в мс или null (недоступен / перехвачен локальным стеком).
    public static async Task<int?> MeasureAsync(string host, int port, CancellationToken ct, int timeoutMs = 2500)
    {
        IPAddress? ip;
        try
        {
            ip = IPAddress.TryParse(host, out var literal)
                ? literal
                : (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).ConfigureAwait(false))
                  .FirstOrDefault();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException) { return null; }
        if (ip is null) return null;

        var first = await HandshakeAsync(ip, port, timeoutMs, ct).ConfigureAwait(false);
        // Перехват локальным стеком — TLS-подтверждение: SYN-ACK может
        // прийти от локального стека, настоящий сервер отвечает на
        // TLS-рукопожатие — его время и есть метрика.
        if (first is < LocalInterceptMs)
            return await TlsRoundTripAsync(ip, host, port, timeoutMs, ct).ConfigureAwait(false);
        // Подозрительно долгий handshake (> 400 мс) перемеряем и берём меньшее.
        if (first is null or <= 400) return first;
        var second = await HandshakeAsync(ip, port, timeoutMs, ct).ConfigureAwait(false);
        return second is { } s && s < first ? s : first;
    }

    // TCP-connect с замером (Stopwatch).
    static async Task<int?> HandshakeAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct)
    {
        using var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        var sw = Stopwatch.StartNew();
        try
        {
            await socket.ConnectAsync(new IPEndPoint(ip, port), cts.Token).ConfigureAwait(false);
            return (int)Math.Max(1, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    // RTT TLS-рукопожатия (клиентский Hello → ответ сервера). Отказ быстрее
    // LocalInterceptMs считается локальным перехватом; более поздний ответ,
    // даже с ошибкой рукопожатия, засчитывается как ответ удалённой стороны.
    static async Task<int?> TlsRoundTripAsync(IPAddress ip, string host, int port, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs * 2);  // TCP + TLS: удвоенный потолок
        using var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(ip, port), cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
        await using var stream = new NetworkStream(socket, false);
        await using var ssl = new SslStream(stream, true, (_, _, _, _) => true);  // сертификат не проверяем: важен только факт ответа
        var sw = Stopwatch.StartNew();
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                // IP-литерал не передаём как имя сервера (TargetHost).
                TargetHost = IPAddress.TryParse(host, out _) ? null : host,
            }, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            if (sw.ElapsedMilliseconds < LocalInterceptMs)
                return null;  // мгновенный отказ — локальный перехват, а не ответ сервера
        }
        return (int)Math.Max(1, sw.ElapsedMilliseconds);
    }
}
