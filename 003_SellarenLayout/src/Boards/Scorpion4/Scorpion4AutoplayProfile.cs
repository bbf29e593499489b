using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Scorpion4;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// Which disc features automatic gameplay drives through the IRQ sense counters, which nothing else writes.
/// Leaving a switch <b>off</b> is completely disc-safe: the Gamble Drive sense (<c>0xA00081</c>) outranks Auto
/// at the GU3 dispatcher, and the cash-out gate at <c>0x0A6D1E</c> stops Auto terminating a press whose credit
/// is still alive.
/// </summary>
public sealed record Scorpion4AutoplayProfile
{
    /// <summary>
    /// The credit cells <b>automatic gameplay</b> compares before it <b>stakes</b>.
    /// </summary>
    public required IReadOnlyList<Scorpion4RamCellProfile> Credit { get; init; }

    /// <summary>The other two packed bank cells triggered play also tests for affordability.</summary>
    public IReadOnlyList<Scorpion4RamCellProfile>? Bank { get; init; }

    /// <summary>The hopper button code that STARTS the round.</summary>
    public required int Start { get; init; }

    /// <summary>The reel-stop button codes, pressed in this order; each engages the reel the round has asked for next.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>
    /// Any other hopper button codes Auto must answer.
    /// </summary>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>
    /// The hopper button code that COLLECTS, or null for none (passed on as -1). Leave it unset unless you want
    /// the cabinet to collect won credit for itself.
    /// </summary>
    public int? Collect { get; init; }

    /// <summary>Coin payout in pence, largest denomination first, idle hopper only; empty coins nothing.</summary>
    public required IReadOnlyList<int> Coins { get; init; }

    /// <summary>
    /// How long each coin sense stays high, in MILLISECONDS. 100ms (the default) makes a coin a 1.67M-
    /// cycle edge; too fast and the hopper's optic misses it. Converted to cycles at the board's 16.67 MHz.
    /// </summary>
    public int CoinPulseMs { get; init; } = 100;

    /// <summary>Coin pays in pence on the other switches' 10p path. Empty suppresses those levels.</summary>
    public IReadOnlyList<int>? HopperCoins { get; init; }

    /// <summary>Price of play in pence. A 10p stake machine must use 10.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>
    /// How much one stake reduces <see cref="Credit"/>: the GIU writes the cell in decade penny steps, so a
    /// 20p stake is a decade of <b>2</b>.
    /// </summary>
    public Scorpion4RamCellProfile? Stake { get; init; }

    /// <summary>The core autoplay map.</summary>
    public Sellaren.Core.Boards.Scorpion4.Scorpion4AutoplayMap ToMap() =>
        new()
        {
            Credit = Credit.Select(c => c.ToCell()).ToArray(),
            Bank = (Bank ?? Array.Empty<Scorpion4RamCellProfile>()).Select(c => c.ToCell()).ToArray(),
            Start = Start,
            Holds = Holds.ToArray(),
            OtherButtons = (Other ?? Array.Empty<int>()).ToArray(),
            Collect = Collect ?? -1,
            CoinsPence = Coins.ToArray(),
            CoinPulseCycles = 16_670_000L * CoinPulseMs / 1000,
            HopperCoinPence = (HopperCoins ?? Array.Empty<int>()).ToArray(),
            PriceOfPlayPence = PriceOfPlay,
            Stake = Stake?.ToCell(),
        };
}
