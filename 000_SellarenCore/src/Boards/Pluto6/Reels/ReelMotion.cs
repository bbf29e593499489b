namespace Sellaren.Core.Boards.Pluto6.Reels;

/// <summary>
/// Eases a reel's drawn position toward the position the machine reports, so the strip glides
/// between snapshots instead of jumping, always the short way round the band.
/// </summary>
public sealed class Pluto6ReelSmoother
{
    /// <summary>The share of the gap closed each second.</summary>
    private const double Rate = 30;

    private double _target;
    private bool _seen;

    /// <summary>The position drawn, in steps, unwrapped.</summary>
    public double Displayed { get; private set; }

    /// <summary>Takes the position the machine reports.</summary>
    public void Observe(int position, int stepsPerTour)
    {
        if (!_seen)
        {
            _seen = true;
            Displayed = _target = position;
            return;
        }

        // The target is placed within half a tour of what is drawn, so the glide takes the short way.
        var gap = Shortest(position - Displayed, stepsPerTour);
        _target = Displayed + gap;
    }

    /// <summary>Moves the drawing on by <paramref name="elapsed"/> seconds; true when it moved.</summary>
    public bool Advance(double elapsed)
    {
        var gap = _target - Displayed;
        if (gap == 0)
        {
            return false;
        }

        var step = gap * Math.Min(1, elapsed * Rate);
        Displayed = Math.Abs(gap - step) < 0.01 ? _target : Displayed + step;
        return true;
    }

    internal static double Shortest(double gap, int tour)
    {
        if (tour <= 0)
        {
            return gap;
        }

        gap %= tour;
        return gap > tour / 2.0 ? gap - tour : gap < -tour / 2.0 ? gap + tour : gap;
    }
}

/// <summary>
/// A look along a reel by dragging it: the strip follows the pointer while held, and eases back to
/// where the machine has it when let go.
/// </summary>
public sealed class ReelPeek
{
    /// <summary>The share of the peek kept each eased frame once let go.</summary>
    private const double Keep = 0.8;

    private bool _seen;
    private bool _held;

    /// <summary>How far the peek holds the reel from its real position, in steps.</summary>
    public double Steps { get; private set; }

    /// <summary>Whether the reel is drawn away from its real position.</summary>
    public bool Displaced => Steps != 0;

    /// <summary>Takes the reel's position; a peek needs a reel to have been seen.</summary>
    public void Observe(int position, int stepsPerTour) => _seen = true;

    /// <summary>Starts a peek; false where no reel has been seen or one is already held.</summary>
    public bool Begin()
    {
        if (!_seen || _held)
        {
            return false;
        }

        _held = true;
        return true;
    }

    /// <summary>
    /// Drags the reel by <paramref name="delta"/> pointer units, <paramref name="pitch"/> of
    /// which make one stop of <paramref name="stepsPerSymbol"/> steps; the peek stays within half
    /// a tour either way.
    /// </summary>
    public void DragBy(double delta, double pitch, int stepsPerSymbol, int stepsPerTour)
    {
        if (!_held || pitch <= 0)
        {
            return;
        }

        var half = stepsPerTour / 2.0;
        Steps = Math.Clamp(Steps - delta / pitch * stepsPerSymbol, -half, half);
    }

    /// <summary>Lets the reel go.</summary>
    public void End() => _held = false;

    /// <summary>Eases a let-go peek back by a frame; true when it moved.</summary>
    public bool Decay()
    {
        if (_held || Steps == 0)
        {
            return false;
        }

        Steps = Math.Abs(Steps) < 0.05 ? 0 : Steps * Keep;
        return true;
    }
}

/// <summary>
/// The bounce a reel gives as it stops: a swing past the stop that dies away, so the strip comes
/// exactly back to rest.
/// </summary>
public sealed class ReelSettleEffect
{
    /// <summary>How fast the swing rocks, in swings a second.</summary>
    private const double Frequency = 6;

    private int? _last;
    private bool _moving;
    private double _age = double.PositiveInfinity;

    /// <summary>The swing now, as a share of a cell; 0 at rest.</summary>
    public double OffsetFraction { get; private set; }

    /// <summary>Takes the reel's position; the swing starts when a moving reel stops.</summary>
    public void Observe(int position, int stepsPerTour)
    {
        if (_last is { } last && last != position)
        {
            _moving = true;
        }
        else if (_moving && _last == position)
        {
            _moving = false;
            _age = 0;
        }

        _last = position;
    }

    /// <summary>
    /// Moves the swing on by <paramref name="elapsed"/> seconds: it starts at
    /// <paramref name="amount"/> of a cell and dies away the faster the firmer the stop.
    /// </summary>
    public void Advance(double amount, double firmness, double elapsed)
    {
        _age += elapsed;
        var envelope = amount * Math.Exp(-Math.Max(0.1, firmness) * 4 * _age);
        OffsetFraction = _moving || double.IsInfinity(_age) || envelope < 0.001
            ? 0
            : envelope * Math.Cos(2 * Math.PI * Frequency * _age);
    }
}
