/*
 * Subscription enumerations; VpnProtocol adds Shadowsocks and Other beyond ProtocolPreference's
 * choices.
 */
using System.Text.Json;

namespace SolnoRo.Core.Subscription;

public enum VpnProtocol { Auto, Xhttp, Vision, Hysteria2, Grpc, Shadowsocks, Other }

public enum ServerKind { Auto, AutoLte, Location, Lte, Special }
