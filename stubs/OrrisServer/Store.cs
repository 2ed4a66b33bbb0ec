// Stand-in for the SolnoRo (Orris) backend: its in-memory data. Not the product's server.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OrrisServer;

public sealed class Device
{
    public required string Hwid { get; init; }
    public string? Platform { get; set; }
    public string? Model { get; set; }
    public string? OsVersion { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class Message
{
    public long Id { get; init; }
    public string Content { get; init; } = "";
    public bool FromSupport { get; init; }
    public long? ReplyTo { get; init; }
    public string? AttachmentName { get; init; }
    public string? Mime { get; init; }
    public byte[]? Data { get; init; }
    public bool Read { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class Account
{
    public string? Email { get; init; }
    public string? Password { get; set; }
    public string? Telegram { get; set; }
    public bool Verified { get; set; }
    public string? VerifyCode { get; set; }
    public string? ResetCode { get; set; }
    public bool Blocked { get; set; }
    public bool Paid { get; set; }
    public DateTimeOffset? Expires { get; set; }
    public string? Key { get; set; }
    public long Upload { get; set; }
    public long Download { get; set; }
    public Dictionary<string, decimal> Balance { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Device> Devices { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Message> Messages { get; } = [];
    public HashSet<string> UsedPromos { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool Active => Expires is { } e && e > DateTimeOffset.UtcNow;

    /// <summary>Adds days to an active subscription, or starts one from now.</summary>
    public void Extend(int days) => Expires = (Active ? Expires!.Value : DateTimeOffset.UtcNow).AddDays(days);
}

/// <summary>A sign-in code waiting for its approval (device page, Telegram bot).</summary>
public sealed class PendingCode
{
    public DateTimeOffset Expires { get; init; }
    public Account? Approved { get; set; }
}

public sealed record Order(string Token, Account Account, PlanDef Plan, string Currency, decimal Original, decimal Amount)
{
    public bool PaidOut { get; set; }
}

public sealed record PlanDef(string Id, string Name, string NameEn, string Description, string DescriptionEn, int Days,
    Dictionary<string, (decimal Price, decimal? Old)> Prices);

public sealed record ServerDef(string Remark, string Host, int Port, string Network = "tcp", bool Balancer = false)
{
    public const string Uuid = "b831381d-6324-4d53-ad4f-8cda48b30811";

    /// <summary>This server as one whole Xray JSON config of the subscription.</summary>
    public JsonObject ToXray()
    {
        var cfg = new JsonObject
        {
            ["remarks"] = Remark,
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
                            ["address"] = Host, ["port"] = Port,
                            ["users"] = new JsonArray(new JsonObject { ["id"] = Uuid, ["encryption"] = "none" }),
                        }),
                    },
                    ["streamSettings"] = new JsonObject { ["network"] = Network },
                },
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }),
            ["routing"] = new JsonObject
            {
                ["rules"] = new JsonArray(new JsonObject { ["type"] = "field", ["ip"] = new JsonArray("10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16"), ["outboundTag"] = "direct" }),
            },
        };
        if (Balancer)
            cfg["routing"]!["balancers"] = new JsonArray(new JsonObject { ["tag"] = "auto", ["selector"] = new JsonArray("proxy") });
        return cfg;
    }
}

public sealed record Promo(string Code, int Days, decimal BalanceRub, decimal BalanceUsd);

public sealed class Session
{
    public long Id { get; init; }
    public required Account Account { get; init; }
    public string Hwid { get; init; } = "";
    public string Server { get; init; } = "";
    public string Protocol { get; init; } = "";
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class Store
{
    public const int DeviceLimit = 5;
    public const decimal FirstPurchaseDiscount = 0.10m;
    public const long TrafficTotal = 100L * 1024 * 1024 * 1024;

    public object Lock { get; } = new();
    public List<Account> Accounts { get; } = [];
    public Dictionary<string, Account> Tokens { get; } = [];
    public Dictionary<string, PendingCode> DeviceCodes { get; } = [];
    public Dictionary<string, PendingCode> TelegramCodes { get; } = [];
    public Dictionary<string, (string Email, string Challenge, string Redirect)> GoogleCodes { get; } = [];
    public Dictionary<string, string> GoogleIdTokens { get; } = [];
    public Dictionary<string, Order> Orders { get; } = [];
    public Dictionary<long, Session> Sessions { get; } = [];
    public List<(string To, string Subject, string Code)> Mail { get; } = [];
    private long _nextId = 1;
    public long NextId() => _nextId++;

    public List<PlanDef> Plans { get; } =
    [
        new("month", "1 месяц", "1 month", "Все локации, 5 устройств", "All locations, 5 devices", 30,
            new() { ["RUB"] = (299m, 399m), ["USD"] = (3.99m, null) }),
        new("year", "12 месяцев", "12 months", "Выгоднее на 30%", "30% cheaper", 365,
            new() { ["RUB"] = (2490m, 3588m), ["USD"] = (29.99m, 47.88m) }),
    ];

    public List<Promo> Promos { get; } =
    [
        new("SOLNORO7", 7, 0, 0),
        new("GIFT100", 0, 100m, 1m),
    ];

    public List<ServerDef> Servers { get; } =
    [
        new("Auto", "198.51.100.10", 443, Balancer: true),
        new("\U0001F1E9\U0001F1EA Германия · Vision", "198.51.100.10", 443),
        new("\U0001F1E9\U0001F1EA Германия · gRPC", "198.51.100.10", 8443, "grpc"),
        new("\U0001F1EB\U0001F1EE Финляндия · Vision", "198.51.100.11", 443),
        new("\U0001F1F7\U0001F1FA [LTE] Москва (обход) 1 способ", "198.51.100.12", 443),
    ];

    public Account? ByEmail(string? email) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public string IssueToken(Account a)
    {
        var token = Random(24);
        Tokens[token] = a;
        return token;
    }

    public static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string Digits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>The personal price: a first-purchase discount for signed-in accounts that never paid.</summary>
    public static decimal? Personal(Account? a, decimal price) =>
        a is { Paid: false } ? Math.Round(price * (1 - FirstPurchaseDiscount), 2) : null;
}
