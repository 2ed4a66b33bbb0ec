/*
 * Response models for app feature flags and the support chat's message list and send reply.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolnoRo.Core.Api;

public sealed class AppFeatures
{
    [JsonPropertyName("support_chat_enabled")] public bool SupportChatEnabled { get; set; }
}

public sealed class AppConfigResult : ApiResult
{
    [JsonPropertyName("features")] public AppFeatures? Features { get; set; }
}

public sealed class SupportMessagesResult : ApiResult
{
    [JsonPropertyName("messages")] public List<SupportMessage>? Messages { get; set; }
    /// <summary>
    /// A missing key reads as 0 unread.
    /// </summary>
    [JsonPropertyName("unread")] public int Unread { get; set; }
}

public sealed class SupportSendResult : ApiResult
{
    /// <summary>
    /// MessageRaw is deserialized again on every read, and only when it holds a JSON object; any
    /// other kind yields null.
    /// </summary>
    [JsonIgnore]
    public SupportMessage? Sent =>
        MessageRaw is { ValueKind: JsonValueKind.Object } m
            ? JsonSerializer.Deserialize<SupportMessage>(m)
            : null;
}
