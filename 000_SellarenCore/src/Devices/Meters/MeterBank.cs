namespace Sellaren.Core.Devices.Meters;

/// <summary>
/// A bank of electromechanical meters: each meter steps once for every pulse
/// the board drives it with that lasts at least the minimum pulse time.
/// </summary>
public sealed class MeterBank
{
    private readonly long[] _steps;
    private readonly long[] _onSince;

    public MeterBank(MeterBankSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _steps = new long[settings.Count];
        _onSince = Enumerable.Repeat(-1L, settings.Count).ToArray();
    }

    /// <summary>How many meters there are, and the shortest pulse one counts.</summary>
    public MeterBankSettings Settings { get; }

    /// <summary>Each meter's reading, in steps.</summary>
    public IReadOnlyList<long> Steps => _steps;

    /// <summary>Drives a meter's coil on or off at a CPU cycle count; a long enough pulse steps it when it ends.</summary>
    public void Drive(int meter, bool on, long cycles)
    {
        if (on)
        {
            if (_onSince[meter] < 0)
            {
                _onSince[meter] = cycles;
            }
            return;
        }
        if (_onSince[meter] >= 0 && cycles - _onSince[meter] >= Settings.MinimumPulseCycles)
        {
            _steps[meter]++;
        }
        _onSince[meter] = -1;
    }

    /// <summary>Sets every reading back to zero.</summary>
    public void Clear() => Restore([]);

    /// <summary>Sets the readings back to saved ones; meters the saved list lacks read zero.</summary>
    public void Restore(IReadOnlyList<long> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        for (var meter = 0; meter < _steps.Length; meter++)
        {
            _steps[meter] = meter < steps.Count ? steps[meter] : 0;
            _onSince[meter] = -1;
        }
    }
}
