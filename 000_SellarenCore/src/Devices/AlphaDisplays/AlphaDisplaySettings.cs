namespace Sellaren.Core.Devices.AlphaDisplays;

/// <summary>An alphanumeric display: how many character cells it shows.</summary>
public sealed record AlphaDisplaySettings(int Cells);
