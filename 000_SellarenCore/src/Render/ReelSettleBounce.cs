namespace Sellaren.Core.Render;

/// <summary>
/// The little rock a reel shows when it stops dead: the band runs on past
/// its stop and swings back, dying away in a fraction of a second. Fed the
/// reel's position and speed each frame, it gives the position to draw.
/// </summary>
public sealed class ReelSettleBounce
{
    /// <summary>Below this speed, in steps a second, a reel counts as stopped.</summary>
    private const double StoppedSpeed = 1.0;

    /// <summary>The furthest a band runs on, in steps, at full amount.</summary>
    private const double MaxOvershootSteps = 1.5;

    /// <summary>Steps of overshoot per step a second of speed at the stop.</summary>
    private const double OvershootPerSpeed = 0.01;

    /// <summary>How fast the band swings, in radians a second, and how fast the swing dies.</summary>
    private const double Angular = 2 * Math.PI * 6;
    private const double DecayPerSecond = 9;

    private double _lastSpeed;
    private double _amplitude;
    private double _direction;
    private double _elapsed = double.PositiveInfinity;

    /// <summary>
    /// The position to draw: <paramref name="position"/> itself while the reel
    /// turns, and rocking about it for a moment after it stops.
    /// </summary>
    /// <param name="position">The reel's position, in steps.</param>
    /// <param name="velocityStepsPerSec">Its speed now, signed.</param>
    /// <param name="amount">How much it rocks, 0 to 1.</param>
    /// <param name="deltaSeconds">Time since the last frame.</param>
    public double Apply(double position, double velocityStepsPerSec, double amount, double deltaSeconds)
    {
        var speed = Math.Abs(velocityStepsPerSec);
        if (speed >= StoppedSpeed)
        {
            _lastSpeed = speed;
            _direction = Math.Sign(velocityStepsPerSec);
            _elapsed = double.PositiveInfinity;
            return position;
        }

        if (_lastSpeed > 0)
        {
            // Just stopped: the swing starts from how fast it was going.
            _amplitude = Math.Min(MaxOvershootSteps, _lastSpeed * OvershootPerSpeed) * Math.Clamp(amount, 0, 1);
            _elapsed = 0;
            _lastSpeed = 0;
        }
        else
        {
            _elapsed += deltaSeconds;
        }

        var envelope = _amplitude * Math.Exp(-DecayPerSecond * _elapsed);
        if (double.IsInfinity(_elapsed) || envelope < 0.01)
        {
            return position;
        }
        return position + _direction * envelope * Math.Sin(Angular * _elapsed + Math.PI / 2) * (1 - Math.Exp(-40 * _elapsed));
    }

    /// <summary>Forgets any swing under way.</summary>
    public void Reset()
    {
        _lastSpeed = 0;
        _amplitude = 0;
        _elapsed = double.PositiveInfinity;
    }
}
