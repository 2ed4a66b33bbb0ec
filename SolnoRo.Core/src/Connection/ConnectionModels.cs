/*
 * Enumerations for connection state, tray glyph, rabbit pose, status notice, protocol preference
 * and proxy mode. The first member of each, such as Disconnected, Off, None, Auto or SystemProxy,
 * is its default zero value.
 */
namespace SolnoRo.Core.Connection;

public enum VpnStatus
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Failed
}

public enum TrayGlyph
{
    Disconnected,
    Protected,
    Error
}

public enum RabbitPose
{
    Off,
    Connecting,
    On,
    Error
}

public enum StatusNotice
{
    None,
    Connected,
    Restored,
    Failed,
    Lost
}

public enum ProtocolPreference
{
    Auto,
    Xhttp,
    Hysteria2,
    Vision,
    Grpc
}

public enum ProxyMode
{
    SystemProxy,
    Tun
}
