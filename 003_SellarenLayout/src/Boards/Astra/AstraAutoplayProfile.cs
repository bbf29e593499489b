using Sellaren.Core.Boards.Astra;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// What a game's program needs of the autoplayer, in the profile.json form the rest of the layout
/// carries: each RAM cell as address/mask/count, each button as a switch number, the pence per
/// impulse of each coin and the price of a play.
/// </summary>
public sealed record AstraAutoplayProfile
{
    /// <summary>The credit cells.</summary>
    public required IReadOnlyList<AstraRamCellProfile> Credit { get; init; }

    /// <summary>The bank cells; may be absent.</summary>
    public IReadOnlyList<AstraRamCellProfile>? Bank { get; init; }

    /// <summary>The start switch.</summary>
    public required int Start { get; init; }

    /// <summary>The hold switches.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>The other button switches; may be absent.</summary>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>The collect switch; the map carries -1 where there is none.</summary>
    public int? Collect { get; init; }

    /// <summary>Pence per impulse of the coin switches, in switch order.</summary>
    public required IReadOnlyList<int> Coins { get; init; }

    /// <summary>The coin switches' masks, in the order of <see cref="Coins"/>; may be absent.</summary>
    public IReadOnlyList<int>? CoinMasks { get; init; }

    /// <summary>How long each coin's pulse is held, in milliseconds.</summary>
    public int CoinPulseMs { get; init; } = 100;

    /// <summary>The pence each hopper coin is worth; may be absent.</summary>
    public IReadOnlyList<int>? HopperCoins { get; init; }

    /// <summary>What a play costs, in pence.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The autoplayer's map for this board.</summary>
    public AstraAutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(c => c.ToCell()).ToArray(),
        Bank = (Bank ?? []).Select(c => c.ToCell()).ToArray(),
        Start = Start,
        Holds = Holds.ToArray(),
        OtherButtons = (Other ?? []).ToArray(),
        Collect = Collect ?? -1,
        CoinsPence = Coins.ToArray(),
        CoinMasks = (CoinMasks ?? []).ToArray(),
        CoinPulseCycles = 16_777_216L * CoinPulseMs / 1000,
        HopperCoinPence = (HopperCoins ?? []).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
    };
}
