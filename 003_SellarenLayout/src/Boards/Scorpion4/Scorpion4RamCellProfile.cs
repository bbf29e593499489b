using Sellaren.Core.Boards.Scorpion4;
namespace Sellaren.Layout.Boards.Scorpion4;
/// <summary>One money cell at an offset in the game RAM: its width in bytes and the pence it counts in.</summary>
public sealed record Scorpion4RamCellProfile(int Offset, int Bytes = 2, int Pence = 1)
{
    /// <summary>
    /// Copies offset, width and pence across as they stand; no range is checked here.
    /// </summary>
    public Scorpion4RamCell ToCell() => new(Offset, Bytes, Pence);
}
