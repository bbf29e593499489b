namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>What a flash image says it is.</summary>
public sealed record Mpu6Identity(string? Name, string? ModelNumber, string? MachineId);
