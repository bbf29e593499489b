namespace Sellaren.Core.Devices.Fitment;

/// <summary>
/// The clock a board's devices count time in: device settings hold their
/// times in units of <see cref="QuantumCycles"/> CPU cycles at
/// <see cref="ClockHz"/>, and are written out in milliseconds.
/// </summary>
public sealed record DeviceTiming(long ClockHz, long QuantumCycles)
{
    /// <summary>A time in milliseconds as whole units, rounded to the nearest.</summary>
    public long Units(double milliseconds)
        => (long)Math.Round(milliseconds * ClockHz / 1000.0 / QuantumCycles, MidpointRounding.AwayFromZero);

    /// <summary>A time in units as milliseconds.</summary>
    public double Milliseconds(long units) => units * (double)QuantumCycles * 1000.0 / ClockHz;
}
