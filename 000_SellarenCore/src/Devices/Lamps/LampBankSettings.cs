namespace Sellaren.Core.Devices.Lamps;

/// <summary>A lamp bank: how many lamps, and how each one's brightness is taken.</summary>
public sealed record LampBankSettings(int Count, LampIntegration Integration = LampIntegration.Latched);
