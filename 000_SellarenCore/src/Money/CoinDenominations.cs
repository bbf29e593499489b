using System.Globalization;

namespace Sellaren.Core.Money;

/// <summary>What each <see cref="CoinDenomination"/> is worth and how it is named.</summary>
public static class CoinDenominations
{
    /// <summary>
    /// The coin's value in its own currency's smallest unit: pence for
    /// sterling and tokens, cents for guilders, pfennigs for marks.
    /// </summary>
    public static int Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.P150 => 150,
        CoinDenomination.P200 => 200,
        CoinDenomination.Guilder1 or CoinDenomination.Mark1 => 100,
        CoinDenomination.Mark2 => 200,
        CoinDenomination.Guilder2_50 => 250,
        CoinDenomination.Guilder5 or CoinDenomination.Mark5 => 500,
        _ => (int)coin,
    };

    /// <summary>Whether the coin is a token, worth its value only in the machine that takes it.</summary>
    public static bool IsToken(CoinDenomination coin) => coin is CoinDenomination.P150 or CoinDenomination.P200;

    /// <summary>Whether the coin is of a currency other than sterling.</summary>
    public static bool IsForeign(CoinDenomination coin) => Currency(coin) != MoneyCurrency.GBP;

    /// <summary>The currency the coin is worth its <see cref="Pence"/> in; tokens count as sterling.</summary>
    public static MoneyCurrency Currency(CoinDenomination coin) => coin switch
    {
        CoinDenomination.Guilder1 or CoinDenomination.Guilder2_50 or CoinDenomination.Guilder5 => MoneyCurrency.NLG,
        CoinDenomination.Mark1 or CoinDenomination.Mark2 or CoinDenomination.Mark5 => MoneyCurrency.DEM,
        _ => MoneyCurrency.GBP,
    };

    /// <summary>The coin as a player reads it: "10p", "£1", "£1.50 token", "ƒ2.50", "DM2".</summary>
    public static string Label(CoinDenomination coin)
    {
        var pence = Pence(coin);
        var currency = Currency(coin);
        if (currency == MoneyCurrency.GBP && pence < 100)
        {
            return pence.ToString(CultureInfo.InvariantCulture) + "p";
        }

        var units = pence / 100m;
        var text = MoneyText.Symbol(currency) + units.ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
        return IsToken(coin) ? text + " token" : text;
    }
}
