using System.Text;

namespace SolnoRo.Core.Platform;

public sealed record CoreStatus(bool Running, int? Pid, int? ExitCode);

/// TUN adapter lifecycle: readiness from the engine log, whether an adapter still exists,
/// picking a free name and waiting for a leftover adapter to disappear.
public static class TunAdapter
{
    /// Readiness of the adapter created last: after the last "Creating adapter" line,
    /// a line containing " started" means it is ready. Earlier lines in the same log
    /// are not counted for the new attempt.
    public enum Readiness { Ready, Pending }

    public static Readiness Evaluate(IReadOnlyList<string> log)
    {
        int start = -1;
        for (int i = log.Count - 1; i >= 0; i--)
            if (log[i].Contains("Creating adapter", StringComparison.OrdinalIgnoreCase)) { start = i; break; }
        if (start < 0) return Readiness.Ready; // the engine did not say it creates TUN at all

        for (int i = start + 1; i < log.Count; i++)
            if (log[i].Contains(" started", StringComparison.OrdinalIgnoreCase)) return Readiness.Ready;
        return Readiness.Pending;
    }

    /// Whether a network interface with that name exists now.
    public static bool Exists(string name)
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// Under which name to start an instance: the preferred name if free, otherwise the
    /// first free of the preferred name with suffixes 2 to 4, else the preferred name.
    public static string PickName(string preferred, Func<string, bool> exists)
    {
        if (!exists(preferred)) return preferred;
        for (int i = 2; i <= 4; i++)
        {
            string next = preferred + i;
            if (!exists(next)) return next;
        }
        return preferred;
    }

    /// Name of the TUN inbound in the config (settings.name of the inbound with protocol "tun").
    public static string? NameInConfig(string configJson)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(configJson);
            if (doc.RootElement.TryGetProperty("inbounds", out var inbounds))
                foreach (var item in inbounds.EnumerateArray())
                {
                    var protocol = item.TryGetProperty("protocol", out var p) ? p.GetString() : null;
                    if (protocol == "tun")
                        return item.TryGetProperty("settings", out var s) && s.TryGetProperty("name", out var n)
                            ? n.GetString() : null;
                }
        }
        catch { }
        return null;
    }

    /// Whether the adapter has been removed within the specified time.
    public static bool WaitGone(string name, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Exists(name))
        {
            if (DateTime.UtcNow >= deadline) return false;
            System.Threading.Thread.Sleep(250);
        }
        return true;
    }

}
