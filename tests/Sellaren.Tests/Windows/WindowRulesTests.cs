/*
 * Covers the rules behind window text and tallies: how dip settings are described, how a payout
 * tally credits coins from instruments or meters, how an unclean session is described from its
 * breadcrumb, whether a recorded session's process still runs, and how a crash log entry is laid
 * out. Dip builds settings in which only the percentages, their source and the prize ladder vary
 * between cases.
 */
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Windows;

public class WindowRulesTests
{
    private static ResolvedDipSettings Dip(int percent, int display, DipPercentageSource source, params int[] ladder) => new()
    {
        StakeLabel = "20p", Percent = percent, DisplayPercent = display, PercentageSource = source, PrizeLabel = "",
        PrizeLadder = ladder, JackpotInTokens = true, PayoutMode = "", HasKnownPercentShortfall = false,
        ReportSelectedPercentage = false,
    };

    [Fact]
    public void DipTextShowsTheReportedPercentFirstAndNamesTheLinks()
    {
        // The shown percent comes first, and a differing links figure follows in brackets. A
        // one-step ladder of 25, with the jackpot in tokens, adds the prize.
        var offset = Dip(88, 90, DipPercentageSource.Linked, 25);
        Assert.Equal("90% (links 88%)", DipSettingsText.PercentageValue(offset));
        Assert.Equal("Stake 20p, Prize £25 tokens, RTP 90% (links 88%)", DipSettingsText.SummaryLine(offset));
        // {0} takes the stake and {1} the shown percent, while the unknown {x} passes through
        // untouched.
        Assert.Equal("20p, 90% {x}", DipSettingsText.PriceOfPlay("{0}, {1}% {x}", offset));

        var linked = Dip(88, 88, DipPercentageSource.Linked);
        Assert.Equal("88% (links)", DipSettingsText.PercentageValue(linked));
        // With an empty ladder the summary drops the prize.
        Assert.Equal("Stake 20p, RTP 88% (links)", DipSettingsText.SummaryLine(linked));
        Assert.Equal("88%", DipSettingsText.PercentageValue(Dip(88, 88, DipPercentageSource.Switches)));
        // Switches name no links, and a differing set figure is shown after the reported one.
        Assert.Equal("86% (set 88%)", DipSettingsText.PercentageValue(Dip(88, 86, DipPercentageSource.Switches)));
    }

    [Fact]
    public void PayoutTallyCreditsInstrumentRisesAndCarriesMeterRemaindersUntilAReset()
    {
        var instruments = new PayoutCoinTally();
        // The pound instrument reads 3, falls to 2 and rises to 4. The expected 5 is 3 plus the
        // later rise of 2, so a fall takes nothing back. The token instrument's 5, 5, 6 likewise
        // gives 6.
        instruments.Observe(3, 500, 5, 500);
        instruments.Observe(2, null, 5, null);
        instruments.Observe(4, null, 6, null);
        Assert.Equal((5L, 6L), (instruments.PoundCoins, instruments.TokenCoins));

        var meters = new PayoutCoinTally();
        // The pound meter climbs 15, from 100 to 115, and the token meter climbs 4, from 10 to 14.
        // One pound with 5 carried and two tokens fit ten units to a pound and two units to a
        // token.
        meters.Observe(null, 100, null, 10);
        meters.Observe(null, 105, null, 13);
        meters.Observe(null, 115, null, 14);
        Assert.Equal((1L, 2L), (meters.PoundCoins, meters.TokenCoins));
        // A fall pins a new baseline and drops the 5 carried, so 5 more is still short of a pound.
        meters.Observe(null, 50, null, null);
        meters.Observe(null, 55, null, null);
        Assert.Equal(1, meters.PoundCoins);
    }

