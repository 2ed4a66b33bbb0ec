/*
 * Declares RoutingMode with exactly two values: RegionalDirect and FullVpn.
 */
using System.Text.Json;
using SolnoRo.Core.Subscription;

namespace SolnoRo.Core.Xray;

public enum RoutingMode { RegionalDirect, FullVpn }
