namespace SolnoRo.Core.Subscription;

/// <summary>
/// The subscription's own account, read from the `subscription-userinfo` response header
/// (`upload=0; download=0; total=0; expire=1520989550`), so traffic and expiry come with the
/// subscription itself.
///
/// All byte values are taken verbatim as the server reports them rather than recomputed.
/// </summary>
public sealed record SubscriptionUsage(
    long Upload,
    long Download,
    long Total,
    DateTimeOffset? Expire)
{
    public long Used => Upload + Download;

    /// <summary>True when the subscription carries no traffic cap at all.</summary>
    public bool Unlimited => Total <= 0;

    /// <summary>
    /// Parses `upload=0; download=0; total=0; expire=1520989550`. Returns null when the header
    /// is absent, so callers can keep the previous value instead of blanking the UI on a
    /// header-less response.
    /// </summary>
    public static SubscriptionUsage? ParseHeader(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;

        long upload = 0, download = 0, total = 0, expire = 0;
        foreach (var part in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length != 2 || !long.TryParse(kv[1], out var v)) continue;
            switch (kv[0].ToLowerInvariant())
            {
                case "upload": upload = v; break;
                case "download": download = v; break;
                case "total": total = v; break;
                case "expire": expire = v; break;
            }
        }

        return new SubscriptionUsage(
            upload,
            download,
            total,
            expire <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(expire));
    }
}
