/*
 * Holds an MPU5 autoplay description as read from a profile and turns it into the core library's
 * autoplay map. ToMap converts each RAM cell and coin entry and fills an absent Other list with an
 * empty array. The hopper coin values come from the caller, not from the profile.
 */
using Sellaren.Core.Boards.Mpu5;

namespace Sellaren.Layout.Boards.Mpu5;

public sealed record Mpu5AutoplayProfile
{
    public required IReadOnlyList<Mpu5RamCellProfile> Credit { get; init; }
    public required IReadOnlyList<Mpu5RamCellProfile> Bank { get; init; }
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public IReadOnlyList<int>? Other { get; init; }
    public int? Collect { get; init; }
    public required IReadOnlyList<Mpu5CoinProfile> Coins { get; init; }
    public required int PriceOfPlay { get; init; }

    /// <summary>
    /// With a single hopper, the second hopper value keeps its default of zero.
    /// </summary>
    public Mpu5AutoplayMap ToMap(int hopperCoinPence, int secondHopperCoinPence = 0) => new()
    {
        Credit = Credit.Select((c) => c.ToCell()).ToArray(),
        Bank = Bank.Select((c) => c.ToCell()).ToArray(),
        Start = Start,
        Holds = Holds.ToArray(),
        OtherButtons = (Other ?? Array.Empty<int>()).ToArray(),
        Collect = Collect,
        Coins = Coins.Select((c) => ((byte)c.Code, c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
        HopperCoinPence = hopperCoinPence,
        SecondHopperCoinPence = secondHopperCoinPence
    };
}
