/*
 * Carries the autoplay settings as a profile stores them, as raw cell records and input numbers,
 * and converts them through ToMap into the Core autoplay map that sessions use.
 */
using System.Linq;
using Sellaren.Core.Boards.Scorpion2;
namespace Sellaren.Layout.Boards.Scorpion2;
/// <summary>The autoplay map as a profile carries it: the credit and bank cells, the switches a session
/// presses, the coins and the price of play.</summary>
public sealed record Scorpion2AutoplayProfile
{
    public required IReadOnlyList<Scorpion2RamCellProfile> Credit { get; init; }
    public required IReadOnlyList<Scorpion2RamCellProfile> Bank { get; init; }
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public IReadOnlyList<int>? Other { get; init; }
    public int? Collect { get; init; }
    public required IReadOnlyList<int> Coins { get; init; }
    public int PriceOfPlay { get; init; }
    public int? PriceAddress { get; init; }

    /// <summary>
    /// Builds fresh arrays on each call: every cell goes through ToCell, every input number through
    /// Scorpion2Switch.FromInput, and Coins is copied. A null Other gives no extra buttons, a null
    /// Collect leaves no collect switch, and a null PriceAddress becomes -1.
    /// </summary>
    public Scorpion2AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(c => c.ToCell()).ToArray(),
        Bank = Bank.Select(c => c.ToCell()).ToArray(),
        Start = Scorpion2Switch.FromInput(Start),
        Holds = Holds.Select(Scorpion2Switch.FromInput).ToArray(),
        OtherButtons = (Other ?? System.Array.Empty<int>()).Select(Scorpion2Switch.FromInput).ToArray(),
        Collect = Collect is int i ? Scorpion2Switch.FromInput(i) : null,
        CoinsPence = Coins.ToArray(),
        PriceOfPlayPence = PriceOfPlay,
        PriceAddress = PriceAddress ?? -1,
    };
}
