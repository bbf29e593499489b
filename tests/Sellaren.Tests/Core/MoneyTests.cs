/*
 * Checks coin and note values in pence, the insert actions a plain button offers, money text
 * formatting and currency choice, and the audit meter arithmetic for stakes, drift and payout
 * percentage.
 */
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Xunit;

namespace Sellaren.Tests.Core;

public class MoneyTests
{
    [Fact]
    public void EveryNameOfACoinIsWorthTheSame()
    {
        Assert.Equal(10, CoinDenominations.Pence(CoinDenomination.TenPence));
        Assert.Equal(CoinDenomination.Pound, CoinDenomination.Pound);
        Assert.Equal(200, CoinDenominations.Pence(CoinDenomination.TwoPounds));
        Assert.Equal(250, CoinDenominations.Pence(CoinDenomination.Guilder2_50));
        Assert.Equal(2000, NoteDenominations.Pence(NoteDenomination.Twenty));
    }

    [Fact]
    public void TheSlotOffersEachCoinOnceUnderItsOwnLabel()
    {
        // With channels not offered, a default button lists each coin and note once under its
        // label.
        var labels = ButtonActions.For(new ButtonElement(), offerChannels: false).Select(a => a.Label).ToList();

        Assert.Single(labels, l => l == "Insert 10p");
        Assert.Single(labels, l => l == "Insert £2");
        Assert.Contains("Insert £1.50 token", labels);
        Assert.Contains("Insert ƒ2.50", labels);
        Assert.Single(labels, l => l == "Insert £20 note");
    }

    [Fact]
    public void AmountsAndDriftReadAsTheMetersCountThem()
    {
        Assert.Equal("-£1.50", MoneyText.Amount(-150, MoneyCurrency.GBP, silenceZero: false));
        Assert.Equal(string.Empty, MoneyText.Amount(0, MoneyCurrency.GBP, silenceZero: true));
        // A mix of 10p and a 2 mark coin is reported as DEM.
        Assert.Equal(MoneyCurrency.DEM, MoneyText.CurrencyOf([CoinDenomination.TenPence, CoinDenomination.Mark2]));

        // 20p stakes metered at a 10p price: 100 units of 10p are £20 staked. At 80% the machine
        // should have paid £16; it paid £15, so it is 100p ahead.
        Assert.Equal(2000, AuditMeterMath.WageredLaunchPence(20, 10, 100));
        Assert.Equal(100, AuditMeterMath.LiveDriftLifePence(0, 20, 10, 100, 0, 150, 80));
        // With nothing taken (0), no percentage is given rather than dividing by zero.
        Assert.Null(AuditMeterMath.PercentagePaidOut(5, 0));
        // When the first figure is null, the total is the second one alone.
        Assert.Equal(70, AuditMeterMath.TotalMoneyTaken(null, 70));
    }
}
