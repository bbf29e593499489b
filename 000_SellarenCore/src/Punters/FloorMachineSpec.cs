using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.Core.Punters;

/// <summary>What an Electrocoin floor seat's machine is built from: its ROMs, profile and DIP byte.</summary>
public sealed record FloorMachineSpec
{
    public required string Name { get; init; }
    public required byte[] Rom { get; init; }
    /// <summary>The page B ROM, where the game has one.</summary>
    public byte[]? RomPageB { get; init; }
    public required RomProfile Profile { get; init; }
    public byte DipByte { get; init; }
}
