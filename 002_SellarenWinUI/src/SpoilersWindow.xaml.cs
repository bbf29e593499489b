/*
 * Polls the Electrocoin host every 250 ms on the window's dispatcher timer and repaints a
 * diagnostics view from each captured frame. Each tick runs in a fixed order: the GamesPlayed
 * counter is first turned into entries in a rolling win/loss history, then the streak figures and
 * the compensator ledger are painted from that history and the frame. The history, the current run
 * and the longest losing run live in fields that only TrackOutcomes and RecordOutcome change. A
 * tick whose snapshot cannot be captured leaves every field and text unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Reels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// Diagnostic overlay for the Electrocoin board. Shows spin outcomes and
/// whether the outcome compensation is steering them. Reads a captured
/// snapshot on the UI dispatcher.
/// </summary>
public sealed partial class SpoilersWindow : Window
{
    /// <summary>
    /// Caps the outcome history, so the last-3 and last-10 windows below always fit inside it.
    /// </summary>
    private const int RibbonLength = 24;

    private readonly ElectrocoinCabinet _host;
    private readonly DispatcherQueueTimer _timer;
    private readonly List<int?> _outcomes = new(); // null or negative = loss, >= 0 = win tier
    private int _currentRun;
    private bool _currentRunIsWin;
    private int _longestLosingRun;

    public SpoilersWindow(ElectrocoinCabinet host)
    {
        _host = host;
        InitializeComponent();
        SellarenWindowChrome.TryApplyMica(this);

        Title = "Spoilers";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(700, 860));
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 520;
            presenter.PreferredMinimumHeight = 480;
        }

        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // Closed stops the timer so Refresh is not called after the window has closed.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();

        // The first Refresh only seeds the GamesPlayed baseline, so the ribbon stays on its
        // waiting text until a later spin is seen.
        Refresh();
    }

    /// <summary>
    /// -1 means no baseline has been seen yet; GamesPlayed itself is never negative here.
    /// </summary>
    private int _lastGamesPlayed = -1;

    private void Refresh()
    {
        if (!_host.Host.TryCaptureSnapshot(out var frame) ||
            ElectrocoinFrameAccess.Electrocoin(frame) is not { } snapshot)
        {
            return;
        }

        TrackOutcomes(snapshot);
        PaintStreaks(snapshot);
        PaintCompensator(snapshot);
    }

    /// <summary>
    /// Derives played spins from the GamesPlayed delta rather than sampling
    /// the win flags, so spins played between polls are still counted.
    /// </summary>
    private void TrackOutcomes(ElectrocoinFrame snapshot)
    {
        // The first frame records nothing, because games played before the window opened have no
        // known outcome.
        if (_lastGamesPlayed < 0)
        {
            _lastGamesPlayed = snapshot.GamesPlayed;
            return;
        }

        int delta = snapshot.GamesPlayed - _lastGamesPlayed;
        // A zero or negative delta records nothing and leaves the baseline as it is.
        if (delta <= 0)
        {
            return;
        }

        _lastGamesPlayed = snapshot.GamesPlayed;
        // Only the newest spin's result is visible in the frame. With a baseline of 10 and
        // GamesPlayed at 13, the delta is 3, so two unknown spins are recorded as losses and then
        // one from the current win line.
        for (int i = 0; i < delta - 1; i++)
        {
            RecordOutcome(null); // spins missed between polls: assume losses
        }

        // An index at or above WinLineNoWin counts as a loss, as does a negative one.
        bool win = snapshot.WinLineIndex >= 0 && snapshot.WinLineIndex < snapshot.WinLineNoWin;
        RecordOutcome(win ? snapshot.WinLineIndex : -1);
    }

    private void RecordOutcome(int? outcome)
    {
        _outcomes.Add(outcome);
        if (_outcomes.Count > RibbonLength)
        {
            _outcomes.RemoveAt(0);
        }

        // Null fails this pattern, so unknown spins count as losses in the run figures.
        bool isWin = outcome is >= 0;
        // The check on _currentRun > 0 lets the very first outcome start a run of whichever kind
        // it is.
        if (_currentRun > 0 && isWin == _currentRunIsWin)
        {
            _currentRun++;
        }
        else
        {
            _currentRun = 1;
            _currentRunIsWin = isWin;
        }

        // Only losing runs are tracked for the record; after W, L, L the current run is 2 losses
        // and the longest losing run is 2.
        if (!isWin && _currentRun > _longestLosingRun)
        {
            _longestLosingRun = _currentRun;
        }
    }

    private void PaintStreaks(ElectrocoinFrame snapshot)
    {
        var symbols = _host.Symbols;
        var tiers = PayingSymbolsAscending(symbols);

        RibbonText.Text = _outcomes.Count == 0
            ? "(waiting for the first spin)"
            : string.Join(" ", _outcomes.Select(o => RibbonGlyph(o, symbols, tiers)));

        // Math.Min in the caption keeps the denominator honest while fewer than 3 or 10 spins are
        // held.
        int last3 = _outcomes.TakeLast(3).Count(o => o is >= 0);
        int last10 = _outcomes.TakeLast(10).Count(o => o is >= 0);
        RecentWinsText.Text = $"{last3} of last {Math.Min(_outcomes.Count, 3)}, " +
                              $"{last10} of last {Math.Min(_outcomes.Count, 10)}";

        CurrentRunText.Text = _currentRun == 0
            ? "-"
            : $"{_currentRun} {(_currentRunIsWin ? "win" : "loss")}{(_currentRun == 1 ? "" : _currentRunIsWin ? "s" : "es")} in a row";
        LongestLossText.Text = _longestLosingRun == 0 ? "-" : $"{_longestLosingRun} spins";
    }

    // One glyph per tier: tiers whose glyphs share a first character look
    // the same on the ribbon.
    private static string RibbonGlyph(int? outcome, SymbolPlan symbols, ReelSymbol[] tiers) =>
        outcome is not >= 0 ? "-" :
        outcome.Value < tiers.Length ? symbols.Glyph(tiers[outcome.Value])[..1] : "W";

    /// <summary>
    /// A frame without a compensator shows the not-pinned note and hides the whole grid.
    /// </summary>
    private void PaintCompensator(ElectrocoinFrame snapshot)
    {
        var ctl = snapshot.Compensator;
        if (ctl is null)
        {
            NotPinnedText.Visibility = Visibility.Visible;
            CompensatorGrid.Visibility = Visibility.Collapsed;
            return;
        }

        NotPinnedText.Visibility = Visibility.Collapsed;
        CompensatorGrid.Visibility = Visibility.Visible;

        var symbols = _host.Symbols;
        var tiers = PayingSymbolsAscending(symbols);

        IntentText.Text = ctl.WinClass is not { } winClass ? "(not pinned)" : IntentLabel(winClass, symbols, tiers);

        (MoodText.Text, MoodCaption.Text) = MoodLabel(ctl.State);

        SmallWinCountdownText.Text = CountdownLabel(ctl.LowWinCountdown, counting: ctl.State == 1);
        JackpotCountdownText.Text = CountdownLabel(ctl.JackpotCountdown, counting: ctl.State == 2);

        // PaidRaw counts units of PaidUnitTenP tenpences, widened to long before multiplying: a
        // PaidRaw of 50 with a unit of 2 gives 50 × 2 × 10 = 1000p, which is £10.00.
        long paidPence = (long)ctl.PaidRaw * ctl.PaidUnitTenP * 10;
        long stakedPence = (long)ctl.Spins * snapshot.PricePence;
        LedgerText.Text = $"{FormatPence(paidPence)} paid over {ctl.Spins:N0} spins";
        // This guard keeps stakedPence from being zero in the division below.
        if (ctl.Spins > 0 && snapshot.PricePence > 0)
        {
            double achieved = paidPence * 100.0 / stakedPence;
            PayoutVsTargetText.Text = $"{achieved:0.0}% paid vs {snapshot.TargetPercent}% target";

            // For 200 spins at 50p the stake is 10000p; an 80% target expects 8000p, so 7000p paid
            // gives +1000p owed and shows HOT.
            long owedPence = (long)Math.Round(stakedPence * snapshot.TargetPercent / 100.0) - paidPence;
            TemperatureText.Text = owedPence switch
            {
                > 0 => $"HOT - owes {FormatPence(owedPence)}, steering towards wins",
                < 0 => $"COLD - {FormatPence(-owedPence)} ahead, steering towards losses",
                _ => "ON TARGET",
            };
        }
        else
        {
            PayoutVsTargetText.Text = $"- (no spins yet) vs {snapshot.TargetPercent}% target";
            TemperatureText.Text = "-";
        }
    }

    /// <summary>
    /// Class n maps to tiers[n - 1], with 0 reserved for the quiet state. With three tiers, class 1
    /// is the small tier, 2 the middle and 3 the top. With a single tier, class 1 takes the
    /// top-tier label.
    /// </summary>
    private static string IntentLabel(byte winClass, SymbolPlan symbols, ReelSymbol[] tiers)
    {
        if (winClass == 0)
        {
            return "QUIET - banking stake towards the next forced win";
        }

        int index = winClass - 1;
        if (index >= tiers.Length)
        {
            return $"class {winClass} (unknown)";
        }

        string glyph = symbols.Glyph(tiers[index]);
        if (index == tiers.Length - 1)
        {
            return $"TOP TIER ({glyph} budget) - enriched wins, the streak mood";
        }
        return index == 0 ? $"small-win tier ({glyph} budget)" : $"middle tier ({glyph} budget) - settling spell";
    }

    private static (string Name, string Caption) MoodLabel(byte state) => state switch
    {
        1 => ("Post-loss (quiet)", "Mostly losses while the small-win countdown ticks down one per losing spin."),
        2 => ("Post-small-win (quiet)", "The forced small win has landed; now the long countdown to the top-tier phase ticks."),
        3 => ("Post-middle-win (settling)", "Re-checks the ledger after every spin: paid ahead of target = run tight; behind = flip generous again; books exactly balanced = full reset to quiet."),
        4 => ("Post-jackpot (generous)", "Re-checks the ledger after every spin: while still behind target the win mode stays open and wins keep rolling (the famous streak); overshoot flips it to settling."),
        _ => ($"Unknown (0x{state:X2})", "Not a state the compensator normally holds - usually just a cold boot settling."),
    };

    /// <summary>
    /// Requirement countdowns tick only in the states that carry them and
    /// hold otherwise.
    /// </summary>
    private static string CountdownLabel(int? countdown, bool counting) => countdown switch
    {
        null => "(not pinned)",
        0 => "DUE - designated on the next eligible spin",
        _ => $"{countdown:N0} spins away{(counting ? ", counting now" : ", held")}",
    };

    /// <summary>
    /// Index 0 is the lowest-ranked paying symbol, which matches both the ribbon's win-line indexes
    /// and the compensator's win classes.
    /// </summary>
    private static ReelSymbol[] PayingSymbolsAscending(SymbolPlan symbols) =>
        symbols.DefinedSymbols.Where(symbols.IsWinning).OrderBy(symbols.Rank).ToArray();

    /// <summary>
    /// Pounds come from integer division and the pence from the absolute remainder, so 1234 formats
    /// as £12.34.
    /// </summary>
    private static string FormatPence(long pence) =>
        $"£{pence / 100:N0}.{Math.Abs(pence) % 100:D2}";
}
