namespace Sellaren.Core.Devices.Meters;

/// <summary>A bank of electromechanical meters: how many, and the shortest pulse (in CPU cycles) one counts.</summary>
public sealed record MeterBankSettings(int Count, long MinimumPulseCycles);
