using Sellaren.Core.Money;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// A coin mech's loom: the switch line each coin it accepts closes. A coin with no line is one the
/// mech does not take.
/// </summary>
public sealed record CoinLoom
{
    public CoinLine? TwoPence { get; init; }
    public CoinLine? FivePence { get; init; }
    public CoinLine? TenPence { get; init; }
    public CoinLine? TwentyPence { get; init; }
    public CoinLine? FiftyPence { get; init; }
    public CoinLine? OnePound { get; init; }
    public CoinLine? TwoPounds { get; init; }
    /// <summary>The 20p token's line.</summary>
    public CoinLine? TwentyPenceToken { get; init; }
    /// <summary>The 50p token's line.</summary>
    public CoinLine? FiftyPenceToken { get; init; }
    /// <summary>The £1 token's line.</summary>
    public CoinLine? OnePoundToken { get; init; }

    /// <summary>The line a sterling coin closes, or null when the loom does not take it.</summary>
    public CoinLine? For(CoinDenomination coin) => CoinDenominations.Pence(coin) switch
    {
        _ when CoinDenominations.IsToken(coin) || CoinDenominations.IsForeign(coin) => null,
        2 => TwoPence,
        5 => FivePence,
        10 => TenPence,
        20 => TwentyPence,
        50 => FiftyPence,
        100 => OnePound,
        200 => TwoPounds,
        _ => null,
    };

    /// <summary>Whether the loom takes <paramref name="coin"/>, so its accept light comes on for it.</summary>
    public bool LightOn(CoinDenomination coin) => For(coin) is not null;

    /// <summary>Every line the loom wires, with the pence each is worth (tokens at their face value).</summary>
    public IEnumerable<(CoinLine Line, int Pence)> Lines()
    {
        (CoinLine? Line, int Pence)[] all =
        [
            (TwoPence, 2), (FivePence, 5), (TenPence, 10), (TwentyPence, 20), (FiftyPence, 50),
            (OnePound, 100), (TwoPounds, 200), (TwentyPenceToken, 20), (FiftyPenceToken, 50), (OnePoundToken, 100),
        ];
        foreach (var (line, pence) in all)
            if (line is not null) yield return (line, pence);
    }
}
