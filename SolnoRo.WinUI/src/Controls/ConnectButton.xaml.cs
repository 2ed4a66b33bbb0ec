using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SolnoRo.Core.Connection;
using System;
using System.Linq;
using Windows.UI.ViewManagement;

namespace SolnoRo.WinUI.Controls;

/// <summary>
/// The connection lens: a glass disc with the SolnoRo rabbit on a radial pool of light.
///
///  • DISC — the light colour follows the status; drawn as radial gradients in Aura / InnerFill,
///    plus the tinted GlowRabbit.
///  • RABBIT — ONE symmetric pulse while connecting: exhale then inhale, start and end at full
///    opacity.
///
/// The radial stop offsets and alphas come from `StatusLook.AuraStops` / `FillStops` in Core.
/// </summary>
public sealed partial class ConnectButton : UserControl
{
    // — Geometry
    private const double Size = 190;
    private const double AuraOuter = 157.0 / 190;
    private readonly double[] _auraOffsets, _auraAlpha;
    private readonly double[] _fillOffsets, _fillAlpha;
    private readonly UISettings _ui = new();

    private readonly SolidColorBrush _rabbitBrush    = new(Microsoft.UI.Colors.Transparent);
    private readonly SolidColorBrush _glowBrush      = new(Microsoft.UI.Colors.Transparent);
    private VpnStatus _status;
    private bool _busyOverride;
    private bool _shown;
    private Storyboard? _breath;

    public event RoutedEventHandler? Click;

