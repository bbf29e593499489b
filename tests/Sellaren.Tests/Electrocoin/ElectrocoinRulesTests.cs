/*
 * Checks how an Electrocoin DIP plan turns a switch byte into stake, percentage, prize and payout
 * settings, how configs and verify verdicts are judged, and how a symbol plan ranks its winners.
 * Every test shares the static Plan: its four-entry cost and prize lists each hold one duplicate
 * label, and its eight percentages run from 70 to 84 in steps of 2, so a switch index maps
 * straight to a list position.
 */
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Reels;
using Sellaren.Core.Soak;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Import;
using Xunit;

namespace Sellaren.Tests.Electrocoin;

public class ElectrocoinRulesTests
{
    private static readonly DipPlan Plan = new()
    {
        CostOptions = ["10p", "20p", "20p", "50p"],
        Percentages = [70, 72, 74, 76, 78, 80, 82, 84],
        PrizeStructures = ["£5", "£10", "£10", "£15"],
        PrizeLadders = [[5, 2], [10, 4], [10, 5], [15, 5]],
        JackpotInTokensByIndex = [false, true],
        PayoutOff = "Hopper",
        PayoutOn = "Tubes",
    };

    [Fact]
    public void DipSwitchesResolveStakePercentagePrizeAndPayout()
    {
        // DIP 1 (cost 1), DIP 3 and 5 (percentage 5), DIP 6 (prize 1) and DIP 8 (payout on).
        var settings = Plan.Resolve(0b1011_0101);
        // Cost index 1 picks the second CostOptions entry, "20p".
        Assert.Equal("20p", settings.StakeLabel);
        // Percentage index 5 picks the sixth Percentages entry, 80.
        Assert.Equal(80, settings.Percent);
        Assert.Equal(DipPercentageSource.Switches, settings.PercentageSource);
        // Prize index 1 gives "£10", and because JackpotInTokensByIndex[1] is true the headline
        // label gains "tokens".
        Assert.Equal("£10 tokens", settings.HeadlinePrizeLabel);
        Assert.Equal("Tubes", settings.PayoutMode);

        // Links win over the switches, a fitted link over both; a known shortfall is reported
        // unless the operator has the game report the set figure.
        Assert.Equal((72, DipPercentageSource.Linked), (Plan.Resolve(0, 1).Percent, Plan.Resolve(0, 1).PercentageSource));
        // Link index 1 picked Percentages[1], 72, even with every switch off; forcing index 3 here
        // yields 76 although 0xFF sets every percentage switch.
        Assert.Equal(76, Plan.WithForcedPercentIndex(3).Resolve(0xFF).Percent);
        // With no link and a shortfall of -2, the switch-selected 70 is displayed as 68.
        Assert.Equal(68, Plan.Resolve(0, null, -2).DisplayPercent);
        Assert.Equal(70, Plan.Resolve(0, null, -2, reportSelectedPercentage: true).DisplayPercent);
        Assert.True(Plan.Resolve(0, null, -2).HasKnownPercentShortfall);

        // An operator's labels replace only what they name.
        var relabelled = Plan.WithOverride(new DipPlanOverride { Cost = ["5p", "10p", "15p", "20p"] });
        // Only the cost labels are replaced, so index 0 now reads "5p" while the prize keeps the
        // plan's own "£5".
        Assert.Equal("5p", relabelled.Resolve(0).StakeLabel);
        Assert.Equal("£5", relabelled.Resolve(0).PrizeLabel);
    }

    [Fact]
    public void ConfigsListEachStakeAndPrizeOnce()
    {
        // 0x80 holds DIP 8, payout on, which stays fixed in every config listed.
        var configs = Plan.EnumerateConfigs(0x80);
        // Costs 1 and 2 print the same, as do prizes 1 and 2: three stakes by three prizes.
        Assert.Equal(9, configs.Count);
        Assert.All(configs, c => Assert.Equal(0x80, c.Dip & 0x80));
        // Bits 0 and 1 make cost index 3, the only "50p" entry; the expected prize label is £10
        // with a headline of 10.
        Assert.Equal(new MachineConfig(0b0100_0011, "50p", "£10", 10), Plan.ConfigForDip(0b0100_0011));
        // Only the money amount counts, so "£1.50" becomes 150 pence and the play count is
        // ignored.
        Assert.Equal(150, MachineConfig.ParsePence("3 plays for £1.50"));
        Assert.Equal(0, MachineConfig.ParsePence("free"));

        var group = new DipEconomicGroup { Switches = [7, 8], Values = ["A", "B", "C", "D"] };
        // Switch 8 set and switch 7 clear give value index 2, "C", so the second listed switch
        // carries weight 2.
        Assert.Equal("C", group.DecodeValue(DipSwitches.FromByte(0b1000_0000)));
        // The bit string reads switch 1 first: switches 1 and 3 are on, giving 1 + 4 = 5.
        Assert.Equal((byte?)5, ElectrocoinGamDip.From(GamFile.Parse("System ELECTROCOIN\r\nDIP 1 10100000\r\n")));
    }

