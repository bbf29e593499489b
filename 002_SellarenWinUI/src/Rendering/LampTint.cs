/*
 * Drives a control's background and border from a lamp level, where 2 is lit, 1 is flashing or
 * glowing and anything lower is off. With no lamp scan in the frame, or brushes that are not both
 * solid colours, it swaps whole brushes in steps. Otherwise it fades one reused solid brush
 * between the dim and lit colours, smoothing exponentially over wall-clock time. Brightness
 * exposes the current lit fraction for other drawing.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;

namespace Sellaren.WinUI.Rendering;

internal sealed class LampTint
{
    /// <summary>
    /// Fade time constants: moving toward a brighter target uses 35 ms, and falling uses 130 ms.
    /// </summary>
    private const double AttackMs = 35;
    private const double DecayMs = 130;
    private const double BorderLitThreshold = 0.25;
    /// <summary>
    /// In fade mode, level 1 switches on and off every 250 ms.
    /// </summary>
    private const double FlashHalfPeriodUs = 250_000.0;

    private readonly Control _control;
    private readonly Func<CabinetFrame, int> _level;
    private readonly Brush _lit;
    private readonly Brush _litGlow;
    private readonly Brush _dim;
    private readonly Brush _borderLit;
    private readonly Brush _borderDim;

    private readonly bool _canFade;
    private readonly Windows.UI.Color _litColor;
    private readonly Windows.UI.Color _dimColor;
    private readonly SolidColorBrush _fadeBrush = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// The smoothed brightness runs from 0 to 1, and a null last time makes the next fade step jump
    /// straight to its target.
    /// </summary>
    private double _smooth;
    private long? _lastUs;
    private int _lastBorder = -1;
    /// <summary>
    /// Cached border and level values let both modes skip rewriting brushes when nothing changed;
    /// the -1 start forces the first write.
    /// </summary>
    private int _last = -1;

    public LampTint(
        Control control, Func<CabinetFrame, int> level,
        Brush lit, Brush dim, Brush borderLit, Brush borderDim)
    {
        _control = control;
        _level = level;
        _lit = lit;
        _dim = dim;
        _litGlow = DimGlow(lit);
        _borderLit = borderLit;
        _borderDim = borderDim;

        if (lit is SolidColorBrush l && dim is SolidColorBrush d)
        {
            _canFade = true;
            _litColor = l.Color;
            _dimColor = d.Color;
        }
    }

    public double Brightness { get; private set; }

    /// <summary>
    /// The step-mode brush for level 1 is the lit colour at 42 percent of its alpha, using integer
    /// arithmetic, so alpha 255 gives 107; a non-solid brush is used unchanged.
    /// </summary>
    private static Brush DimGlow(Brush lit)
    {
        if (lit is not SolidColorBrush s) return lit;
        var c = s.Color;
        return new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(c.A * 42 / 100), c.R, c.G, c.B));
    }

    public void Apply(CabinetFrame snapshot) => Show(snapshot, _level(snapshot));

    /// <summary>Shows the element's own lamp: lit is full brightness, and unlit leaves the board's level for the frame.</summary>
    public void Update(CabinetFrame snapshot, bool lit) => Show(snapshot, lit ? 2 : _level(snapshot));

    private void Show(CabinetFrame snapshot, int now)
    {
        if (snapshot.LampsScan == null || !_canFade)
        {
            Brightness = now == 2 ? 1.0 : 0.0;
            if (_last == now) return;
            _control.Background = now == 2 ? _lit : now == 1 ? _litGlow : _dim;
            _control.BorderBrush = now >= 1 ? _borderLit : _borderDim;
            _control.BorderThickness = new Thickness(now == 2 ? 2 : 1);
            _last = now;
            return;
        }

        // Level 1 targets 0.95 during the on half of the flash and 0 during the off half.
        var target = now >= 2 ? 1.0 : now == 1 ? (FlashOn() ? 0.95 : 0.0) : 0.0;
        var nowUs = WallUs();
        if (_lastUs is long previous)
        {
            // dt is clamped to 0..100 ms. For example, rising with dt 35 ms gives a = 1 - e^-1 ≈
            // 0.63, so smooth moves from 0 to about 0.63 in one step.
            var dtMs = Math.Clamp((nowUs - previous) / 1000.0, 0, 100);
            var tau = target > _smooth ? AttackMs : DecayMs;
            var a = dtMs <= 0 ? 0 : 1 - Math.Exp(-dtMs / tau);
            _smooth += (target - _smooth) * a;
        }
        else
        {
            _smooth = target;
        }
        _lastUs = nowUs;
        Brightness = _smooth;
        _fadeBrush.Color = Lerp(_dimColor, _litColor, _smooth);
        // The same brush object is mutated every frame, so it needs assigning to the control only
        // once.
        if (!ReferenceEquals(_control.Background, _fadeBrush)) _control.Background = _fadeBrush;
        var border = _smooth > BorderLitThreshold ? 1 : 0;
        if (_lastBorder != border)
        {
            _control.BorderBrush = border == 1 ? _borderLit : _borderDim;
            _control.BorderThickness = new Thickness(border == 1 ? 2 : 1);
            _lastBorder = border;
        }
    }

    private static long WallUs() =>
        (long)(Stopwatch.GetTimestamp() * (1e6 / Stopwatch.Frequency));
    /// <summary>
    /// An even half-period index means on; at 600,000 µs the index is 2, so the flash is on.
    /// </summary>
    private static bool FlashOn() => (WallUs() / (long)FlashHalfPeriodUs) % 2 == 0;

    /// <summary>
    /// t is clamped to 0..1 and each channel is truncated to a byte.
    /// </summary>
    private static Windows.UI.Color Lerp(Windows.UI.Color a, Windows.UI.Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Windows.UI.Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }
}
