/*
 * Response models for the plan list, order creation and session start, each mapping snake_case
 * JSON keys onto properties through JsonPropertyName. OrderInfo receives a separate amount per
 * currency and exposes one of them through its Currency code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolnoRo.Core.Api;

public sealed class PlansResult : ApiResult
{
    [JsonPropertyName("plans")] public List<Plan>? Plans { get; set; }
    [JsonPropertyName("personal_discount")] public PersonalDiscount? PersonalDiscount { get; set; }
}

/// <summary>
/// Amount is derived on each read and is not serialized back; Currency is upper-cased first, so
/// "usd" selects AmountUsd.
/// </summary>
public sealed class OrderInfo
{
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("original_price")] public decimal? OriginalPrice { get; set; }
    [JsonPropertyName("discount")] public decimal? Discount { get; set; }
    [JsonPropertyName("amount_rub")] public decimal? AmountRub { get; set; }
    [JsonPropertyName("amount_usd")] public decimal? AmountUsd { get; set; }
    [JsonPropertyName("amount_kzt")] public decimal? AmountKzt { get; set; }

    // Сумма в выбранной валюте (USD/KZT/RUB); неизвестная валюта → null.
    [JsonIgnore]
    public decimal? Amount => Currency?.ToUpperInvariant() switch
    {
        "USD" => AmountUsd,
        "KZT" => AmountKzt,
        "RUB" => AmountRub,
        _ => null,
    };
}

public sealed class OrderResult : ApiResult
{
    [JsonPropertyName("order")] public OrderInfo? Order { get; set; }
    /// <summary>
    /// A response without the "free" key deserializes this as false.
    /// </summary>
    [JsonPropertyName("free")] public bool Free { get; set; }
}

public sealed class SessionStartResult : ApiResult
{
    [JsonPropertyName("session")] public SessionInfo? Session { get; set; }
}
