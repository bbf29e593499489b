namespace Sellaren.Layout;

/// <summary>
/// How a payout chute finishes the coins it pays. Every finish but <see cref="Vault"/> piles the coins
/// on the chute's floor; <see cref="Dispense"/> is <see cref="Chute"/>.
/// </summary>
public enum PayoutChuteFinish
{
    /// <summary>The coins pile up on the floor until the heap is cleared.</summary>
    Pile,
    /// <summary>The coins fall through and fade out; nothing piles.</summary>
    Vault,
    /// <summary>The coins drop through the chute into a tray drawn below it.</summary>
    Chute,
    /// <summary>The coins pile with a plain metal look.</summary>
    Metal,
    /// <summary>The coins pile with a gold look.</summary>
    Gold,
    Dispense = Chute,
}