    [Fact]
    public void SymbolPlanRanksWinnersAndNamesTheRest()
    {
        var plan = new SymbolPlan
        {
            Name = "Fruits",
            Symbols = [new(ReelSymbol.Bar, "BAR", "▬", 3), new(ReelSymbol.SevenRed, "7", null, 5), new((ReelSymbol)9, "LEMON", null, 0)],
        };
        // Ranks 5 and 3 put SevenRed before Bar, and the symbol ranked 0 does not count as a
        // winner.
        Assert.Equal([ReelSymbol.SevenRed, ReelSymbol.Bar], plan.DefinedSymbols.Where(plan.IsWinning).OrderByDescending(plan.Rank));
        // SevenRed has no glyph, so its label "7" is returned.
        Assert.Equal("7", plan.Glyph(ReelSymbol.SevenRed));
        // NudgeHold is not in the plan, so its enum name comes back.
        Assert.Equal("NudgeHold", plan.CodeName(ReelSymbol.NudgeHold));
        Assert.False(plan.IsWinning((ReelSymbol)9));
    }

    [Fact]
    public void DipVerifyJudgesCreditsReturnsAndWins()
    {
        // 100 over the 20p stake is 5, which matches the 5 read back; 10 is a mismatch and -1
        // marks an unreadable count.
        Assert.Equal(DipVerifyVerdict.Confirmed, new DipVerifyStakeResult(1, 1, "20p", 100, 5).Verdict);
        Assert.Equal(DipVerifyVerdict.Mismatch, new DipVerifyStakeResult(1, 1, "20p", 100, 10).Verdict);
        Assert.Equal(DipVerifyVerdict.Unreadable, new DipVerifyStakeResult(1, 1, "20p", 100, -1).Verdict);
        // A "free" stake parses to 0 pence, so the result is only advisory.
        Assert.Equal(DipVerifyVerdict.Advisory, new DipVerifyStakeResult(1, 1, "free", 100, 3).Verdict);

        var spec = new DipPercentSpec("DIP3/4/5", 2, 0x08, 74);
        DipVerifyVerdict Percent(SoakResult soak) => new DipVerifyPercentResult(new DipPercentSweep(spec, soak), 2).Verdict;
        // 75.5 sits 1.5 above the 74 target, while 69 in the next case sits 5 below it.
        var soaked = new SoakResult { Spins = 1000, TargetSpins = 1000, RtpPercent = 75.5, Outcome = SoakOutcome.Pass };
        Assert.Equal(DipVerifyVerdict.Confirmed, Percent(soaked));
        Assert.Equal(DipVerifyVerdict.Mismatch, Percent(soaked with { RtpPercent = 69 }));
        // Stuck winnings make the soak unreadable, and a failed soak outcome gives Fail whatever
        // the percentage.
        Assert.Equal(DipVerifyVerdict.Unreadable, Percent(soaked with { WinningsStuck = true }));
        Assert.Equal(DipVerifyVerdict.Fail, Percent(soaked with { Outcome = SoakOutcome.Fail }));

        // The ladder pays 5 and 2 while the wins are in pence: 200 matches the 2 rung, 5 is never
        // seen, and 300 fits no rung.
        var prize = DipVerifyPrizeResult.Judge(0, [5, 2], [200, 200, 300]);
        Assert.Equal([false, true], prize.Entries.Select(e => e.Observed));
        Assert.Equal([300L], prize.OffLadderWins);
        Assert.Equal(DipVerifyVerdict.Mismatch, prize.Verdict);
        // With no wins recorded there is nothing to judge.
        Assert.Equal(DipVerifyVerdict.NotTested, DipVerifyPrizeResult.Judge(0, [5, 2], []).Verdict);
    }
}
