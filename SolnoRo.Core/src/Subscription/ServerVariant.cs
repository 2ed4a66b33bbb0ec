namespace SolnoRo.Core.Subscription;

/// <summary>
/// One deployable form of a catalog entry: a protocol together with its complete configuration.
/// </summary>
/// <param name="Protocol">The form this variant is.</param>
/// <param name="Remark">Display label.</param>
/// <param name="ConfigJson">Complete per-item configuration for this form.</param>
/// <param name="Host">Convenience for the admin UI; also inside <paramref name="ConfigJson"/>.</param>
/// <param name="Port">Convenience for the admin UI; also inside <paramref name="ConfigJson"/>.</param>
public sealed record ServerVariant(
    VpnProtocol Protocol,
    string Remark,
    string ConfigJson,
    string Host,
    int Port)
{
    /// <summary>The label is the <em>protocol</em>, never the transport detail — see
    /// <see cref="ServerCatalog.LabelOf"/>.</summary>
    public string ProtocolLabel => ServerCatalog.LabelOf(Protocol);
}
