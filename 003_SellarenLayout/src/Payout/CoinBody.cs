namespace Sellaren.Layout.Payout;

/// <summary>
/// One coin in the payout scene: a position and a radius in stage pixels, plus the
/// bookkeeping the simulation needs - a velocity, a facing angle with its spin rate, and
/// where it stood at the end of the last step, so the renderer can draw it where a 1/60s
/// render tick caught it instead of where the ticker left it.
/// </summary>
public sealed class CoinBody
{
    /// <summary>
    /// Draw opacity, 0 to 1, eased up from 0 during the coin's fade-in before the ticker
    /// accelerates it away. 1 means fully visible; set only by
    /// <see cref="PayoutScene.Step"/>.
    /// </summary>
    public double Alpha { get; internal set; } = 1;

    /// <summary>
    /// Only this assembly creates coins; radius, kind and face are fixed here and never change
    /// afterwards.
    /// </summary>
    internal CoinBody(
        double x,
        double y,
        double velocityX,
        double velocityY,
        double radius,
        int kind,
        int face,
        double angle,
        double spin)
    {
        X = x;
        Y = y;
        // The previous position starts at the spawn point, so the first in-between draw does not
        // slide the coin in from elsewhere.
        PreviousX = x;
        PreviousY = y;
        VelocityX = velocityX;
        VelocityY = velocityY;
        Radius = radius;
        Kind = kind;
        Face = face;
        Angle = angle;
        Spin = spin;
    }

    /// <summary>X of the coin's center, in stage pixels.</summary>
    public double X { get; internal set; }

    /// <summary>Y of the coin's center, in stage pixels.</summary>
    public double Y { get; internal set; }

    internal double VelocityX { get; set; }

    internal double VelocityY { get; set; }

    /// <summary>The drawn radius, in stage pixels.</summary>
    public double Radius { get; }

    /// <summary>
    /// Which coin the picture is: 0 is the slot's tap, 1 its hold. The renderer draws each
    /// kind's artwork and ring; the slot's real colors are deliberately not copied (the
    /// coins only nudge hue, see <c>PayoutScene.CoinKinds</c>).
    /// </summary>
    public int Kind { get; }

    /// <summary>Which artwork the renderer draws for this coin, within its kind's pool.</summary>
    public int Face { get; }

    /// <summary>The facing angle, in radians from straight up, turning clockwise.</summary>
    public double Angle { get; internal set; }

    internal double Spin { get; set; }

    /// <summary>
    /// Together with X and Y, this brackets where a render tick that falls between two steps draws
    /// the coin.
    /// </summary>
    internal double PreviousX { get; set; }

    internal double PreviousY { get; set; }

    /// <summary>Whether the coin is at rest; a settled coin never moves again.</summary>
    public bool Settled { get; internal set; }

    internal int CalmSteps { get; set; }
}
