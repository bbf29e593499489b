namespace Sellaren.Core.Devices.SegmentDisplays;

/// <summary>A segment display: how many digits it shows.</summary>
public sealed record SegmentDisplaySettings(int Digits);
