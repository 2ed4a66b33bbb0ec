using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolnoRo.Core.Api;

/// <summary>Общая часть каждого ответа API.</summary>
public class ApiResult
{
    private string? _message;

    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("error_code")] public string? ErrorCode { get; set; }
    /// <summary>Элемент «message» как есть: строка, а в ответе на сообщение поддержки — объект.</summary>
    [JsonPropertyName("message")] public JsonElement? MessageRaw { get; set; }
    [JsonIgnore] public int HttpStatus { get; set; }

    [JsonIgnore]
    public string? Message
    {
        get => _message ?? (MessageRaw is { ValueKind: JsonValueKind.String } m ? m.GetString() : null);
        set => _message = value;
    }

    /// <summary>Ни один адрес сервера не ответил.</summary>
    [JsonIgnore] public bool NetworkFailure => !Success && HttpStatus == 0;

    /// <summary>Текст ошибки для показа.</summary>
    [JsonIgnore]
    public string ErrorText => !string.IsNullOrWhiteSpace(Message) ? Message!
        : NetworkFailure ? "Нет связи с сервером" : $"Ошибка сервера ({HttpStatus})";
}

public sealed class UserInfo
{
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("telegram_username")] public string? TelegramUsername { get; set; }
    [JsonPropertyName("subscription_status")] public string? SubscriptionStatus { get; set; }
    [JsonPropertyName("subscription_expires_at")] public DateTimeOffset? SubscriptionExpiresAt { get; set; }
    [JsonPropertyName("subscription_url")] public string? SubscriptionUrl { get; set; }
}

public sealed class AuthResult : ApiResult
{
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("user")] public UserInfo? User { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("needs_verification")] public bool NeedsVerification { get; set; }
}

public sealed class SessionInfo
{
    [JsonPropertyName("id")] public long Id { get; set; }
}

public sealed class DevicesResult : ApiResult
{
    [JsonPropertyName("devices")] public List<DeviceInfo>? Devices { get; set; }
    [JsonPropertyName("limit")] public int Limit { get; set; }
}

public sealed class TelegramCodeResult : ApiResult
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("bot_username")] public string? BotUsername { get; set; }
}

public sealed class DeviceCodeResult : ApiResult
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("verification_url")] public string? VerificationUrl { get; set; }
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
}

public sealed class WhoAmIResult : ApiResult
{
    [JsonPropertyName("region")] public string? Region { get; set; }
}

public sealed class VersionResult : ApiResult
{
    [JsonPropertyName("update_required")] public bool UpdateRequired { get; set; }
    [JsonPropertyName("latest_version")] public string? LatestVersion { get; set; }
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

public sealed class PlanPrice
{
    [JsonPropertyName("price")] public decimal Price { get; set; }
    [JsonPropertyName("old_price")] public decimal? OldPrice { get; set; }
}

public sealed class Plan
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("name_en")] public string? NameEn { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("description_en")] public string? DescriptionEn { get; set; }
    /// <summary>Каталожные цены по коду валюты.</summary>
    [JsonPropertyName("prices")] public Dictionary<string, PlanPrice>? Prices { get; set; }
    /// <summary>Персональные цены аккаунта по коду валюты.</summary>
    [JsonPropertyName("personal")] public Dictionary<string, PlanPrice>? Personal { get; set; }
}

public sealed class PersonalDiscount
{
    [JsonPropertyName("percent")] public decimal Percent { get; set; }
}

public sealed class SupportMessage
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("from_support")] public bool FromSupport { get; set; }
    [JsonPropertyName("reply_to")] public long? ReplyTo { get; set; }
    [JsonPropertyName("attachment_name")] public string? AttachmentName { get; set; }
    [JsonPropertyName("attachment_url")] public string? AttachmentUrl { get; set; }
    [JsonPropertyName("read")] public bool Read { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
}