    public ConnectButton()
    {
        InitializeComponent();
        var rim = StatusLook.AuraStops(1, AuraOuter, 24);
        _auraAlpha   = [.. rim.Select(s => s.A)];
        _auraOffsets = [.. rim.Select(s => s.T)];

        var fill = StatusLook.FillStops(1, 16);
        _fillAlpha   = [.. fill.Select(s => s.A)];
        _fillOffsets = [.. fill.Select(s => s.T)];

        Rabbit.GlyphFill     = _rabbitBrush;
        GlowRabbit.GlyphFill = _glowBrush;

        // Press feedback on the Lens — the inner button handles the pointer events itself.
        Lens.CenterPoint = new System.Numerics.Vector3(
            (float)(Size / 2), (float)(Size / 2), 0);
        Lens.AddHandler(UIElement.PointerPressedEvent,  new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Press(true)),  handledEventsToo: true);
        Lens.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Press(false)), handledEventsToo: true);
        Lens.AddHandler(UIElement.PointerCanceledEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Press(false)), handledEventsToo: true);
        Lens.AddHandler(UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Press(false)), handledEventsToo: true);

        ApplyGlass();
        ActualThemeChanged += (_, _) => { ApplyGlass(); Apply(animate: false); };
        // Paint immediately on show. The pulse stops while hidden and resumes on show.
        Loaded += (_, _) => { _shown = true; Apply(animate: false); };
        Unloaded += (_, _) => { _shown = false; StopBreathing(); };
    }

    /// <summary>Whether the disc reads dark — theme only, NOT animation.</summary>
    private bool Dark => ActualTheme != ElementTheme.Light;

    /// <summary>The Win+U / battery-saver switch: it gates motion and nothing else.</summary>
    private bool Animations => _ui.AnimationsEnabled;

    /// <summary>Drive every layer from the status. `busy` forces the connecting look
    /// onto an otherwise stable state — e.g. while a server swap is in flight.</summary>
    public void SetStatus(VpnStatus status, bool busy = false)
    {
        if (status == _status && busy == _busyOverride) return;
        _status = status;
        _busyOverride = busy;
        Apply(animate: _shown && Animations);
    }

    // — Accessibility ——————————————————————————————————————————————

    public string ActionText
    {
        get => AutomationProperties.GetName(Lens);
        set
        {
            AutomationProperties.SetName(Lens, value);
            ToolTipService.SetToolTip(Lens, string.IsNullOrEmpty(value) ? null : value);
        }
    }

    public bool IsActionEnabled
    {
        get => Lens.IsEnabled;
        set => Lens.IsEnabled = value;
    }

    // — Look (rabbit = glyph pose, disc = status light) ———————

    private RabbitPose Pose =>
        _busyOverride ? RabbitPose.Connecting : StatusLook.PoseOf(_status);

    private void Apply(bool animate)
    {
        var pose = Pose;
        var look = StatusLook.LookOf(pose, Dark);

        Rabbit.SetPose(pose, animate);
        GlowRabbit.SetPose(pose, animate);

        SetColors(ToColor(look.Rabbit), ToColor(look.Light));

        Aura.Opacity      = look.Aura;
        InnerFill.Opacity = look.Fill;
        GlowRabbit.Opacity = Math.Max(look.Glow, look.Halo * 0.6);

        RefreshBreathing();
    }

    private void SetColors(Windows.UI.Color rabbit, Windows.UI.Color light)
    {
        _rabbitBrush.Color = rabbit;
        _glowBrush.Color   = light;
        // One colour, many alphas.
        Aura.Fill      = Radial(_auraOffsets, _auraAlpha, light);
        InnerFill.Fill = Radial(_fillOffsets, _fillAlpha, light);
    }

    // ONE pulse, symmetric, full → trough → full, over the rabbit ONLY (LightLayer holds nothing
    // else). The disc lights (Aura, InnerFill, GlowRabbit) stay solid.
    private void RefreshBreathing()
    {
        if (Pose == RabbitPose.Connecting && _shown && Animations)
        {
            if (_breath != null) return;
            var pulse = new DoubleAnimation
            {
                From = 1, To = 0.45,
                Duration = new Duration(TimeSpan.FromSeconds(1.2)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(pulse, LightLayer);
            Storyboard.SetTargetProperty(pulse, "Opacity");
            _breath = new Storyboard { Children = { pulse } };
            _breath.Begin();
        }
        else StopBreathing();
    }

    private void StopBreathing()
    {
        _breath?.Stop();
        _breath = null;
        LightLayer.Opacity = 1;
    }

    private void Press(bool pressed)
    {
        if (!Animations) return;
        var s = pressed && Lens.IsEnabled ? 0.96f : 1f;
        Lens.Scale = new System.Numerics.Vector3(s, s, 1);
    }

    /// <summary>The vignette + rim, and — the part the controls hang off — the INNER button's
    /// own theme resources, so every state (Disabled included) reads as glass.</summary>
    private void ApplyGlass()
    {
        var dark = Dark;

        Brush Glass(byte lift) => new AcrylicBrush
        {
            TintColor = dark
                ? Windows.UI.Color.FromArgb(255, (byte)(26 + lift), (byte)(26 + lift), (byte)(31 + lift))
                : Windows.UI.Color.FromArgb(255, 255, 255, 255),
            TintOpacity = dark ? 0.35 : 0.55,
            TintLuminosityOpacity = dark ? 0.25 : 0.6,
            FallbackColor = dark
                ? Windows.UI.Color.FromArgb(255, (byte)(28 + lift), (byte)(28 + lift), (byte)(33 + lift))
                : Windows.UI.Color.FromArgb(255, (byte)(244 - lift), (byte)(244 - lift), (byte)(246 - lift)),
        };

        var resources = Lens.Resources;
        resources["ButtonBackground"]            = Glass(0);
        resources["ButtonBackgroundPointerOver"] = Glass(10);
        resources["ButtonBackgroundPressed"]     = Glass(4);
        resources["ButtonBackgroundDisabled"]    = Glass(0);
        foreach (var key in new[] { "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed", "ButtonBorderBrushDisabled" })
            resources[key] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        Lens.Background = (Brush)resources["ButtonBackground"];

        Vignette.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(0,   0, 0, 0), Offset = 0.36 },
                new GradientStop { Color = Windows.UI.Color.FromArgb((byte)(dark ? 31 : 0),  0, 0, 0), Offset = 0.70 },
                new GradientStop { Color = Windows.UI.Color.FromArgb((byte)(dark ? 97 : 13), 0, 0, 0), Offset = 1.0  },
            }
        };
        Rim.Stroke = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(.5, 0),
            EndPoint   = new Windows.Foundation.Point(.5, 1),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb((byte)(dark ? 89 : 230), 255, 255, 255), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb((byte)(dark ? 10 : 77),  255, 255, 255), Offset = 1 },
            }
        };
        ShadowStop.Color = Windows.UI.Color.FromArgb((byte)(dark ? 85 : 24), 0, 0, 0);
    }

    private void OnClick(object sender, RoutedEventArgs e) => Click?.Invoke(this, e);

    private static RadialGradientBrush Radial(double[] offsets, double[] alpha, Windows.UI.Color c)
    {
        var b = new RadialGradientBrush();
        for (var i = 0; i < offsets.Length; i++)
            b.GradientStops.Add(new GradientStop { Offset = offsets[i], Color = WithAlpha(c, alpha[i]) });
        return b;
    }

    private static Windows.UI.Color ToColor(uint argb) =>
        Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private static Windows.UI.Color WithAlpha(Windows.UI.Color c, double alpha) =>
        Windows.UI.Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);
}
