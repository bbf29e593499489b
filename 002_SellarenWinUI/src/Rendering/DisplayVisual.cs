using System;
using System.Collections.Generic;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Sellaren.Core.Boards;
using Sellaren.Layout;
using Windows.UI;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// One text readout: the text itself, and copies of it layered as glow, each
/// dimmed to its own weight.
/// </summary>
internal sealed class DisplayVisual
{
    internal DisplayVisual(TextBlock text, IReadOnlyList<(TextBlock Layer, double Weight)> glowLayers)
    {
        Text = text;
        _glowLayers = glowLayers;
    }

    readonly IReadOnlyList<(TextBlock Layer, double Weight)> _glowLayers;

    internal TextBlock Text { get; }

    internal void SetText(string value)
    {
        Text.Text = value;
        // Every glow layer carries the same text as the main block, so the halo stays over the
        // digits.
        foreach ((TextBlock glow, _) in _glowLayers)
            glow.Text = value;
    }

    /// <param name="strength">
    /// How bright the segments are right now, 0 for a dark machine and 1 for a lit one.
    /// Each glow weight is that layer's peak opacity, so a lit digit is exactly as bright
    /// as it would be without this, and over a fade it is that fraction of it.
    /// </param>
    internal void SetGlowStrength(double strength)
    {
        // Clamped so no layer exceeds its weight or drops below 0. For example, strength 0.5 with
        // weight 0.6 gives opacity 0.3.
        double fraction = Math.Clamp(strength, 0, 1);
        foreach ((TextBlock glow, double weight) in _glowLayers)
            glow.Opacity = fraction * weight;
    }
}
