namespace SolnoRo.Core.Api;

/// <summary>
/// Контракт серверных сессий для клиента подключения.
/// </summary>
public interface ISessionApi
{
    Task<SessionStartResult> StartSessionAsync(string serverName, string protocol, CancellationToken ct);

    /// <summary>Продлевает открытую сессию.</summary>
    Task<ApiResult> SessionHeartbeatAsync(long sessionId, CancellationToken ct);

    Task<ApiResult> EndSessionAsync(long sessionId, CancellationToken ct);
}
