using System.Text;
using System.Text.Json;
using SolnoRo.Core.Platform;

namespace SolnoRo.Core.Subscription;

/// The last successfully loaded snapshot on disk, protected by the data protector.
/// At startup without the internet/panel, the UI and the last server list are shown from it.
public sealed class SubscriptionCache(string path, IDataProtector protector)
{
    private sealed record Stored(string Json, long Up, long Down, long Total, long? Expire, DateTimeOffset FetchedAt, string Source);

    public SubscriptionSnapshot? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            var stored = JsonSerializer.Deserialize<Stored>(protector.Unprotect(File.ReadAllBytes(path)));
            if (stored is null) return null;
            var usage = new SubscriptionUsage(stored.Up, stored.Down, stored.Total,
                stored.Expire.HasValue ? DateTimeOffset.FromUnixTimeSeconds(stored.Expire.Value) : null);
            return new SubscriptionSnapshot(stored.Json, usage, stored.FetchedAt, stored.Source);
        }
        catch { return null; } // the cache is an optimization: broken — let it reload from the internet
    }

    public void Save(SubscriptionSnapshot snap)
    {
        var u = snap.Usage;
        var stored = new Stored(snap.Json, u?.Upload ?? 0, u?.Download ?? 0, u?.Total ?? 0,
            u?.Expire?.ToUnixTimeSeconds(), snap.FetchedAt, snap.SourceUrl);
        byte[] data = protector.Protect(JsonSerializer.SerializeToUtf8Bytes(stored));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }

    public void Clear() { try { File.Delete(path); } catch { } }

    internal static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);
}
