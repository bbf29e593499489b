using Sellaren.Core.Boards;

namespace Sellaren.Cabinet;

/// <summary>
/// A cabinet as a port booted it: the board, whether it resumed from a battery image (the saved
/// one or the set's own), and what to tell the player about a battery that could not be used.
/// </summary>
/// <param name="Board">The powered board.</param>
/// <param name="Restored">The board started from a battery image rather than cleared RAM.</param>
/// <param name="BatteryNotice">Why a saved battery was refused; <see langword="null"/> when none was.</param>
public sealed record CabinetBoot(IBoard Board, bool Restored, string? BatteryNotice);
