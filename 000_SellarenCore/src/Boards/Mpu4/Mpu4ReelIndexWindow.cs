namespace Sellaren.Core.Boards.Mpu4;

/// <summary>The steps at which one reel's index opto is entered and left.</summary>
public sealed record Mpu4ReelIndexWindow(int Reel, int Enter, int Leave);
