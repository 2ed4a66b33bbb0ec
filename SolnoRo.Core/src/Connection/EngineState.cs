using SolnoRo.Core.Subscription;

namespace SolnoRo.Core.Connection;

/// <summary>
/// One authoritative connection-state snapshot; the window is a pure renderer.
/// </summary>
public sealed record EngineState(
    VpnStatus           Status,
    ServerItem?         Item        = null,
    ServerVariant?      Variant     = null,
    string?             Message     = null,
    DateTimeOffset?     ConnectedAt = null,
    int?                SocksPort   = null,
    int?                HttpPort    = null,

    bool                Fastest     = false,
    bool                TunFallback = false
);

/// <summary>Everything a connect attempt needs.</summary>
public sealed class ConnectOptions
{
    public ProxyMode Mode { get; init; }
    public ProtocolPreference Preference { get; init; }
    public Xray.DirectRouting Routing { get; init; }
    public IReadOnlyList<ServerItem> LteFallback { get; init; } = Array.Empty<ServerItem>();
}
