/*
 * Turns a server-supplied xray JSON config into the config run locally. It parses the text, swaps
 * outbound endpoint hostnames for resolved IPs, applies optional direct-routing rules, replaces
 * all inbounds with loopback SOCKS and HTTP listeners (plus an optional TUN inbound with DNS
 * redirection), and rewrites the log section. ServerHosts and ReplaceAddresses walk the same
 * endpoints through Endpoints, so the hosts ServerHosts lists are the keys ReplaceAddresses can
 * substitute. DirectRegion holds a fixed table of regions with their direct domains and picks one
 * by code, or by time zone, system region and culture name.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolnoRo.Core.Xray;

/// <summary>
/// Подготовка конфигурации xray. Сервер приносит готовый JSON, а здесь
/// добавляются локальные inbound'ы, подстановка адресов сервера, уровень логов
/// и правила прямого выхода.
/// </summary>
public static class XrayConfig
{
    /// <summary>
    /// Tags identify the local inbounds; SocksTag is also looked up in the server config to borrow
    /// its sniffing block.
    /// </summary>
    public const string SocksTag = "socks-in";
    public const string HttpTag = "http-in";
    public const string TunTag = "tun-in";
    /// <summary>
    /// Default TUN interface name, used when Prepare is not given another tunName.
    /// </summary>
    public const string TunName = "SolnoRo";
    public const string TunDns = "1.1.1.1";

    /// <summary>
    /// <paramref name="resolved"/> — подстановки (адрес сервера → IP) для
    /// серверных endpoint'ов outbound'ов.
    /// <paramref name="logLevel"/> — уровень логов xray.
    /// <paramref name="routing"/> — правила прямого выхода, накладываются на конфиг
    /// до добавления inbound'ов.
    /// </summary>
    public static string Prepare(
        string configJson,
        int socksPort,
        int httpPort,
        bool tun = false,
        IReadOnlyDictionary<string, string>? resolved = null,
        string logLevel = "warning",
        DirectRouting? routing = null,
        string tunName = TunName)
    {
        // Invalid JSON throws from Parse itself; valid JSON whose root is not an object (an array,
        // a number or null) ends in FormatException instead.
        var cfg = JsonNode.Parse(configJson) as JsonObject ?? throw new FormatException("Конфиг xray не JSON-объект");

        // Hosts missing from the map keep their original address.
        if (resolved is not null)
            ReplaceAddresses(cfg, resolved);

        // Apply runs on the server config before the inbounds array is replaced, so anything it
        // writes under "inbounds" does not survive.
        routing?.Apply(cfg);

        // sniffing общий для всех локальных inbound'ов: берётся с серверного
        // socks-inbound'а, иначе — значение по умолчанию.
        var sniffing = FindInbound(cfg, SocksTag)?["sniffing"]?.DeepClone() as JsonObject
            ?? new JsonObject { ["enabled"] = true, ["routeOnly"] = true, ["destOverride"] = new JsonArray("http", "tls", "quic") };

        // inbound'ы сервера заменяются локальными
        var inbounds = new JsonArray();
        // Each inbound gets its own DeepClone because a JsonNode can have only one parent; adding
        // the same sniffing object twice would throw.
        inbounds.Add(new JsonObject
        {
            ["tag"] = SocksTag,
            ["port"] = socksPort,
            ["listen"] = "127.0.0.1",
            ["protocol"] = "socks",
            ["settings"] = new JsonObject { ["udp"] = true, ["auth"] = "noauth", ["userLevel"] = 8 },
            ["sniffing"] = sniffing.DeepClone(),
        });
        inbounds.Add(new JsonObject
        {
            ["tag"] = HttpTag,
            ["port"] = httpPort,
            ["listen"] = "127.0.0.1",
            ["protocol"] = "http",
            ["settings"] = new JsonObject { ["userLevel"] = 8 },
            ["sniffing"] = sniffing.DeepClone(),
        });
        // Replacing the whole array drops every server inbound, including the SOCKS one the
        // sniffing block was copied from, which is why sniffing is read first.
        cfg["inbounds"] = inbounds;

        // Must follow the assignment above, because AddTun casts cfg["inbounds"] to JsonArray
        // without a null check.
        if (tun)
            AddTun(cfg, sniffing, tunName);

        // An existing log object is reused, so its other keys are kept; only loglevel is
        // overwritten and access and error are dropped.
        var log = cfg["log"] as JsonObject ?? new JsonObject();
        log["loglevel"] = logLevel;
        log.Remove("access");
        log.Remove("error");
        // Needed when the log object was newly created, so it is attached to cfg.
        cfg["log"] = log;

        // служебное поле подписки, в финальном конфиге xray не нужно
        cfg.Remove("remarks");

        // Serialised with default options, i.e. compact JSON without indentation.
        return cfg.ToJsonString();
    }

    /// <summary>
    /// TUN: IP-пакеты всей машины в xray. Добавляет tun-inbound, ставит в начало
    /// правил маршрутизации перенаправление порта 53 с него в dns-out и при
    /// необходимости добавляет сам dns-out outbound.
    /// </summary>
    private static void AddTun(JsonObject cfg, JsonObject sniffing, string tunName)
    {
        // Non-null here only because Prepare has already stored a JsonArray under "inbounds".
        var inbounds = (JsonArray)cfg["inbounds"]!;
        inbounds.Add(new JsonObject
        {
            ["tag"] = TunTag,
            ["port"] = 0,
            ["protocol"] = "tun",
            ["settings"] = new JsonObject
            {
                ["name"] = tunName,
                ["mtu"] = 1500,
                ["gateway"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                ["dns"] = new JsonArray(TunDns),
                ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0"),
                ["autoOutboundsInterface"] = "auto",
                ["userLevel"] = 8,
            },
            // тот же sniffing, что у SOCKS/HTTP-inbound'ов
            ["sniffing"] = sniffing.DeepClone(),
        });

        // Missing routing or rules objects are created, and the reassignments below attach them to
        // cfg.
        var routing = cfg["routing"] as JsonObject ?? new JsonObject();
        var rules = routing["rules"] as JsonArray ?? new JsonArray();
        // Inserted at index 0 so port 53 traffic from the TUN inbound reaches dns-out before any
        // other rule, including those DirectRouting added, can match it.
        rules.Insert(0, new JsonObject
        {
            ["type"] = "field",
            ["inboundTag"] = new JsonArray(TunTag),
            ["port"] = 53,
            ["outboundTag"] = "dns-out",
        });
        routing["rules"] = rules;
        cfg["routing"] = routing;

        // A dns-out outbound already supplied by the server is kept as is; one is added only when
        // no outbound has that tag.
        if (!HasOutbound(cfg, "dns-out"))
        {
            var outbounds = cfg["outbounds"] as JsonArray ?? new JsonArray();
            outbounds.Add(new JsonObject { ["tag"] = "dns-out", ["protocol"] = "dns" });
        }
    }

    /// <summary>Хосты серверных endpoint'ов (не IP-адреса), без повторов.</summary>
    public static IReadOnlyList<string> ServerHosts(string configJson) =>
        Endpoints(JsonNode.Parse(configJson) as JsonObject)
            .Select(e => e["address"]?.GetValue<string>() ?? "")
            .Where(h => h.Length > 0 && !IPAddress.TryParse(h, out _))
            .Distinct().ToList();

    // -----------------------------------------------------------------

    private static void ReplaceAddresses(JsonObject cfg, IReadOnlyDictionary<string, string> resolved)
    {
        // Endpoints yields live nodes inside cfg, so assigning to endpoint["address"] edits the
        // config in place.
        foreach (var endpoint in Endpoints(cfg))
        {
            // GetValue<string> throws InvalidOperationException if an address is present but not a
            // JSON string.
            var host = endpoint["address"]?.GetValue<string>();
            if (host is not null && resolved.TryGetValue(host, out var ip))
                endpoint["address"] = ip;
        }
    }

    /// <summary>Серверные endpoint'ы outbound'ов: vnext/servers (VLESS/VMess) или address (Trojan/SS).</summary>
    private static IEnumerable<JsonObject> Endpoints(JsonObject? cfg)
    {
        // A null cfg (root not an object) or a missing outbounds array yields nothing.
        if (cfg?["outbounds"] is not JsonArray outbounds)
            yield break;
        foreach (var outbound in outbounds.OfType<JsonObject>())
        {
            var protocol = outbound["protocol"]?.GetValue<string>();
            // These protocols have no remote server to resolve; an outbound without a protocol is
            // skipped too.
            if (protocol is null or "blackhole" or "dns" or "freedom" or "loopback")
                continue;
            if (outbound["settings"] is not JsonObject settings)
                continue;
            // Only one form is read per outbound: vnext first, then servers, then a flat address.
            if (settings["vnext"] is JsonArray vnext)
            {
                foreach (var e in vnext.OfType<JsonObject>())
                    yield return e;
            }
            else if (settings["servers"] is JsonArray servers)
            {
                foreach (var e in servers.OfType<JsonObject>())
                    yield return e;
            }
            else if (settings["address"] is not null)
            {
                // The settings object itself is the endpoint, so a replacement writes its address
                // field directly.
                yield return settings;
            }
        }
    }

    /// <summary>
    /// Tags are compared ordinally; a non-string tag throws from GetValue.
    /// </summary>
    private static bool HasOutbound(JsonObject cfg, string tag) =>
        cfg["outbounds"] is JsonArray outbounds && outbounds.OfType<JsonObject>().Any(o => o["tag"]?.GetValue<string>() == tag);

    /// <summary>
    /// Returns the first inbound with the tag, or null when there are no inbounds or no match.
    /// </summary>
    private static JsonObject? FindInbound(JsonObject cfg, string tag) =>
        (cfg["inbounds"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(i => i["tag"]?.GetValue<string>() == tag);
}

/// <summary>
/// Страна/регион прямого выхода: домены, которые идут мимо прокси.
/// Выбор — Find по коду, умолчание — Detect.
/// </summary>
public sealed record DirectRegion(string Code, string NameRu, string NameEn, IReadOnlyList<string> Domains)
{
    /// <summary>Домены региона «Россия».</summary>
    public static readonly DirectRegion Russia = new(
        "RU", "Россия", "Russia",
        ["domain:ru", "domain:xn--p1ai", "domain:vk.com"]);

    /// <summary>
    /// Codes are unique, so lookup order in Find never matters.
    /// </summary>
    public static readonly IReadOnlyList<DirectRegion> All =
    [
        Russia,
        new("KZ", "Казахстан", "Kazakhstan", ["domain:kz"]),
        new("BY", "Беларусь", "Belarus", ["domain:by"]),
        new("UZ", "Узбекистан", "Uzbekistan", ["domain:uz"]),
        new("GE", "Грузия", "Georgia", ["domain:ge"]),
        new("AZ", "Азербайджан", "Azerbaijan", ["domain:az"]),
        new("AM", "Армения", "Armenia", ["domain:am"]),
        new("KG", "Кыргызстан", "Kyrgyzstan", ["domain:kg"]),
        new("MD", "Молдова", "Moldova", ["domain:md"]),
        new("RO", "Румыния", "Romania", ["domain:ro"]),
    ];

    /// <summary>
    /// Trims and upper-cases before comparing: " kz " becomes "KZ" and returns Kazakhstan; null,
    /// empty, whitespace or unknown codes return null.
    /// </summary>
    public static DirectRegion? Find(string? code)
    {
        var c = code?.Trim().ToUpperInvariant();
        return string.IsNullOrEmpty(c) ? null : All.FirstOrDefault(r => r.Code == c);
    }

    /// <summary>
    /// Умолчательный регион по системным признакам: часовой пояс (IANA либо
    /// Windows-имя, которое переводится в IANA) по таблице, иначе код страны
    /// из системного региона, затем из имени культуры.
    /// </summary>
    public static DirectRegion? Detect(string? timeZoneId, string? systemRegion, string? cultureName)
    {
        // A time zone match takes precedence over both the system region and the culture name.
        if (!string.IsNullOrEmpty(timeZoneId))
        {
            // IDs containing '/' are treated as IANA; others are tried as Windows IDs, e.g.
            // "Russian Standard Time" converts to "Europe/Moscow" and gives RU. If conversion
            // fails the ID is looked up as is, which is how "W-SU" matches.
            var key = timeZoneId;
            if (!key.Contains('/') &&
                TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneId, out var iana))
                key = iana;
            // Every code in Zones exists in All, so a matched zone always yields a region; an
            // unmatched zone falls through to the checks below.
            if (Zones.TryGetValue(key, out var code))
                return Find(code);
        }
        // Takes the last two-letter part after the language: "ru-RU" gives "RU", "sr-Latn-RS"
        // gives "RS" (not in All, so null), and "en" gives null.
        var culture = cultureName?.Split('-', '_').Skip(1).LastOrDefault(p => p.Length == 2);
        // The system region wins; the culture code is used only when the region is missing or not
        // in All.
        return Find(systemRegion) ?? Find(culture);
    }

    /// <summary>
    /// Case-insensitive keys, so "europe/moscow" matches the same entry.
    /// </summary>
    private static readonly Dictionary<string, string> Zones = new(StringComparer.OrdinalIgnoreCase)
    {
        // RU
        ["Europe/Moscow"] = "RU", ["Europe/Simferopol"] = "RU", ["Europe/Kaliningrad"] = "RU",
        ["Europe/Samara"] = "RU", ["Europe/Volgograd"] = "RU", ["Europe/Saratov"] = "RU",
        ["Europe/Ulyanovsk"] = "RU", ["Europe/Astrakhan"] = "RU", ["Europe/Kirov"] = "RU",
        ["Asia/Yekaterinburg"] = "RU", ["Asia/Omsk"] = "RU", ["Asia/Novosibirsk"] = "RU",
        ["Asia/Barnaul"] = "RU", ["Asia/Tomsk"] = "RU", ["Asia/Novokuznetsk"] = "RU",
        ["Asia/Krasnoyarsk"] = "RU", ["Asia/Irkutsk"] = "RU", ["Asia/Chita"] = "RU",
        ["Asia/Yakutsk"] = "RU", ["Asia/Khandyga"] = "RU", ["Asia/Vladivostok"] = "RU",
        ["Asia/Ust-Nera"] = "RU", ["Asia/Magadan"] = "RU", ["Asia/Sakhalin"] = "RU",
        ["Asia/Srednekolymsk"] = "RU", ["Asia/Kamchatka"] = "RU", ["Asia/Anadyr"] = "RU",
        // KZ
        ["Asia/Almaty"] = "KZ", ["Asia/Qostanay"] = "KZ", ["Asia/Aqtobe"] = "KZ",
        ["Asia/Aqtau"] = "KZ", ["Asia/Atyrau"] = "KZ", ["Asia/Oral"] = "KZ", ["Asia/Qyzylorda"] = "KZ",
        // BY
        ["Europe/Minsk"] = "BY",
        // UZ
        ["Asia/Tashkent"] = "UZ", ["Asia/Samarkand"] = "UZ",
        // остальные регионы
        ["Asia/Tbilisi"] = "GE", ["Asia/Baku"] = "AZ", ["Asia/Yerevan"] = "AM", ["Asia/Bishkek"] = "KG",
        ["Europe/Chisinau"] = "MD", ["Europe/Tiraspol"] = "MD", ["W-SU"] = "RU", ["Europe/Bucharest"] = "RO",
    };
}
