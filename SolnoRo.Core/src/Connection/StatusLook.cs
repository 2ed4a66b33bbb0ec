using SolnoRo.Core.Subscription;

namespace SolnoRo.Core.Connection;

/// <summary>Per-pose rabbit colours. ARGB u32.</summary>
public sealed record RabbitLook(
    uint Rabbit, uint Core, uint Light, double Glow, double Halo, double Aura, double Fill);

/// <summary>
/// The per-status visual mapping, kept in one place.
/// </summary>
public static class StatusLook
{
    public static readonly TimeSpan TrayBlinkInterval = TimeSpan.FromMilliseconds(600);

    public static RabbitPose PoseOf(VpnStatus s) => s switch
    {
        VpnStatus.Connected => RabbitPose.On,
        VpnStatus.Connecting or VpnStatus.Reconnecting or VpnStatus.Disconnecting => RabbitPose.Connecting,
        VpnStatus.Failed    => RabbitPose.Error,
        _                   => RabbitPose.Off,
    };

    // Pose colours differ dark/light. On = teal, Connecting = amber, Error = red; an unknown
    // pose falls back to the light Error look.
    public static RabbitLook LookOf(RabbitPose pose, bool dark) => pose switch
    {
        RabbitPose.Off       => dark
            ? new(0x5CFFFFFFu, 0x75FFFFFFu, 0xFFFFFFFFu, 0.0, 0.0, 0.05, 0.04)
            : new(0x52000000u, 0x42000000u, 0xFF000000u, 0.0, 0.0, 0.03, 0.00),  // black ink, light bg
        RabbitPose.Connecting => dark
            ? new(0xFFEFA23Au, 0xFFFFE7BFu, 0xFFE8992Cu, 0.60, 0.50, 0.20, 0.75)  // amber ramp
            : new(0xFFB0700Au, 0xFFD08E22u, 0xFFE09A2Au, 0.30, 0.30, 0.16, 0.16),
        RabbitPose.On         => dark
            ? new(0xFF1FCB8Cu, 0xFFE6FFF4u, 0xFF12C489u, 0.65, 0.55, 0.22, 0.80)
            : new(0xFF0B8A5Eu, 0xFF14AE78u, 0xFF19B27Cu, 0.30, 0.30, 0.16, 0.16),
        RabbitPose.Error      => dark
            ? new(0xFFE23F5Bu, 0xFFFFDCE2u, 0xFFD9344Fu, 0.55, 0.45, 0.18, 0.70)  // red ramp
            : new(0xFFA81F3Bu, 0xFFCF3D5Au, 0xFFD8435Fu, 0.28, 0.28, 0.14, 0.14),
        _                    => new(0xFFA81F3Bu, 0xFFCF3D5Au, 0xFFD8435Fu, 0.28, 0.28, 0.14, 0.14),
    };

    public static bool IsBusy(VpnStatus s) => s is VpnStatus.Connecting or VpnStatus.Reconnecting or VpnStatus.Disconnecting;

    // Busy states alternate between the first two glyphs, one per blink tick.
    public static TrayGlyph TrayFor(VpnStatus s, int tick = 0) => s switch
    {
        VpnStatus.Connected => TrayGlyph.Protected,
        VpnStatus.Failed    => TrayGlyph.Error,
        _ when IsBusy(s)    => tick % 2 == 0 ? TrayGlyph.Disconnected : TrayGlyph.Protected,
        _                   => TrayGlyph.Disconnected,
    };

    public static string TrayFile(TrayGlyph g, bool lightTaskbar)
        => $"orris-tray-{g.ToString().ToLowerInvariant()}-{(lightTaskbar ? "light" : "dark")}.ico";

    // --- status notices ------------------------------------------------------------------

    /// <summary>What to say, if anything, when the status moves while the window is closed.</summary>
    public static StatusNotice NoticeFor(VpnStatus prev, VpnStatus next, bool windowVisible)
    {
        if (windowVisible || prev == next) return StatusNotice.None;
        return next switch
        {
            VpnStatus.Connected when prev == VpnStatus.Reconnecting => StatusNotice.Restored,
            VpnStatus.Connected when prev == VpnStatus.Connecting   => StatusNotice.Connected,
            VpnStatus.Failed when prev is VpnStatus.Connected or VpnStatus.Reconnecting => StatusNotice.Lost,
            VpnStatus.Failed                                        => StatusNotice.Failed,
            _                                                       => StatusNotice.None,
        };
    }

    public static TrayGlyph GlyphOf(StatusNotice n) => n switch
    {
        StatusNotice.Connected or StatusNotice.Restored => TrayGlyph.Protected,
        _ => TrayGlyph.Error,
    };

    // --- the aura ------------------------------------------------------------------------

    // Per-pose (X, Y) offset of the rabbit.
    public static (double X, double Y) OffsetOf(RabbitPose pose) => pose switch
    {
        RabbitPose.Off => (0.0075, -0.0125),
        RabbitPose.Connecting => (-0.0006, 0.0005),
        RabbitPose.On => (-0.0107, 0.0078),
        _ => (0.0038, 0.0042),
    };

    /// <summary>Aura alpha at radius t, 0 centre to 1 edge. A Gaussian ring peaking at
    /// 0.5 / outer, sharp on the inside and soft outside; the last stop is always clear.</summary>
    public static IReadOnlyList<(double T, double A)> AuraStops(double peak, double outer = 1.15, int steps = 24)
    {
        double center = 0.5 / outer, sigma = 0.20;
        var stops = new List<(double, double)>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps;
            double d = (t - center) / (t < center ? 0.04 : sigma);
            stops.Add((t, i == steps ? 0 : peak * Math.Exp(-0.5 * d * d)));
        }
        return stops;
    }

    // A Gaussian fill centred under the rabbit, clear at the edge.
    public static IReadOnlyList<(double T, double A)> FillStops(double peak, int steps = 16)
    {
        double center = 0, sigma = 0.5;
        var stops = new List<(double, double)>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps;
            double d = (t - center) / sigma;
            stops.Add((t, i == steps ? 0 : peak * Math.Exp(-0.5 * d * d)));
        }
        return stops;
    }
}