    [Fact]
    public void AnUncleanSessionIsDescribedByHowItDied()
    {
        // Session fills a breadcrumb with fixed details, so only the status, the time since the
        // last beat and the start-up step vary.
        BreadcrumbSession Session(string status, long sinceBeat, string? step = null) =>
            new(status, 42, "game", "2026-01-01T00:00:00Z", "2026-01-01T00:05:00Z", sinceBeat, ["boom"], step);

        Assert.Null(BreadcrumbSession.DescribeUnclean(Session(BreadcrumbSession.CleanExit, 9000)));
        // 4000 since the last beat is still read as fail-fast and 4001 as a UI-thread hang. The
        // entry names the rom, records a missing engine as unrecorded and indents the trail lines.
        var failFast = BreadcrumbSession.DescribeUnclean(Session("running", 4000))!;
        Assert.Contains("fail-fast", failFast);
        Assert.Contains("rom=game engine=unrecorded pid=42", failFast);
        Assert.Contains("\n  boom", failFast);
        Assert.Contains("UI-thread hang", BreadcrumbSession.DescribeUnclean(Session("running", 4001)));
        // An empty status with a recorded start-up step is described by that step.
        Assert.Contains("start-up step 'layout'", BreadcrumbSession.DescribeUnclean(Session("", 9000, "layout")));
    }

    [Fact]
    public void APriorSessionIsLiveOnlyWhileItsOwnProcessHoldsThePid()
    {
        var started = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Func<int, (string, DateTime)?> probe = _ => ("Sellaren", started.AddSeconds(30));
        // The process name matches without regard to case, and a missing start time is not held
        // against the session.
        Assert.True(SessionBreadcrumbFiles.IsLive(7, "2026-01-01T00:00:00Z", "sellaren", probe));
        Assert.True(SessionBreadcrumbFiles.IsLive(7, null, "Sellaren", probe));
        // A different process name or pid 0 is not live. Nor is a process that started two minutes
        // after the recorded start, though thirty seconds after still counts as the same one.
        Assert.False(SessionBreadcrumbFiles.IsLive(7, "2026-01-01T00:00:00Z", "other", probe));
        Assert.False(SessionBreadcrumbFiles.IsLive(0, null, "Sellaren", probe));
        // The pid was taken by a later process.
        Assert.False(SessionBreadcrumbFiles.IsLive(7, "2026-01-01T00:00:00Z", "Sellaren", _ => ("Sellaren", started.AddMinutes(2))));

        // PidFromName reads the pid back out of a FileName even with a folder in front, and gives
        // null for a non-numeric id or another prefix.
        Assert.Equal(42, SessionBreadcrumbFiles.PidFromName(Path.Combine("x", SessionBreadcrumbFiles.FileName(42))));
        Assert.Null(SessionBreadcrumbFiles.PidFromName("session-state-x.json"));
        Assert.Null(SessionBreadcrumbFiles.PidFromName("other-42.json"));
    }

    [Fact]
    public void CrashEntryNumbersTheExceptionChainAndMarksTermination()
    {
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, 6, TimeSpan.FromHours(2));
        var chained = CrashLog.FormatEntry("App", new InvalidOperationException("outer", new ArgumentException("inner")),
            "note", terminating: true, exceptionObject: null, at, "1.2");
        // The header stamps the time with milliseconds and its offset, then the source and the
        // terminating flag.
        Assert.Contains("[2026-01-02 03:04:05.006 +02:00] App unhandled exception (terminating=True)", chained);
        Assert.Contains("SELLAREN version: 1.2", chained);
        Assert.Contains("Message: note", chained);
        // Each exception in the inner chain is numbered from 0, outermost first.
        Assert.Contains("Exception[0]: System.InvalidOperationException: outer", chained);
        Assert.Contains("Exception[1]: System.ArgumentException: inner", chained);

        var thrownObject = CrashLog.FormatEntry("Task", null, null, null, "odd", at, "1.2");
        // With no terminating flag the header leaves it out, and a thrown object that is not an
        // exception is printed with its type.
        Assert.DoesNotContain("terminating", thrownObject);
        Assert.Contains("Exception object: System.String: odd", thrownObject);
        Assert.Contains("<no exception object>", CrashLog.FormatEntry("Watchdog", null, "hang", false, null, at, "1.2"));
    }
}
