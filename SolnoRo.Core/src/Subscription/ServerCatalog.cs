using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolnoRo.Core.Subscription;

/// <summary>
/// A row as seen by the user: one country (or an LTE line, or the Auto row) with the variants
/// it ships, and picking the row means picking among them.
/// </summary>
public sealed class ServerItem
{
    public const string CrimeaHost = "203.0.113.10";

    public required string Id { get; init; }
    public required ServerKind Kind { get; init; }
    /// <summary>Lowercase ISO 3166-1 alpha-2; null for the synthesized Auto row.</summary>
    public string? CountryCode { get; init; }
    /// <summary>Russian name — the model's display strings.</summary>
    public required string Name { get; init; }
    public required string NameEn { get; init; }
    /// <summary>
    /// The LTE rows carry "способ N": N is the subscription author's own cascade number, and it
    /// is what the app already persists as the preferred method. Not something we invent.
    /// </summary>
    public string? Note { get; init; }
    /// <summary>The "способ N" on an LTE row; null elsewhere. Matches a cascade method's index.</summary>
    public int? LteMethod => Note is not null && Note.StartsWith("способ ", StringComparison.Ordinal)
                             && int.TryParse(Note.AsSpan(7), out var n) ? n : null;
    public required IReadOnlyList<ServerVariant> Variants { get; init; }

    public IEnumerable<VpnProtocol> Protocols => Variants.Select(v => v.Protocol).Distinct();
    /// <summary>Protocol badges, deduped. gRPC never gets a badge; XHTTP is dropped where the country has anything else.</summary>
    public string ProtocolLabels => string.Join(" · ",
        Protocols.Where(p => p != VpnProtocol.Grpc && (p != VpnProtocol.Xhttp || !HasNonXhttp))
            .Select(ServerCatalog.LabelOf));
    /// <summary>Whether the country ships anything besides XHTTP.</summary>
    public bool HasNonXhttp => Variants.Any(v => v.Protocol != VpnProtocol.Xhttp);

