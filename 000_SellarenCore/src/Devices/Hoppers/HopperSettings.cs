namespace Sellaren.Core.Devices.Hoppers;

/// <summary>A hopper's coins and timing, in device units (see <c>DeviceTiming</c>).</summary>
/// <param name="PencePerCoin">The value of each coin it pays.</param>
/// <param name="Capacity">How many coins it holds.</param>
/// <param name="Float">How many coins it holds at power-on.</param>
/// <param name="FirstCoinUnits">From motor on to the first coin.</param>
/// <param name="PeriodUnits">From one coin to the next.</param>
/// <param name="BeamUnits">How long a coin breaks the exit beam.</param>
/// <param name="QuantumCycles">The CPU cycles in one unit.</param>
/// <param name="Booking">When a coin counts as paid.</param>
/// <param name="Stumble">Its stumbles, or null for none.</param>
public sealed record HopperSettings(
    int PencePerCoin,
    int Capacity,
    int Float,
    long FirstCoinUnits,
    long PeriodUnits,
    long BeamUnits,
    long QuantumCycles,
    HopperBooking Booking,
    StumbleSettings? Stumble);
