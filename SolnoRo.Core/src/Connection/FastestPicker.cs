using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SolnoRo.Core.Subscription;

namespace SolnoRo.Core.Connection;

/// <summary>The server the Fastest mode settled on, with the latency it measured.</summary>
public sealed record RankedServer(ServerItem Item, int Ms);

/// <summary>
/// «Самый быстрый сервер» for the main screen. The subscription mixes real exit servers with
/// bookkeeping records, so this is a real measurement, restricted to nodes that are plausibly an exit:
/// <list type="bullet">
/// <item><description>location rows only, with a ping target and a real host;</description></item>
/// <item><description>never Crimea;</description></item>
/// <item><description>a pool filter from the configuration's auto balancer, when there is one.</description></item>
/// </list>
/// </summary>
public static class FastestPicker
{
    public static IReadOnlyList<ServerItem> Candidates(ServerCatalog catalog, ProtocolPreference preference) =>
        Candidates(catalog.Items, catalog.Find("auto"), preference);

    internal static IReadOnlyList<ServerItem> Candidates(
        IReadOnlyList<ServerItem> items, ServerItem? auto, ProtocolPreference preference)
    {
        var preferred = VpnEngine.Preferred(preference);

        return Eligible(items, auto)
            .Where(i => preferred is null || i.Variants.Any(v => v.Protocol == preferred))
            .ToList();
    }

    /// <summary>
    /// Everything a measurement may land on, before the protocol preference narrows it.
    /// </summary>
    private static IReadOnlyList<ServerItem> Eligible(IReadOnlyList<ServerItem> items, ServerItem? auto)
    {
        var locations = items
            .Where(i => i.Kind == ServerKind.Location && !i.IsCrimea && i.PingTarget is not null)
            .Where(i => i.Variants.Any(v => !string.IsNullOrEmpty(v.Host) && v.Host != "0.0.0.0"))
            .ToList();

        if (locations.Count == 0)
            return locations;

        if (auto is not null && AutoPool(auto) is { } pool)
        {
            // Rows in the pool by name or by host; when the pool has names and some rows match
            // them, only those name matches count.
            var inPool = locations
                .Where(l => InPoolByName(pool, l) || l.Variants.Any(v => pool.Hosts.Contains(v.Host)))
                .ToList();
            var byName = inPool.Where(l => InPoolByName(pool, l)).ToList();
            var strict = pool.Keys.Count > 0 && byName.Count > 0 ? byName : inPool;

            if (strict.Count > 0)
                return strict;
        }

        // No pool to narrow to: rows whose hosts no other row shares, or all of them if none is left.
        var hostUse = locations.SelectMany(l => l.Variants.Select(v => v.Host).Distinct())
            .GroupBy(h => h, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        var unique = locations
            .Where(l => l.Variants.All(v => hostUse.GetValueOrDefault(v.Host) <= 1))
            .ToList();

        return unique.Count > 0 ? unique : locations;
    }

    /// <summary>
    /// The leaf names inside the configuration's auto balancer, as «country|name» keys, plus
    /// the exit hosts they live behind.
    /// </summary>
    internal static Pool? AutoPool(ServerItem auto)
    {
        string? configJson = auto.Variants.FirstOrDefault()?.ConfigJson;
        if (configJson is null)
            return null;

        JsonObject? cfg;
        try { cfg = JsonNode.Parse(configJson) as JsonObject; }
        catch (JsonException) { return null; }

        if (cfg?["outbounds"] is not JsonArray outbounds)
            return null;

        var keys = new HashSet<string>(StringComparer.Ordinal);
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in outbounds.OfType<JsonObject>())
        {
            string tag;
            string? protocol;
            try
            {
                var tagNode = o["tag"];
                if (tagNode is null)
                    continue;
                tag = tagNode.GetValue<string>();
                protocol = o["protocol"]?.GetValue<string>();
            }
            catch (InvalidOperationException)
            {
                continue; // a tag or protocol that isn't a string
            }
            if (protocol is null or "blackhole" or "dns" or "freedom" or "loopback" || SkipTags.Contains(tag))
                continue;

            // A name without an exit host is not usable.
            var host = ServerCatalog.Endpoint(o).Host;
            if (string.IsNullOrEmpty(host))
                continue;
            hosts.Add(host);

            var parsed = ServerCatalog.ParseRemark(tag);
            if (parsed.CountryCode is not null && parsed.Name.Length > 0)
                keys.Add(KeyOf(parsed.CountryCode, parsed.Name));
        }

        // Balancer and observatory members count as pool names too, even without an outbound.
        foreach (var tag in SelectorTags(cfg))
        {
            if (SkipTags.Contains(tag))
                continue;
            var parsed = ServerCatalog.ParseRemark(tag);
            if (parsed.CountryCode is not null && parsed.Name.Length > 0)
                keys.Add(KeyOf(parsed.CountryCode, parsed.Name));
        }

        return new Pool(keys, hosts);
    }

