/*
 * Response models for the profile, subscription link, device entries and promo activation.
 * Optional values are nullable, so a key missing from the JSON leaves them null.
 */
using System.Text.Json.Serialization;

namespace SolnoRo.Core.Api;

public sealed class ProfileResult : ApiResult
{
    [JsonPropertyName("user")] public UserInfo? User { get; set; }
}

public sealed class SubscriptionInfo
{
    [JsonPropertyName("subscription_url")] public string? SubscriptionUrl { get; set; }
}

public sealed class SubscriptionResult : ApiResult
{
    [JsonPropertyName("subscription")] public SubscriptionInfo? Subscription { get; set; }
}

public sealed class DeviceInfo
{
    /// <summary>
    /// Starts as an empty string, so a payload without "hwid" leaves it empty instead of null.
    /// </summary>
    [JsonPropertyName("hwid")] public string Hwid { get; set; } = "";
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("device_model")] public string? DeviceModel { get; set; }
    [JsonPropertyName("os_version")] public string? OsVersion { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class PromoResult : ApiResult
{
    /// <summary>
    /// A missing key leaves this at 0.
    /// </summary>
    [JsonPropertyName("days_granted")] public int DaysGranted { get; set; }
    [JsonPropertyName("subscription_expires_at")] public DateTimeOffset? SubscriptionExpiresAt { get; set; }
}
