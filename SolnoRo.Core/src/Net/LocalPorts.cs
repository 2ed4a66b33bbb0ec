/*
 * Chooses local TCP ports on loopback and waits for a listener to appear. Pick returns the
 * preferred port unless it is excluded or taken. Otherwise it asks the OS for an ephemeral port,
 * up to 20 times. Every probe releases its port before returning, so another process could claim
 * it before the caller binds.
 */
using System.Net;
using System.Net.Sockets;

namespace SolnoRo.Core.Net;

public static class LocalPorts
{
    public static int Pick(int preferred, params int[] exclude)
    {
        if (!exclude.Contains(preferred) && IsFree(preferred)) return preferred;
        // If all 20 ephemeral ports are excluded, this throws InvalidOperationException.
        for (var i = 0; i < 20; i++)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            if (!exclude.Contains(p)) return p;
        }
        throw new InvalidOperationException("Нет свободного локального порта");
    }

    /// <summary>
    /// A port counts as free when binding on loopback succeeds. Other interfaces are not checked.
    /// </summary>
    public static bool IsFree(int port)
    {
        try
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    // Ждём, пока на локальном порту появится слушатель.
    public static async Task<bool> WaitListeningAsync(int port, TimeSpan timeout, CancellationToken ct)
    {
        // A refused connect retries every 150 ms until the deadline. Cancellation throws instead
        // of returning false.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var c = new TcpClient();
                await c.ConnectAsync(IPAddress.Loopback, port, ct).ConfigureAwait(false);
                return true;
            }
            catch (SocketException)
            {
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
        }
        return false;
    }
}
