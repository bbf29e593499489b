namespace Sellaren.Cabinet;

/// <summary>
/// One reading of the two little meters: how much the machine has taken,
/// how much it has paid back, and the game percentage when there is one.
/// </summary>
public readonly record struct StakeReading(
    long StakedPence,
    long WonPence,
    int? GamePercent);
