namespace Sellaren.Core.Punters;

/// <summary>One machine on the floor as the floor's window shows it.</summary>
/// <param name="Name">The machine's seat name.</param>
/// <param name="InPlay">Whether a punter is playing it now.</param>
/// <param name="LifetimeSpins">Games played on it since the floor opened, the current session's included.</param>
/// <param name="CoinsIn">Coins put into it since the floor opened, the current session's included.</param>
/// <param name="Withdrawn">Whether it has been taken off the floor to be played by hand.</param>
/// <param name="InUse">Whether the cabinet holds its battery, so the floor leaves it alone.</param>
/// <param name="NotSeatedReason">Why it cannot be played, or null.</param>
public sealed record MachineStatus(
    string Name, bool InPlay, long LifetimeSpins, long CoinsIn, bool Withdrawn, bool InUse, string? NotSeatedReason);
