using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SolnoRo.Core.Connection;
using System;
using System.Collections.Generic;

namespace SolnoRo.WinUI.Controls;

/// <summary>The SolnoRo rabbit, stencilled onto the button — four poses, each its own `Path`
/// layer, so a pose change is a crossfade between layers.</summary>
public sealed partial class RabbitGlyph : UserControl
{
    private RabbitPose? _pose;

    public RabbitGlyph()
    {
        InitializeComponent();
    }

    /// <summary>One brush for every pose layer.</summary>
    public Brush? GlyphFill
    {
        // Read back the one the layers are actually filled with.
        get => PoseOff.Fill;
        set
        {
            foreach (var p in Layers) p.Fill = value;
        }
    }

    private IEnumerable<Microsoft.UI.Xaml.Shapes.Path> Layers =>
        new[] { PoseOff, PoseConnecting, PoseOn, PoseError };

    private Microsoft.UI.Xaml.Shapes.Path LayerOf(RabbitPose pose) => pose switch
    {
        RabbitPose.Connecting => PoseConnecting,
        RabbitPose.On => PoseOn,
        RabbitPose.Error => PoseError,
        _ => PoseOff,
    };

    /// <summary>
    /// Show `pose` and hide the rest. Because the layers are cross-faded, a change of pose is a
    /// fade rather than a cut when `animate` is set.
    /// </summary>
    public void SetPose(RabbitPose pose, bool animate)
    {
        if (_pose == pose) return;
        _pose = pose;

        var duration = TimeSpan.FromSeconds(animate ? 0.45 : 0);
        foreach (var layer in Layers)
        {
            layer.OpacityTransition = animate ? new ScalarTransition
            {
                Duration = duration
            } : null;

            layer.Opacity = layer == LayerOf(pose) ? 1 : 0;
        }
    }
}
