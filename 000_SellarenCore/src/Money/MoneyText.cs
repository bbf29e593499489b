using System.Globalization;

namespace Sellaren.Core.Money;

/// <summary>Money amounts as the cabinet's readouts print them.</summary>
public static class MoneyText
{
    /// <summary>
    /// An amount in the currency's smallest unit as "£12.50" (or "ƒ", "DM"),
    /// with a leading minus for a loss. A zero amount is empty text when
    /// <paramref name="silenceZero"/> is set.
    /// </summary>
    public static string Amount(long pence, MoneyCurrency currency, bool silenceZero, IFormatProvider? provider = null)
    {
        if (pence == 0 && silenceZero)
        {
            return string.Empty;
        }

        var magnitude = Math.Abs((decimal)pence) / 100m;
        var text = Symbol(currency) + magnitude.ToString("N2", provider ?? CultureInfo.InvariantCulture);
        return pence < 0 ? "-" + text : text;
    }

    /// <summary>
    /// The currency a set of coins is worth: the first foreign coin's, or
    /// sterling when every coin is sterling (or none is named).
    /// </summary>
    public static MoneyCurrency CurrencyOf(IEnumerable<CoinDenomination?> coins)
    {
        ArgumentNullException.ThrowIfNull(coins);
        foreach (var coin in coins)
        {
            if (coin is { } c && CoinDenominations.IsForeign(c))
            {
                return CoinDenominations.Currency(c);
            }
        }
        return MoneyCurrency.GBP;
    }

    /// <summary>The sign printed before an amount of the currency.</summary>
    public static string Symbol(MoneyCurrency currency) => currency switch
    {
        MoneyCurrency.NLG => "ƒ",
        MoneyCurrency.DEM => "DM",
        _ => "£",
    };
}
