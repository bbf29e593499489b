namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Gives the drawn reels weight: each follows its position on a damped spring, so a band that
/// stops hard eases in over a fraction of a stop, and reports the speed it is drawn at. The
/// landing firmness sets the spring; a board whose reels land firmly draws them exactly.
/// </summary>
internal sealed class ReelInertia
{
    /// <summary>The spring's rate, in radians a second, at no firmness and at full firmness.</summary>
    private const double SoftestRate = 12;
    private const double FirmestRate = 60;

    /// <summary>A move of more than this many stops in one frame is a wrap or a jump: the reel is put there.</summary>
    private const int JumpStops = 4;

    private double[] _drawn = [];
    private double[] _velocity = [];
    private double[] _target = [];
    private long _lastWallUs;
    private bool _started;
    private int _stepsPerSymbol = 1;
    private bool _landFirmly;
    private double _firmness = 0.85;

    /// <summary>Sets the steps in one stop, and whether the board's reels always land firmly.</summary>
    public void ConfigureForSymbolPitch(int stepsPerSymbol, bool landFirmly)
    {
        _stepsPerSymbol = Math.Max(1, stepsPerSymbol);
        _landFirmly = landFirmly;
        Reset();
    }

    /// <summary>Sets the landing firmness, 0 to 100 percent.</summary>
    public void SetLandingFirmness(int percent) => _firmness = Math.Clamp(percent, 0, 100) / 100.0;

    /// <summary>Forgets every reel's motion, so the next frame draws the reels where they are.</summary>
    public void Reset()
    {
        _started = false;
        Array.Clear(_velocity);
    }

    /// <summary>The speed reel <paramref name="reel"/> is drawn at, in steps a second.</summary>
    public double GetVelocity(int reel) => reel >= 0 && reel < _velocity.Length ? _velocity[reel] : 0;

    /// <summary>Moves each drawn reel toward <paramref name="positions"/> and writes the drawn positions back.</summary>
    public void Apply(long wallUs, double[] positions)
    {
        if (_drawn.Length != positions.Length)
        {
            _drawn = new double[positions.Length];
            _velocity = new double[positions.Length];
            _target = new double[positions.Length];
            _started = false;
        }
        var dt = _started ? Math.Clamp((wallUs - _lastWallUs) / 1_000_000d, 0, 0.1) : 0;
        _lastWallUs = wallUs;
        var firm = _landFirmly || _firmness >= 1;
        var rate = SoftestRate + (FirmestRate - SoftestRate) * _firmness;
        for (var i = 0; i < positions.Length; i++)
        {
            var target = positions[i];
            var jumped = Math.Abs(target - _target[i]) > JumpStops * _stepsPerSymbol;
            var targetSpeed = dt > 0 && !jumped ? (target - _target[i]) / dt : 0;
            _target[i] = target;
            if (!_started || jumped || dt <= 0 || firm)
            {
                _drawn[i] = target;
                _velocity[i] = targetSpeed;
                continue;
            }
            // A critically damped spring toward the target, held within half a stop of it.
            var offset = _drawn[i] - target;
            var relative = _velocity[i] - targetSpeed;
            var accel = -rate * rate * offset - 2 * rate * relative;
            relative += accel * dt;
            offset += relative * dt;
            var half = _stepsPerSymbol / 2.0;
            offset = Math.Clamp(offset, -half, half);
            _drawn[i] = target + offset;
            _velocity[i] = targetSpeed + relative;
            positions[i] = _drawn[i];
        }
        _started = true;
    }
}
