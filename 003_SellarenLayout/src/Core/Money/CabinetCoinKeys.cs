using Sellaren.Layout;
using Sellaren.Layout.Import;

namespace Sellaren.Core.Money;

/// <summary>The coins a cabinet takes that its layout gives no key to, each with the standard key it can have.</summary>
public static class CabinetCoinKeys
{
    /// <summary>
    /// Each coin the cabinet takes, once, that no placed button inserts by a
    /// key, paired with its standard coin key - unless that key is already
    /// placed on a button or <paramref name="taken"/> says it is bound.
    /// </summary>
    public static IEnumerable<(CoinDenomination Coin, KeyChord Chord)> Unkeyed(
        IReadOnlyList<CoinDenomination> coins, IEnumerable<ButtonElement> placed, Func<(int Key, int Modifiers), bool> taken)
    {
        ArgumentNullException.ThrowIfNull(coins);
        ArgumentNullException.ThrowIfNull(placed);
        ArgumentNullException.ThrowIfNull(taken);
        var buttons = placed.ToArray();
        var keyed = buttons.Where(b => b.Key is not null && b.Coin is not null).Select(b => b.Coin!.Value).ToHashSet();
        var placedChords = buttons.Where(b => b.Key is not null).Select(b => (b.Key!.Key, b.Key.Modifiers)).ToHashSet();
        foreach (var coin in coins.Distinct())
        {
            if (keyed.Contains(coin))
            {
                continue;
            }
            var chord = StandardCoinKeys.Chord(coin);
            if (placedChords.Contains((chord.Key, chord.Modifiers)) || taken((chord.Key, chord.Modifiers)))
            {
                continue;
            }
            yield return (coin, chord);
        }
    }
}
