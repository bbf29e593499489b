namespace Sellaren.Core.Devices.Hoppers;

/// <summary>
/// A coin hopper as a board drives it: while its motor runs it throws a coin
/// the first-coin time after starting and then one every period, each coin
/// breaking the exit beam for the beam time, until it runs dry. A coin counts
/// as paid at the moment <see cref="HopperSettings.Booking"/> says, and a
/// stumbling hopper misses runs of beats.
/// </summary>
public sealed class Hopper
{
    private readonly Random _random;
    private long _now;
    private long _nextCoinAt = long.MaxValue;
    private long _beamClearAt = long.MinValue;
    private int _stumbleBeats;
    private bool _inFlightBooked;

    /// <param name="settings">The hopper's coins and timing.</param>
    /// <param name="seed">The seed its stumbles are drawn from.</param>
    public Hopper(HopperSettings settings, int seed = 0)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Contents = settings.Float;
        _random = new Random(seed);
    }

    /// <summary>The hopper's coins and timing.</summary>
    public HopperSettings Settings { get; }

    /// <summary>How many coins it holds now.</summary>
    public int Contents { get; private set; }

    /// <summary>How many coins it has paid, as its booking counts them.</summary>
    public long CoinsPaid { get; private set; }

    /// <summary>Whether the motor is running.</summary>
    public bool MotorRunning { get; private set; }

    /// <summary>Whether a coin is breaking the exit beam.</summary>
    public bool BeamBroken => _now < _beamClearAt;

    /// <summary>Tops the hopper up by some coins, no further than its capacity.</summary>
    public void Refill(int coins) => Contents = Math.Clamp(Contents + coins, 0, Settings.Capacity);

    /// <summary>Switches the motor on or off at a CPU cycle count, running the hopper up to it first.</summary>
    public void Drive(bool motorOn, long cycles)
    {
        Advance(cycles);
        if (motorOn == MotorRunning)
        {
            return;
        }
        MotorRunning = motorOn;
        if (motorOn)
        {
            _nextCoinAt = _now + Units(Settings.FirstCoinUnits);
            return;
        }
        _nextCoinAt = long.MaxValue;
        if (BeamBroken && Settings.Booking == HopperBooking.BeamExitPlusInFlight)
        {
            // The coin in flight counts now, and not again when it clears the beam.
            CoinsPaid++;
            _inFlightBooked = true;
        }
    }

    /// <summary>Runs the hopper up to a CPU cycle count.</summary>
    public void Advance(long cycles)
    {
        while (true)
        {
            var beamEvent = _beamClearAt > _now && _beamClearAt <= cycles ? _beamClearAt : long.MaxValue;
            var coinEvent = MotorRunning && _nextCoinAt <= cycles ? _nextCoinAt : long.MaxValue;
            if (beamEvent == long.MaxValue && coinEvent == long.MaxValue)
            {
                break;
            }
            if (beamEvent <= coinEvent)
            {
                _now = beamEvent;
                if (Settings.Booking is HopperBooking.BeamExit
                    || (Settings.Booking is HopperBooking.BeamExitPlusInFlight && !_inFlightBooked))
                {
                    CoinsPaid++;
                }
                _inFlightBooked = false;
                continue;
            }

            _now = coinEvent;
            _nextCoinAt = coinEvent + Math.Max(1, Units(Settings.PeriodUnits));
            if (Contents == 0 || Stumbles())
            {
                continue;
            }
            Contents--;
            _beamClearAt = _now + Math.Max(1, Units(Settings.BeamUnits));
            if (Settings.Booking is HopperBooking.BeamEntry or HopperBooking.MotorStart)
            {
                CoinsPaid++;
            }
        }
        _now = Math.Max(_now, cycles);
    }

    private bool Stumbles()
    {
        if (_stumbleBeats > 0)
        {
            _stumbleBeats--;
            return true;
        }
        if (Settings.Stumble is { } stumble && _random.NextDouble() < stumble.StartProbability)
        {
            _stumbleBeats = _random.Next(stumble.RunMin, Math.Max(stumble.RunMin, stumble.RunMax) + 1) - 1;
            return true;
        }
        return false;
    }

    private long Units(long units) => units * Settings.QuantumCycles;
}
