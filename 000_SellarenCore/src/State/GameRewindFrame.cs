namespace Sellaren.Core.State;

/// <summary>
/// One game the rewind ring can step back to: its number, how it came out,
/// what it won (in ten-pence units) and the machine's state as the game began.
/// </summary>
public sealed record GameRewindFrame(int GameNumber, string? Outcome, long WinTenP, byte[] State);
