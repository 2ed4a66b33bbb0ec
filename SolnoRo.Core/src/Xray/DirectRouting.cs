using System.Text.Json.Nodes;

namespace SolnoRo.Core.Xray;

/// <summary>
/// A user's direct-routing choice, plus the patch that writes it into an engine config.
/// </summary>
/// <param name="Mode"><see cref="RoutingMode.FullVpn"/> or <see cref="RoutingMode.RegionalDirect"/>.</param>
/// <param name="RegionCode">Two-letter region whose traffic bypasses the tunnel in regional mode.</param>
public sealed record DirectRouting(RoutingMode Mode, string? RegionCode)
{
    /// <summary>Everything tunnelled; nothing direct.</summary>
    public static DirectRouting Full { get; } = new(RoutingMode.FullVpn, null);

    public static DirectRouting Regional(DirectRegion region) => new(RoutingMode.RegionalDirect, region.Code);

    /// <summary>The region looked up from <see cref="RegionCode"/>; null outside <see cref="RoutingMode.RegionalDirect"/>.</summary>
    public DirectRegion? EffectiveRegion => Mode != RoutingMode.RegionalDirect
        ? null
        : DirectRegion.Find(RegionCode);

    /// <summary>Whether a direct-routing choice applies to servers of <paramref name="kind"/>.</summary>
    /// <returns><c>true</c> for Auto and location servers, <c>false</c> otherwise.</returns>
    public static bool AppliesTo(Subscription.ServerKind kind) =>
        kind == Subscription.ServerKind.Auto || kind == Subscription.ServerKind.Location;

    /// <summary>Private address ranges a direct rule may keep.</summary>
    private static readonly HashSet<string> PrivateIps = new(StringComparer.OrdinalIgnoreCase)
    {
        "geoip:private", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8",
        "169.254.0.0/16", "224.0.0.0/4", "100.64.0.0/10", "fc00::/7", "fe80::/10", "::1/128",
    };

    /// <summary>
    /// Whether a <c>domain</c>/<c>ip</c> value is the relay's own private-space handling rather than
    /// a bypass of public traffic.
    /// </summary>
    private static bool IsPrivate(string key, string value)
    {
        if (key == "ip") return PrivateIps.Contains(value.ToLowerInvariant());
        // The one non-address matcher for private space.
        return value.Equals("geosite:private", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Add or remove the direct rule.
    ///
    /// <para>Unless the effective region is Russia, existing direct rules are stripped down to their
    /// private-space values first. A direct rule for the effective region is then inserted just before
    /// the last rule that has no matcher at all, or at the end when there is none.</para>
    /// </summary>
    public void Apply(JsonObject cfg)
    {
        if (cfg["routing"]?["rules"] is not JsonArray rules) return;
        var effective = EffectiveRegion;

        if (effective?.Code != DirectRegion.Russia.Code) StripDirect(rules);
        if (effective is not null) InsertRegion(cfg, rules, effective);
    }

    /// <remarks>
    /// Every direct rule keeps only the private-space values in its <c>domain</c> and <c>ip</c> lists;
    /// a rule in which one of those lists is left empty is removed whole.
    /// </remarks>
    private static void StripDirect(JsonArray rules)
    {
        for (var i = rules.Count - 1; i >= 0; i--)
        {
            if (rules[i] is not JsonObject rule || !IsDirect(rule)) continue;

            var removeWhole = false;
            foreach (var key in new[] { "domain", "ip" })
            {
                if (rule[key] is not JsonArray list) continue;
                var kept = list.Select(n => n?.GetValue<string>() ?? "").Where(v => IsPrivate(key, v)).ToList();
                if (kept.Count == list.Count) continue;
                if (kept.Count == 0) removeWhole = true;
                else rule[key] = new JsonArray(kept.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
            }
            if (removeWhole) rules.RemoveAt(i);
        }
    }

    private static void InsertRegion(JsonObject cfg, JsonArray rules, DirectRegion region)
    {
        var at = -1;
        for (var i = rules.Count - 1; i >= 0 && at < 0; i--)
            if (rules[i] is JsonObject r && IsCatchAll(r)) at = i;
        rules.Insert(at >= 0 ? at : rules.Count, new JsonObject
        {
            ["type"] = "field",
            ["domain"] = new JsonArray(region.Domains.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray()),
            ["outboundTag"] = "direct",
        });

        if (cfg["outbounds"] is JsonArray outbounds
            && !outbounds.OfType<JsonObject>().Any(o => o["tag"]?.GetValue<string>() == "direct"))
        {
            // freedom with no settings = the host's network stack, which by this point is the route.
            outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" });
        }
    }

    private static bool IsDirect(JsonObject rule) => rule["outboundTag"]?.GetValue<string>() == "direct";

    private static readonly string[] MatcherKeys =
        ["domain", "ip", "port", "sourcePort", "source", "protocol", "inboundTag", "user", "attrs"];

    /// <summary>No matcher at all — a safety net, distinguished from a rule that merely lacks an address.</summary>
    private static bool IsCatchAll(JsonObject rule) => !MatcherKeys.Any(rule.ContainsKey);
}
