namespace SolnoRo.Core.Connection;

/// <summary>
/// On login autostart the network routinely isn't up yet; connecting immediately fails.
/// Wait for connectivity first, bounded.
/// </summary>
public static class StartupGate
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);

    /// <param name="isUp">e.g. NetworkInterface.GetIsNetworkAvailable (an interface is up)</param>
    /// <returns>true if the network came up within the timeout</returns>
    public static async Task<bool> WaitForNetworkAsync(
        Func<bool> isUp, TimeSpan timeout, TimeSpan step, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            bool up;
            try { up = isUp(); } catch { up = false; }
            if (up) return true;
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(step, ct).ConfigureAwait(false);
        }
    }
}
