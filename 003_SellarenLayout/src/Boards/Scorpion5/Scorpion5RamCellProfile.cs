using Sellaren.Core.Boards.Scorpion5;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>One structural RAM cell as it is recorded in a profile's engineering JSON.</summary>
public sealed record Scorpion5RamCellProfile(uint Address, int Bytes)
{
    /// <summary>
    /// The address and byte count are copied unchanged into the core cell.
    /// </summary>
    public Scorpion5RamCell ToCell() => new(Address, Bytes);
}
