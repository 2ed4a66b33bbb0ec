/*
 * Turns core server, connection and session state into display strings and flag images, reading
 * localized text and the language choice from L. Name and Subtitle switch on server kind, with
 * Crimea LTE entries getting their own strings; Where and Session build on Name.
 */
using Microsoft.UI.Xaml.Media;
using SolnoRo.Core.Connection;
using SolnoRo.Core.Subscription;
using SolnoRo.WinUI.Services;

namespace SolnoRo.WinUI.Pages;

/// <summary>Display strings for the UI: locale-aware names, subtitles, status labels, flags.</summary>
public static class Format
{
    /// <summary>
    /// Auto kinds use fixed localized names; other kinds pick the Russian or English name by L.Ru.
    /// </summary>
    public static string Name(ServerItem item) =>
        item.Kind switch
        {
            ServerKind.Auto => L.AutoName,
            ServerKind.AutoLte => L.AutoLteName,
            ServerKind.Lte when item.IsCrimea => L.CrimeaName,
            _ => L.Ru ? item.Name : item.NameEn,
        };

    /// <summary>
    /// For plain LTE, a known method gives "method · LTE"; without one, the note, else "LTE".
    /// </summary>
    public static string Subtitle(ServerItem item) =>
        item.Kind switch
        {
            ServerKind.Auto or ServerKind.AutoLte => L.AutoHint,
            ServerKind.Lte when item.IsCrimea => L.CrimeaHint,
            ServerKind.Lte => item.LteMethod is { } m ? L.Method(m) + " · LTE" : item.Note ?? "LTE",
            _ => item.ProtocolLabels,
        };

    /// <summary>
    /// Any status not listed, including Disconnected, falls to the disconnected label.
    /// </summary>
    public static string Status(VpnStatus s) => s switch
    {
        VpnStatus.Connecting => L.StatusConnecting,
        VpnStatus.Connected => L.StatusConnected,
        VpnStatus.Reconnecting => L.StatusReconnecting,
        VpnStatus.Disconnecting => L.StatusDisconnecting,
        VpnStatus.Failed => L.StatusFailed,
        _ => L.StatusDisconnected,
    };

    public static ImageSource? Flag(ServerItem item) => Flag(item.CountryCode);

    public static ImageSource? Flag(string? countryCode)
    {
        if (string.IsNullOrEmpty(countryCode))
        {
            return null;
        }
        // Lowercasing lets "RU" and "ru" map to the same file.
        var code = countryCode.ToLowerInvariant();
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "flags", code + ".svg");
        // Checks the file on disk under the base directory, then loads it by ms-appx URI with the
        // same relative path; a missing file gives null.
        return File.Exists(path)
            ? new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri("ms-appx:///Assets/flags/" + code + ".svg"))
            : null;
    }

    /// <summary>"Where you are": for Auto sessions the chosen server's name; otherwise the display name.</summary>
    public static string Where(ServerItem item) => item.Kind is ServerKind.Auto or ServerKind.AutoLte ? item.Name : Name(item);

    /// <summary>
    /// Empty when no server is set; fastest sessions wrap Where, so an Auto pick shows its chosen
    /// server.
    /// </summary>
    public static string Session(EngineState vpn) => vpn.Item is null
        ? ""
        : vpn.Fastest ? L.FastestVia(Where(vpn.Item)) : Name(vpn.Item);

    /// <summary>
    /// Null means no measurement and shows a dash.
    /// </summary>
    public static string Ping(int? ms) => ms is { } v ? $"{v} {L.Ms}" : "—";

    /// <summary>
    /// Hours are not zero-padded: 1h 5m 9s gives "1:05:09", 59m 3s gives "59:03".
    /// </summary>
    public static string Elapsed(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes:00}:{t.Seconds:00}";
}