    /// <summary>The balancer selector nodes and the observatory probe set, as a flat tag list.</summary>
    private static IEnumerable<string> SelectorTags(JsonObject cfg)
    {
        List<JsonArray> pools = [];

        if (cfg["routing"]?["balancers"] is JsonArray balancers)
            pools.AddRange(balancers.OfType<JsonObject>()
                .Select(b => b["selector"]).OfType<JsonArray>());

        foreach (var observatory in new[] { "burstObservatory", "observatory" })
            if (cfg[observatory]?["subjectSelector"] is JsonArray subjects)
                pools.Add(subjects);

        foreach (var pool in pools)
            foreach (var node in pool)
            {
                string? tag = null;
                try { tag = node?.GetValue<string>(); }
                catch (InvalidOperationException) { } // an object or array node, not a tag string
                if (!string.IsNullOrWhiteSpace(tag))
                    yield return tag!;
            }
    }

    /// <summary>
    /// Either the country code and the inner name match («FI|финляндия #2»), or the catalog
    /// row's key is a pool key followed by further words.
    /// </summary>
    private static bool InPoolByName(Pool pool, ServerItem l)
    {
        string key = KeyOf(l.CountryCode, l.Name);
        return pool.Keys.Contains(key)
            || pool.Keys.Any(k => key.StartsWith(k + " ", StringComparison.Ordinal));
    }

    private static string KeyOf(string? cc, string name) => $"{cc}|{name.ToLowerInvariant()}";

    /// <summary>
    /// The endpoint a candidate is actually measured at: the host of its variant for the
    /// preferred protocol (Hysteria2 excepted), otherwise the row's own ping target.
    /// </summary>
    public static (string Host, int Port)? Target(ServerItem item, ProtocolPreference preference)
    {
        var preferred = VpnEngine.Preferred(preference);
        if (preferred is not null && preferred != VpnProtocol.Hysteria2)
        {
            var variant = item.Variants.FirstOrDefault(x => x.Protocol == preferred);
            if (variant is not null)
                return (variant.Host, variant.Port);
        }
        return item.PingTarget;
    }

    /// <summary>
    /// Probes the candidates and sorts them by measured latency, fastest first. A server that
    /// doesn't answer within the budget is left out, so the list starts with the one that did.
    /// </summary>
    public static async Task<IReadOnlyList<RankedServer>> RankAsync(
        IEnumerable<ServerItem> candidates,
        ProtocolPreference preference,
        PingFunc ping,
        CancellationToken ct,
        int samples = 3,
        TimeSpan? budget = null,
        int parallel = 16)
    {
        // The budget is what keeps the screen from waiting on the slowest servers.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(budget ?? TimeSpan.FromSeconds(8));

        using var limit = new SemaphoreSlim(parallel);

        var results = await Task.WhenAll(candidates.Select(async item =>
        {
            if (Target(item, preference) is not { } target)
                return null;

            var samplesMs = new List<int>(samples);
            try
            {
                await limit.WaitAsync(cts.Token).ConfigureAwait(false);
                try
                {
                    for (int i = 0; i < samples; i++)
                    {
                        int? ms = await ping(target.Host, target.Port, cts.Token).ConfigureAwait(false);
                        if (ms is null)
                            break;
                        samplesMs.Add(ms.Value);
                    }
                }
                finally { limit.Release(); }
            }
            // The budget cancelling the round is expected; the user's own cancel is not.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (Exception e) when (e is not OperationCanceledException) { } // one bad probe shouldn't sink the whole round

            return samplesMs.Count > 0 ? new RankedServer(item, Median(samplesMs)) : null;
        })).ConfigureAwait(false);

        ct.ThrowIfCancellationRequested();

        // Ties are broken by name, so servers landing in the same millisecond appear in a stable order.
        return results
            .OfType<RankedServer>()
            .OrderBy(r => r.Ms)
            .ThenBy(r => r.Item.Name, StringComparer.Ordinal)
            .ToList();
    }

    internal static int Median(IReadOnlyCollection<int> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        return sorted[(sorted.Length - 1) / 2];
    }

    /// <summary>Outbounds that are never an exit, whatever their ping target says.</summary>
    private static readonly HashSet<string> SkipTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "direct", "block", "dns-out", "freedom", "blackhole", "api",
    };

    /// <summary>
    /// The auto balancer's leaves: their names, and the exit hosts their outbounds carry.
    /// </summary>
    internal sealed record Pool(IReadOnlySet<string> Keys, IReadOnlySet<string> Hosts);
}