    /// <summary>
    /// This LTE line is the route through Crimea.
    /// </summary>
    public bool IsCrimea => Kind == ServerKind.Lte
        && (Variants.Any(v => v.Host == CrimeaHost)
            || Name.Contains("Крым", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The host whose TCP connect answers "is this country reachable", or null when the row
    /// has nothing to measure.
    ///
    /// <para>A tunnel's ServerHello and a plain socket both complete the TCP handshake, so for
    /// Reality, XHTTP and Vision the connect time IS the reachability that matters; gRPC and
    /// XHTTP are only taken when nothing better is there. Hysteria2 runs on UDP, which a TCP
    /// connect never exercises, so its host on port 443 is used only when the row ships nothing
    /// else.</para>
    /// </summary>
    public (string Host, int Port)? PingTarget
    {
        get
        {
            var direct = Variants
                .Where(v => v.Protocol is not (VpnProtocol.Auto or VpnProtocol.Hysteria2))
                .OrderBy(v => v.Protocol == VpnProtocol.Xhttp ? 2 : v.Protocol == VpnProtocol.Grpc ? 1 : 0)
                .FirstOrDefault();
            if (direct is not null)
                return (direct.Host, direct.Port);

            var udp = Variants.FirstOrDefault(v => v.Protocol == VpnProtocol.Hysteria2);
            return udp is not null ? (udp.Host, 443) : null;
        }
    }
}

public sealed class ServerCatalog
{
    public static readonly ServerCatalog Empty = new([], []);

    public IReadOnlyList<ServerItem> Items { get; }
    public IReadOnlyList<string> Notices { get; }
    public bool IsEmpty => Items.Count == 0;

    private ServerCatalog(IReadOnlyList<ServerItem> items, IReadOnlyList<string> notices)
    {
        Items = items;
        Notices = notices;
    }

    internal static ServerCatalog FromItems(IReadOnlyList<ServerItem> items) => new(items, []);

    public ServerItem? Find(string id) => Items.FirstOrDefault(i => i.Id == id);
    public IEnumerable<ServerItem> OfKind(ServerKind kind) => Items.Where(i => i.Kind == kind);

    /// <summary>
    /// Xray JSON only — the single format the client consumes (PROTOCOL.md §2). A document that
    /// does not parse as a JSON array is rejected outright rather than line-scanned.
    /// </summary>
    public static ServerCatalog Parse(string json)
    {
        JsonArray array;
        try
        {
            array = JsonNode.Parse(json) as JsonArray
                ?? throw new FormatException("Подписка не в формате Xray JSON");
        }
        catch (JsonException e)
        {
            throw new FormatException("Подписка не в формате Xray JSON", e);
        }

        var variants = new List<(ParsedRemark R, ServerVariant V, bool Balancer)>();
        var skipped = new List<string>();

        foreach (var node in array)
        {
            if (node is not JsonObject cfg) continue;
            var remark = (cfg["remarks"]?.GetValue<string>() ?? "").Trim();

            var balancer = cfg["routing"]?["balancers"] is JsonArray b && b.Count > 0;
            var r = ParseRemark(remark);
            // The auto row keys on the SHAPE (balancer), not on the remark — "Auto" vs
            // "Auto (обход)" is presentation, and a country with a single variant has no
            // balancer at all, so a future subscription without the word "auto" in a remark
            // must not silently disappear. Someone has to keep using the balancer.
            var auto = balancer && IsAutoRemark(r);

            var outbound = FindProxy(cfg, balancer: auto);
            if (outbound is null) continue;

            var (host, port) = Endpoint(outbound);
            if (host is "0.0.0.0" or "")
            {
                // Downloads that fail return 0.0.0.0 (PROTOCOL.md §7.1); never offer a dead server.
                if (remark.Length > 0) skipped.Add(remark);
                continue;
            }

            var proto = auto ? VpnProtocol.Auto : DetectProtocol(outbound);
            var v = new ServerVariant(proto, remark, cfg.ToJsonString(), host, port);
            variants.Add((r, v, auto));
        }

        // A country may ship several variants that all count as "Auto". Two Auto rows for one
        // country is noise, but the balancer and the direct variants serve different purposes
        // and both must stay reachable. Hence the split by shape, not by remark.
        var items = new List<ServerItem>();
        var index = new Dictionary<string, int>();
        foreach (var (r, v, auto) in variants)
        {
            if (auto)
            {
                // The balancer models its legs on a cascade's exit pads, so it exists in
                // bundles that ship a cascade — but which of our two agreements it follows is
                // set by that cascade's ENTRY, and the two disagree (bundle 1 keeps it on a
                // centralized CDN, bundle 2 decentralized). One key per rule keeps both
                // reachable; a country that ships only one shape gets one row.
                var lte = r.IsLte || r.Name.Contains("LTE", StringComparison.OrdinalIgnoreCase);
                var key = lte ? "auto-lte" : "auto";
                if (items.Any(i => i.Id == key)) continue;
                items.Add(new ServerItem
                {
                    Id = key,
                    Kind = lte ? ServerKind.AutoLte : ServerKind.Auto,
                    // "способ N" is a transport method number; the balancer has none and says as
                    // much in its own name.
                    Name = lte ? "Auto LTE" : "Auto",
                    NameEn = lte ? "Auto LTE" : "Auto",
                    Variants = [v],
                });
                continue;
            }

            if (r.IsLte)
            {
                items.Add(new ServerItem
                {
                    Id = "lte:" + v.Remark,
                    Kind = ServerKind.Lte,
                    CountryCode = r.CountryCode,
                    Name = r.Name,
                    NameEn = Translate(r.Name),
                    Note = r.Method,
                    Variants = [v],
                });
                continue;
            }

            var locationKey = r.CountryCode + "|" + r.Name;
            if (index.TryGetValue(locationKey, out var pos))
            {
                var existing = items[pos];
                // Rebuilt rather than mutated: ServerItem is immutable on every other surface, and
                // Variants is append-only during this build loop.
                items[pos] = new ServerItem
                {
                    Id = existing.Id, Kind = existing.Kind, CountryCode = existing.CountryCode,
                    Name = existing.Name, NameEn = existing.NameEn, Note = existing.Note,
                    Variants = existing.Variants.Append(v).ToArray(),
                };
            }
            else
            {
                var bypass = v.Protocol == VpnProtocol.Shadowsocks || r.CountryCode == "ru";
                index[locationKey] = items.Count;
                items.Add(new ServerItem
                {
                    Id = (bypass ? "spec:" : "loc:") + locationKey,
                    Kind = bypass ? ServerKind.Special : ServerKind.Location,
                    CountryCode = r.CountryCode,
                    Name = r.Name,
                    NameEn = Translate(r.Name),
                    Variants = [v],
                });
            }
        }

        // A location that ships nothing but gRPC is not offered as a country row.
        items.RemoveAll(i =>
            i.Kind == ServerKind.Location
            && i.Variants.All(v => v.Protocol == VpnProtocol.Grpc));

        return new ServerCatalog([.. items], items.Count == 0 ? skipped : []);
    }

    /// <summary>A country can ship a decentralized Auto-balancer for the whole profile.</summary>
    internal static bool IsAutoRemark(ParsedRemark r) =>
        r.CountryCode is null || r.Name.StartsWith("Auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The user's proxy outbound. Internal plumbing (freedom/blackhole/dns/loopback) and
    /// outbounds without a protocol are skipped — only an outbound the user runs through
    /// counts. The "proxy" tag is the single-server canon (SolnoRo.App/Resources/v2ray.json);
    /// without it the first candidate by list order is taken.
    /// </summary>
    private static JsonObject? FindProxy(JsonObject cfg, bool balancer)
    {
        if (cfg["outbounds"] is not JsonArray outbounds) return null;

        JsonObject? fallback = null;
        foreach (var o in outbounds.OfType<JsonObject>())
        {
            var proto = o["protocol"]?.GetValue<string>();
            if (proto is null or "blackhole" or "dns" or "freedom" or "loopback") continue;
            if (o["tag"]?.GetValue<string>() == "proxy") return o;
            fallback ??= o;
        }
        return fallback;
    }

    /// <summary>The first connection target on the wire, whichever container this protocol uses.</summary>
    internal static (string Host, int Port) Endpoint(JsonObject outbound)
    {
        var settings = outbound["settings"] as JsonObject;
        var node = (settings?["vnext"] as JsonArray)?.FirstOrDefault() as JsonObject
                ?? (settings?["servers"] as JsonArray)?.FirstOrDefault() as JsonObject
                ?? settings;

        var host = node?["address"]?.GetValue<string>() ?? "";
        var port = 443;
        try { port = node?["port"]?.GetValue<int>() ?? 443; }
        // A non-number in the port slot must not fail the whole remote list.
        catch (InvalidOperationException) { }
        return (host, port);
    }

    internal static VpnProtocol DetectProtocol(JsonObject outbound)
    {
        var proto = outbound["protocol"]?.GetValue<string>() ?? "";
        var network = (outbound["streamSettings"] as JsonObject)?["network"]?.GetValue<string>() ?? "tcp";
        if (proto == "hysteria" || network == "hysteria") return VpnProtocol.Hysteria2;
        if (proto == "shadowsocks") return VpnProtocol.Shadowsocks;
        return network switch
        {
            "xhttp" or "splithttp" => VpnProtocol.Xhttp,
            "grpc" or "gun" => VpnProtocol.Grpc,
            "tcp" or "raw" when proto == "vless" => VpnProtocol.Vision,
            _ => VpnProtocol.Other,
        };
    }

    public static string LabelOf(VpnProtocol p) => p switch
    {
        VpnProtocol.Auto => "Auto",
        VpnProtocol.Xhttp => "XHTTP",
        VpnProtocol.Vision => "Vision",
        VpnProtocol.Hysteria2 => "Hysteria2",
        VpnProtocol.Grpc => "gRPC",
        VpnProtocol.Shadowsocks => "Shadowsocks",
        _ => "VLESS",
    };

    // ── remark parsing ────────────────────────────────────────────────────────────────

    public sealed record ParsedRemark(string? CountryCode, string Name, bool IsLte, string? Method);

    public static ParsedRemark ParseRemark(string remark)
    {
        var s = remark.Trim();
        string? cc = null;

        var runes = s.EnumerateRunes().ToList();
        if (runes.Count >= 2 && IsRegional(runes[0]) && IsRegional(runes[1]))
        {
            cc = string.Concat(
                (char)('a' + runes[0].Value - 0x1F1E6),
                (char)('a' + runes[1].Value - 0x1F1E6));
            s = s[(runes[0].Utf16SequenceLength + runes[1].Utf16SequenceLength)..];
        }
        else if (runes.Count > 0 && runes[0].Value == 0x26A1) // ⚡
        {
            s = s.TrimStart('⚡', '\uFE0F');
        }

        var lte = s.Contains("[LTE]", StringComparison.OrdinalIgnoreCase);
        s = Tags.Replace(s, " ");
        s = ProtocolSuffix.Replace(s, "");

        string? method = null;
        var m = Method.Match(s);
        if (m.Success)
        {
            method = "способ " + m.Groups[1].Value;
            s = s.Remove(m.Index, m.Length);
        }

        s = Regex.Replace(s, @"\s+", " ").Trim();
        return new ParsedRemark(cc, s, lte, method);
    }

    private static bool IsRegional(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;

    // ── translation ───────────────────────────────────────────────────────────────────
    // The schema carries names/protocol/API only; display strings live here.

    private static readonly Dictionary<string, string> CityEn = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Амстердам"] = "Amsterdam", ["Варшава"] = "Warsaw", ["Вроцлав"] = "Wrocław",
        ["Хальфвег"] = "Halfweg", ["Хельсинки"] = "Helsinki", ["Мадрид"] = "Madrid",
        ["Таллин"] = "Tallinn", ["Нюрнберг"] = "Nuremberg", ["Ставангер"] = "Stavanger",
        ["Стокгольм"] = "Stockholm", ["Сингапур"] = "Singapore", ["Павлодар"] = "Pavlodar",
        ["Мумбаи"] = "Mumbai", ["Лондон"] = "London", ["Сидней"] = "Sydney",
        ["Гонконг"] = "Hong Kong", ["Токио"] = "Tokyo", ["Южная Корея"] = "South Korea",
        ["Финляндия"] = "Finland", ["Франкфурт"] = "Frankfurt", ["Бухарест"] = "Bucharest",
        ["Нидерланды"] = "Netherlands", ["Германия"] = "Germany", ["Польша"] = "Poland",
        ["Казань"] = "Kazan", ["Новосибирск"] = "Novosibirsk", ["Москва"] = "Moscow",
        ["только Крым"] = "Crimea only", ["Россия (RU-сервисы, Госуслуги)"] = "Russia (RU services)",
        ["Аликанте"] = "Alicante", ["Стамбул"] = "Istanbul", ["Алматы"] = "Almaty",
        ["Нью-Йорк"] = "New York", ["Вена"] = "Vienna",
        ["Париж"] = "Paris", ["Милан"] = "Milan", ["Цюрих"] = "Zurich", ["Рига"] = "Riga",
        ["Вильнюс"] = "Vilnius", ["Прага"] = "Prague", ["Осло"] = "Oslo", ["Копенгаген"] = "Copenhagen",
        ["Дубай"] = "Dubai", ["Ереван"] = "Yerevan", ["Тбилиси"] = "Tbilisi",
        ["Лос-Анджелес"] = "Los Angeles", ["Торонто"] = "Toronto",
        ["Эстония"] = "Estonia", ["Швеция"] = "Sweden", ["Великобритания"] = "United Kingdom",
    };

    public static string Translate(string name)
    {
        if (CityEn.TryGetValue(name, out var en)) return en;
        var m = Regex.Match(name, @"^(.*?)\s+(\d+)$");
        if (m.Success && CityEn.TryGetValue(m.Groups[1].Value, out var city))
            return city + " " + m.Groups[2].Value;
        return name;
    }

    private static readonly Regex Tags = new(@"\[(Wi-?Fi|LTE)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ProtocolSuffix = new(@"\s*·\s*[^·]+$", RegexOptions.Compiled);
    private static readonly Regex Method = new(@"\(обход\)\s*(\d+)\s*способ", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static string Normalize(string s) =>
        s.Normalize(NormalizationForm.FormC).ToLower(CultureInfo.InvariantCulture);
}
