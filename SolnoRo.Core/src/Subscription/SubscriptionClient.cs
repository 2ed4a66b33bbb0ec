/*
 * Fetches the panel subscription and returns a snapshot of the Xray JSON server list with its
 * usage metadata. FetchAsync tries each URL from CandidateUrls in order, sending the device
 * headers each time. The first response that has a success status, starts with '[' and parses as a
 * server list wins, and the snapshot records that URL. Any other failure moves on to the next
 * candidate. Only cancellation by the caller stops the loop early.
 */
using System.Net;
using System.Net.Http.Headers;
using SolnoRo.Core.Platform;

namespace SolnoRo.Core.Subscription;

public sealed record SubscriptionSnapshot(string Json, SubscriptionUsage? Usage, DateTimeOffset FetchedAt, string SourceUrl);

/// Client of the panel subscription: headers carry the HWID,
/// the response — Xray JSON configs and the metadata in the header
/// `subscription-userinfo`. If a host fails, the same path is tried on the mirror hosts.
public sealed class SubscriptionClient
{
    private readonly HttpClient _http;
    private readonly DeviceIdentity _device;

    public SubscriptionClient(DeviceIdentity device, HttpMessageHandler? handler = null)
    {
        _device = device;
        // The default handler uses no proxy and gives up connecting after 8 seconds. Each whole
        // request is also limited to 20 seconds.
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            AutomaticDecompression = DecompressionMethods.All,
            UseProxy = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// Mirror hosts that serve the same subscription paths.
    public static readonly string[] MirrorHosts = { "sub.mirror-one.example", "sub.mirror-two.example" };

    /// The subscription URL first, then the same path on each mirror host
    /// (only for URLs under /sub/).
    public static IReadOnlyList<string> CandidateUrls(string subscriptionUrl)
    {
        var list = new List<string> { subscriptionUrl };
        if (!Uri.TryCreate(subscriptionUrl, UriKind.Absolute, out var uri) ||
            !uri.AbsolutePath.StartsWith("/sub/", StringComparison.Ordinal))
            return list;

        foreach (var host in MirrorHosts)
        {
            var url = new UriBuilder(uri) { Host = host, Port = -1, Scheme = "https" }.Uri.ToString();
            // This skips a mirror URL that equals one already listed, such as when the
            // subscription URL itself points at a mirror.
            if (!list.Contains(url, StringComparer.OrdinalIgnoreCase))
                list.Add(url);
        }
        return list;
    }

    public async Task<SubscriptionSnapshot> FetchAsync(string subscriptionUrl, CancellationToken ct = default)
    {
        Exception? lastError = null;
        foreach (string url in CandidateUrls(subscriptionUrl))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("User-Agent", _device.SubscriptionUserAgent);
                req.Headers.TryAddWithoutValidation("X-HWID", _device.Hwid);
                req.Headers.TryAddWithoutValidation("X-Device-OS", DeviceIdentity.Os);
                req.Headers.TryAddWithoutValidation("X-Ver-OS", _device.OsVersion);
                req.Headers.TryAddWithoutValidation("X-Device-Model", _device.Model);
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Headers.TryAddWithoutValidation("X-Orris-Format", "json");

                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                // Leading whitespace is ignored. Any other body, such as an HTML page, counts as a
                // failure, so the next host is tried.
                if (!json.TrimStart().StartsWith('['))
                    throw new FormatException("Подписка вернула не Xray JSON");
                // The parsed result is discarded. An exception thrown here rejects this candidate.
                ServerCatalog.Parse(json); // validates the server list

                var usage = resp.Headers.TryGetValues("subscription-userinfo", out var vals)
                    ? SubscriptionUsage.ParseHeader(vals.FirstOrDefault())
                    : null;
                return new SubscriptionSnapshot(json, usage, DateTimeOffset.UtcNow, url);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { lastError = ex; }
        }
        // The inner exception is the last candidate's failure only.
        throw new SubscriptionUnavailableException("Не удалось загрузить список серверов", lastError);
    }
}

public sealed class SubscriptionUnavailableException : Exception
{
    public SubscriptionUnavailableException(string message, Exception? inner) : base(message, inner) { }
}
