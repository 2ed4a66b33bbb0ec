using System.Text.Json.Nodes;

namespace SolnoRo.Tests;

/// <summary>Xray JSON subscriptions for tests: each entry a whole config that Debian's v2ray also runs.</summary>
internal static class Subs
{
    public const string Uuid = "b831381d-6324-4d53-ad4f-8cda48b30811";
    public const string De = "\U0001F1E9\U0001F1EA", Fi = "\U0001F1EB\U0001F1EE", Ru = "\U0001F1F7\U0001F1FA", Nl = "\U0001F1F3\U0001F1F1";

    /// <summary>One VLESS entry; <paramref name="network"/> decides the protocol the catalog sees.</summary>
    public static JsonObject Vless(string remark, string host, int port, string network = "tcp", bool balancer = false)
    {
        var cfg = new JsonObject
        {
            ["remarks"] = remark,
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "socks-in", ["port"] = 10808, ["listen"] = "127.0.0.1", ["protocol"] = "socks",
                ["settings"] = new JsonObject { ["udp"] = true },
                ["sniffing"] = new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls") },
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["tag"] = "proxy", ["protocol"] = "vless",
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray(new JsonObject
                        {
                            ["address"] = host, ["port"] = port,
                            ["users"] = new JsonArray(new JsonObject { ["id"] = Uuid, ["encryption"] = "none" }),
                        }),
                    },
                    ["streamSettings"] = new JsonObject { ["network"] = network },
                },
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
            ["routing"] = new JsonObject
            {
                ["rules"] = new JsonArray(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("geoip:private"), ["outboundTag"] = "direct" }),
            },
        };
        if (balancer)
            cfg["routing"]!["balancers"] = new JsonArray(new JsonObject { ["tag"] = "auto", ["selector"] = new JsonArray("proxy") });
        return cfg;
    }

    public static string Json(params JsonObject[] entries) => new JsonArray(entries).ToJsonString();
}
