namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>A security meter: its label and the value it holds.</summary>
public sealed record Mpu5SecMeterProfile(string Label, uint Value);
