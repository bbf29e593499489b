namespace Sellaren.Core.Devices.Switches;

/// <summary>One panel switch: its name, how it behaves, the matrix column and bit it reads on, and whether it reads high at rest.</summary>
public sealed record SwitchDefinition(string Name, SwitchKind Kind, int Column, int Bit, bool IdleHigh);
