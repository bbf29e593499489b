namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>One stepper reel's span: its first and last position, its step count, and its sense.</summary>
public sealed record Mpu2ReelProfile(int Start, int End, int Steps, bool Inverted = false);
