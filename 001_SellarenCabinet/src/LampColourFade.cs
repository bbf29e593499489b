namespace Sellaren.Cabinet;

/// <summary>
/// Eases the lamp board's shown colour toward each frame's target.
///
/// <para>
/// The approach is exponential in real time, so it converges the same
/// way at any frame rate.  A dark frame holds the last shown colour,
/// and once the board has been dark for a whole fade window the next
/// lit colour is shown at once instead of faded into.
/// </para>
/// </summary>
public sealed class LampColourFade
{
    /// <summary>The fade time used when no setting is given.</summary>
    public const int DefaultMs = 300;

    /// <summary>The longest fade accepted; longer settings are clamped to it.</summary>
    public const int MaximumMs = 2000;

    double _red;
    double _green;
    double _blue;
    double _alpha;
    double _strongest;
    bool _started;
    long _lastUs;
    double _darkMs;

    public LampColourFade(int fadeMs)
    {
        // A negative setting becomes zero, which switches the fade off, and anything past
        // MaximumMs is cut to 2000.
        FadeMs = Math.Clamp(fadeMs, 0, MaximumMs);
    }

    /// <summary>Zero switches the fade off — a lamp change takes one board frame.</summary>
    public int FadeMs { get; }

    /// <summary>The setting as used: <c>null</c> means <see cref="DefaultMs"/>, and the value is clamped to range.</summary>
    public static int EffectiveMs(int? setting) => Math.Clamp(setting ?? DefaultMs, 0, MaximumMs);

    /// <summary>
    /// What to store for a value set by hand: <c>null</c> at the
    /// default, otherwise the rounded, clamped milliseconds.
    /// </summary>
    public static int? Setting(double ms)
    {
        var value = (int)Math.Clamp(Math.Round(ms), 0, MaximumMs);
        // The default is stored as null, so 300.4 rounds to 300 and returns null, while 299.6 also
        // rounds to 300 and returns null.
        return value == DefaultMs ? null : value;
    }

    /// <summary>A fade for one machine's setting — <c>null</c> when it is off and there is nothing to drive.</summary>
    public static LampColourFade? For(int? setting)
    {
        var ms = EffectiveMs(setting);
        // A setting of zero, after clamping, builds no fade, so callers have nothing to step.
        return ms <= 0 ? null : new LampColourFade(ms);
    }

    /// <summary>
    /// Where the board is now, given where the machine says it should be.
    ///
    /// <para>
    /// Called once a frame with the frame's target and a microsecond
    /// clock.  The first lit colour is taken as it is; later ones are
    /// approached with a time constant of a third of <see cref="FadeMs"/>.
    /// A clock that runs backwards restarts the fade.
    /// </para>
    /// </summary>
    public LampBlendMixer.Mixed Step(LampBlendMixer.Mixed target, long nowUs)
    {
        if (FadeMs <= 0)
        {
            return target;
        }

        // The first call has no earlier time to measure from, so it counts as zero elapsed.
        var deltaMs = _started ? (nowUs - _lastUs) / 1000.0 : 0.0;
        _lastUs = nowUs;
        if (deltaMs < 0)
        {
            // Clearing _started makes the next lit colour show at once instead of fading from a
            // stale state.
            _started = false;
            deltaMs = 0;
        }

        if (target.Brightness <= 0)
        {
            // A dark frame holds the colour last shown; the time spent
            // dark decides whether the next lit colour is faded into.
            _darkMs += deltaMs;
            // Before any lit frame there is no colour to hold, so the dark target passes through
            // unchanged.
            if (!_started)
            {
                return target;
            }

            var held = target;
            held.Colour = Shown();
            return held;
        }

        var c = target.Colour;
        if (!_started || _darkMs >= FadeMs)
        {
            // Nothing lit yet, or the machine was dark for a whole
            // window: the first lit colour takes the board whole.
            _started = true;
            _darkMs = 0;
            _red = c.R;
            _green = c.G;
            _blue = c.B;
            _alpha = c.A;
            _strongest = Strongest(c.R, c.G, c.B);
            return target;
        }
        // Any lit frame resets the dark time, so only an unbroken dark run counts towards the
        // window.
        _darkMs = 0;

        // The time constant is FadeMs / 3. For a 16 ms frame with FadeMs at 300, the step is 1 -
        // e^-0.16 ≈ 0.148. After one whole FadeMs the colour is about 95% of the way there.
        var step = 1 - Math.Exp(-3 * deltaMs / FadeMs);
        _red += (c.R - _red) * step;
        _green += (c.G - _green) * step;
        _blue += (c.B - _blue) * step;
        _alpha += (c.A - _alpha) * step;
        _strongest += (Strongest(c.R, c.G, c.B) - _strongest) * step;

        var mixed = target;
        mixed.Colour = Shown();
        return mixed;
    }

    // Per-channel display colour.  The RGB is scaled so its strongest
    // channel follows the faded strongest value, which keeps a colour
    // change from dipping through a darker mix on the way.
    LampBlendMixer.Argb Shown()
    {
        var strongest = Strongest(_red, _green, _blue);
        // At or below 0.5 the mix is near black, and dividing by it would blow the channels up, so
        // it is left unscaled.
        var scale = strongest > 0.5 ? _strongest / strongest : 1.0;
        return new LampBlendMixer.Argb(
            Channel(_alpha),
            Channel(_red * scale),
            Channel(_green * scale),
            Channel(_blue * scale));
    }

    static double Strongest(double r, double g, double b) => Math.Max(r, Math.Max(g, b));

    static byte Channel(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
