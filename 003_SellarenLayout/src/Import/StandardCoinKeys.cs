using Sellaren.Core.Money;

namespace Sellaren.Layout.Import;

/// <summary>
/// The keys a layout's coin buttons are pressed by: the six standard coins on the digit row, 5p on
/// <c>5</c> through £2 on <c>0</c>. Any other coin shares the key of the standard coin nearest its value.
/// </summary>
public static class StandardCoinKeys
{
    /// <summary>The standard coins, in the order of their keys.</summary>
    private static readonly (CoinDenomination Coin, int Key)[] Keys =
    [
        (CoinDenomination.FivePence, '5'),
        (CoinDenomination.TenPence, '6'),
        (CoinDenomination.TwentyPence, '7'),
        (CoinDenomination.FiftyPence, '8'),
        (CoinDenomination.Pound, '9'),
        (CoinDenomination.TwoPounds, '0'),
    ];

    /// <summary>The key a coin is inserted with.</summary>
    public static int For(CoinDenomination coin)
    {
        int pence = CoinDenominations.Pence(coin);
        return Keys.MinBy(k => Math.Abs(CoinDenominations.Pence(k.Coin) - pence)).Key;
    }

    /// <summary>The chord a coin is inserted with: its key, unmodified.</summary>
    public static KeyChord Chord(CoinDenomination coin) => new(For(coin));

    /// <summary>The standard coin an unmodified key inserts, or null for a key that inserts none.</summary>
    public static CoinDenomination? CoinOn(int key) =>
        Keys.FirstOrDefault(k => k.Key == key) is { Key: > 0 } match ? match.Coin : null;

    /// <summary>
    /// Hands out coin chords around the keys already in use: a coin gets its standard chord while that
    /// key is free, and the key is then taken; a coin whose key is taken, or no coin, gets none.
    /// </summary>
    public static Func<CoinDenomination?, KeyChord?> Allocator(ISet<int> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);
        return coin => coin is { } c && taken.Add(For(c)) ? Chord(c) : null;
    }

    /// <summary>
    /// The elements with their coin keys settled: a coin the game feeds itself (<paramref name="takenCoins"/>)
    /// is no longer keyed, and every other unkeyed coin button takes its standard chord where no element
    /// holds that chord yet. Elements that change are replaced in a copy of the array.
    /// </summary>
    public static LayoutElement[] Settle(LayoutElement[] elements, IReadOnlyList<CoinDenomination>? takenCoins)
    {
        ArgumentNullException.ThrowIfNull(elements);
        var settled = elements.ToArray();
        var used = new HashSet<(int, int)>(settled.OfType<ButtonElement>()
            .Where(b => b.Key is not null && !(b.Coin is { } coin && takenCoins?.Contains(coin) == true))
            .Select(b => (b.Key!.Key, b.Key.Modifiers)));
        for (int i = 0; i < settled.Length; i++)
        {
            if (settled[i] is not ButtonElement { Coin: { } coin } button)
            {
                continue;
            }

            if (takenCoins?.Contains(coin) == true)
            {
                settled[i] = button with { Key = null };
            }
            else if (button.Key is null && Chord(coin) is var chord && used.Add((chord.Key, chord.Modifiers)))
            {
                settled[i] = button with { Key = chord };
            }
        }

        return settled;
    }
}
