/*
 * Maps each proxy outbound in a JSON config to the IP addresses of its remote server, fetches the
 * public exit IP seen through a local SOCKS5 port, and finds which outbound tag owns that IP.
 * ResolveBalancerAsync and ExitIpAsync run independently, and Match takes the results of both.
 * Per-host failures are skipped rather than thrown, so the map can be partial or empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace SolnoRo.Core.Net;

// Auto-bind выхода: IP страницы cdn-cgi/trace совпадает с адресом нужной
// node'ы у балансера.
public static class AutoExit
{
    const string TraceUrl = "https://www.cloudflare.com/cdn-cgi/trace";

    public static async Task<IReadOnlyDictionary<string, IReadOnlyList<IPAddress>>> ResolveBalancerAsync(
        string configJson, CancellationToken ct)
    {
        var map = new Dictionary<string, IReadOnlyList<IPAddress>>();
        // A root that is not an object, or has no outbounds array, yields an empty map. Malformed
        // JSON throws from JsonNode.Parse.
        if (JsonNode.Parse(configJson) is not JsonObject o || o["outbounds"] is not JsonArray outs) return map;
        foreach (var ob in outs.OfType<JsonObject>())
        {
            var tag = ob["tag"]?.GetValue<string>();
            var proto = ob["protocol"]?.GetValue<string>();
            if (tag is null) continue;
            // The listed protocols carry no remote server address to match against.
            if (proto is null or "blackhole" or "dns" or "freedom") continue;
            var st = ob["settings"] as JsonObject;
            var srv = (st?["vnext"] as JsonArray)?.FirstOrDefault() as JsonObject
                    ?? (st?["servers"] as JsonArray)?.FirstOrDefault() as JsonObject
                    ?? st;
            var addr = srv?["address"]?.GetValue<string>();
            if (string.IsNullOrEmpty(addr)) continue;
            try
            {
                // IP literals skip DNS. A hostname keeps every resolved address, so any of them
                // can later match the exit.
                IPAddress[] ips = IPAddress.TryParse(addr, out var ip)
                    ? new[] { ip }
                    : await Dns.GetHostAddressesAsync(addr, ct).ConfigureAwait(false);
                // A duplicate tag overwrites the earlier entry.
                map[tag] = ips;
            }
            catch (SocketException) { /* домен не резолвится — пропустим tag */ }
        }
        return map;
    }

    // IP выхода через локальный SOCKS 127.0.0.1:socksPort
    public static async Task<IPAddress?> ExitIpAsync(int socksPort, CancellationToken ct)
    {
        using var handler = new SocketsHttpHandler
        {
            Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}"),
            UseProxy = true,
            ConnectTimeout = TimeSpan.FromSeconds(8),
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            var trace = await http.GetStringAsync(TraceUrl, ct).ConfigureAwait(false);
            return ParseTraceIp(trace);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    // trace отвечает "ip=1.2.3.4\n..." — берём первое валидное значение ip=.
    internal static IPAddress? ParseTraceIp(string trace)
    {
        foreach (var line in trace.Split('\n'))
        {
            if (line.StartsWith("ip=") && IPAddress.TryParse(line[3..].Trim(), out var ip)) return ip;
        }
        return null;
    }

    /// <summary>
    /// Returns the first tag in enumeration order whose list contains exit, or null when none does,
    /// because the default pair has a null Key.
    /// </summary>
    public static string? Match(IReadOnlyDictionary<string, IReadOnlyList<IPAddress>> servers, IPAddress exit) =>
        servers.FirstOrDefault(kv => kv.Value.Contains(exit)).Key;
}
