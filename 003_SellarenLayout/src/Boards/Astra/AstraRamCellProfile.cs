namespace Sellaren.Layout.Boards.Astra;

using Sellaren.Core.Boards.Astra;

/// <summary>One cell from a profile's <c>ram-cells</c>.</summary>
public sealed record AstraRamCellProfile(int Offset, int Bytes, int Pence)
{
    /// <summary>
    /// Carries offset, byte count and pence across to the core cell unchanged and in the same
    /// order.
    /// </summary>
    public AstraRamCell ToCell() => new(Offset, Bytes, Pence);
}
