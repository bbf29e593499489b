/*
 * Repaints the diagnostics panel from one cabinet frame and its readings. Update stores the
 * frame's currency, then runs each painter in a fixed order. Every painter keeps its own
 * last-painted copy of each value in fields and sets a TextBlock only when that value changed; -1
 * is the stored form of a missing reading. The audit-meter and live painters also keep session
 * baselines and seeds across calls, and they feed drift figures to drift trackers whose extremes
 * they display.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Core.Money;

namespace Sellaren.WinUI.Controls;

public sealed partial class DiagnosticsPanel
{
    /// <summary>
    /// Paints one frame's readings: the board's own parts, the club box, the pace, games and
    /// losing streaks, the hopper and cashbox, the audit meters over life and session, and the
    /// live wager accumulators. Each text is written only when its value moved.
    /// </summary>
    public void Update(CabinetFrame frame, DiagnosticsReadings readings)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(readings);
        // Set before any painting, so every painter this frame sees the current frame's currency.
        _currency = frame.Currency;
        PaintBoardParts(readings);
        PaintClub(readings);
        PaintCounters(frame, readings);
        PaintCash(readings);
        PaintAuditMeters(readings);
        PaintLive(readings);
    }

    private void PaintClub(DiagnosticsReadings readings)
    {
        // Each club money row shows only while its reading exists. The _hasOxo flags latch true
        // the first time a reading appears and are never cleared here.
        if (ApplyPence(OxoCreditRow, OxoCreditText, readings.ClubCreditPence, ref _lastOxoCreditPence)) _hasOxoCredit = true;
        if (ApplyPence(OxoWinRow, OxoWinText, readings.ClubWinPence, ref _lastOxoWinPence)) _hasOxoWin = true;
        if (ApplyPence(OxoBankRow, OxoBankText, readings.ClubBankPence, ref _lastOxoBankPence)) _hasOxoBank = true;
        // 0 no link, 1 linked, 2 a fault on the link.
        var link = readings.BoxLinkFault == true ? 2 : readings.BoxLinkExpected == true ? 1 : readings.BoxLinkExpected is null ? -1 : 0;
        ApplyRowVisibility(OxoBoxLinkRow, link >= 0, hidden: false);
        if (link != _lastOxoBoxLink)
        {
            _lastOxoBoxLink = link;
            OxoBoxLinkText.Text = link switch { 2 => "Fault", 1 => "Linked", 0 => "Not linked", _ => "-" };
        }
    }

    /// <summary>Shows a club money row where the reading exists; true while it does.</summary>
    private bool ApplyPence(Microsoft.UI.Xaml.Controls.Grid row, Microsoft.UI.Xaml.Controls.TextBlock text, int? pence, ref int last)
    {
        ApplyRowVisibility(row, pence is not null, hidden: false);
        // A null reading is stored as -1, so going from a value to no value, or back, still counts
        // as a change and repaints the text.
        var value = pence ?? -1;
        if (value != last)
        {
            last = value;
            text.Text = FormatPence(pence);
        }
        return pence is not null;
    }

    private void PaintCounters(CabinetFrame frame, DiagnosticsReadings readings)
    {
        var pace = frame.Electrocoin()?.PacePercent;
        ApplyRowVisibility(PaceRow, pace is not null, hidden: false);
        // Pace follows the same -1 rule. It is null when frame.Electrocoin() returns null or
        // carries no pace, and the row's visibility follows that.
        if ((pace ?? -1) != _lastPacePercent)
        {
            _lastPacePercent = pace ?? -1;
            PaceText.Text = pace is { } percent ? percent.ToString(CultureInfo.CurrentCulture) + "%" : "-";
        }
        if (frame.GamesPlayed != _lastGamesPlayed)
        {
            _lastGamesPlayed = frame.GamesPlayed;
            GamesText.Text = frame.GamesPlayed.ToString("N0", CultureInfo.CurrentCulture);
        }
        if (readings.CurrentLosingStreak != _lastCurrentLosingStreak)
        {
            _lastCurrentLosingStreak = readings.CurrentLosingStreak;
            CurrentLoseStreakText.Text = readings.CurrentLosingStreak.ToString("N0", CultureInfo.CurrentCulture);
        }
        if (readings.LongestLosingStreak != _lastLongestLosingStreak)
        {
            _lastLongestLosingStreak = readings.LongestLosingStreak;
            LoseStreakText.Text = readings.LongestLosingStreak.ToString("N0", CultureInfo.CurrentCulture);
        }
        // The all-time streak only grows.
        _longestLosingStreakEver = Math.Max(_longestLosingStreakEver, readings.LongestLosingStreak);
        if (_longestLosingStreakEver != _lastLongestLosingStreakEver)
        {
            _lastLongestLosingStreakEver = _longestLosingStreakEver;
            EverLoseStreakText.Text = _longestLosingStreakEver.ToString("N0", CultureInfo.CurrentCulture);
        }
    }

    private void PaintCash(DiagnosticsReadings readings)
    {
        if (readings.HopperIsTube != _lastHopperIsTube)
        {
            _lastHopperIsTube = readings.HopperIsTube;
            HopperLevelLabel.Text = readings.HopperIsTube ? "Tubes" : "Hopper";
        }
        if (readings.HopperLevelPence != _lastHopperLevelPence)
        {
            _lastHopperLevelPence = readings.HopperLevelPence;
            HopperLevelText.Text = FormatPence(readings.HopperLevelPence);
        }
        if (readings.TokenHopperLevelPence != _lastTokenHopperLevelPence)
        {
            _lastTokenHopperLevelPence = readings.TokenHopperLevelPence;
            // The token hopper label and value collapse together when the reading is null, so no
            // empty row is left behind.
            var shown = readings.TokenHopperLevelPence is null ? Visibility.Collapsed : Visibility.Visible;
            TokenHopperLabel.Visibility = shown;
            TokenHopperText.Visibility = shown;
            TokenHopperText.Text = FormatPence(readings.TokenHopperLevelPence);
        }
        if (readings.CoinDivertToCashbox != _lastCoinDivertToCashbox)
        {
            _lastCoinDivertToCashbox = readings.CoinDivertToCashbox;
            CoinDivertText.Text = readings.CoinDivertToCashbox ? "Cashbox" : "Hopper";
        }
        if (readings.CashboxPence != _lastCashboxPence)
        {
            _lastCashboxPence = readings.CashboxPence;
            CashboxText.Text = FormatPence(readings.CashboxPence);
        }
    }

    private void PaintAuditMeters(DiagnosticsReadings readings)
    {
        // Without audit meters, this returns before touching any text, so the last painted values
        // stay on screen.
        if (!readings.HasAuditMeters) return;
        int? cashIn = readings.CashMeter, cashOut = readings.CashOut, tokensIn = readings.TokensIn,
            tokensOut = readings.TokensOut, refills = readings.Refills;
        // The session starts at the first reading; a meter that goes back was cleared, so its
        // session starts again from there.
        if (!_meterBaselinesSet && (cashIn ?? cashOut ?? tokensIn ?? tokensOut ?? refills) is not null)
        {
            (_cashInBaseline, _cashOutBaseline, _tokensInBaseline, _tokensOutBaseline, _refillsBaseline) = (cashIn, cashOut, tokensIn, tokensOut, refills);
            // Baselines come from the first reading in which any meter is non-null. Meters that
            // are still null then keep a null baseline.
            _meterBaselinesSet = true;
        }
        // Dropped meters get a new baseline before the change check, so a cleared meter's session
        // count restarts at zero on this same paint.
        if (MeterDropped(cashIn, _cashInBaseline)) _cashInBaseline = cashIn;
        if (MeterDropped(cashOut, _cashOutBaseline)) _cashOutBaseline = cashOut;
        if (MeterDropped(tokensIn, _tokensInBaseline)) _tokensInBaseline = tokensIn;
        if (MeterDropped(tokensOut, _tokensOutBaseline)) _tokensOutBaseline = tokensOut;
        if (MeterDropped(refills, _refillsBaseline)) _refillsBaseline = refills;
        // Skips the repaint when the life values and the target match the last paint. Until
        // _metersPainted is set below, every call paints.
        if (_metersPainted && readings.TargetPercent == _lastDip && (cashIn, cashOut, tokensIn, tokensOut, refills)
            == (_lastCashInLife, _lastCashOutLife, _lastTokensInLife, _lastTokensOutLife, _lastRefillsLife)) return;
        (_lastCashInLife, _lastCashOutLife, _lastTokensInLife, _lastTokensOutLife, _lastRefillsLife) = (cashIn, cashOut, tokensIn, tokensOut, refills);
        _lastDip = readings.TargetPercent;
        _metersPainted = true;

        // Session is now minus baseline. A null meter gives null, and a null baseline counts the
        // whole reading as session; e.g. baseline 1200 and now 1500 give 300.
        static int? Since(int? now, int? baseline) => now - (baseline ?? now);
        int? cashInSess = Since(cashIn, _cashInBaseline), cashOutSess = Since(cashOut, _cashOutBaseline),
            tokensInSess = Since(tokensIn, _tokensInBaseline), tokensOutSess = Since(tokensOut, _tokensOutBaseline),
            refillsSess = Since(refills, _refillsBaseline);
        var takenLife = AuditMeterMath.TotalMoneyTaken(cashIn, tokensIn);
        var paidLife = AuditMeterMath.TotalMoneyPaidOut(cashOut, tokensOut);
        var takenSess = AuditMeterMath.TotalMoneyTaken(cashInSess, tokensInSess);
        var paidSess = AuditMeterMath.TotalMoneyPaidOut(cashOutSess, tokensOutSess);
        // Drift: what the target says should have been paid out, less what was.
        int? Drift(int? taken, int? paid) => taken is { } t && paid is { } p ? (int)Math.Round(t * readings.TargetPercent / 100.0) - p : null;
        var driftLife = Drift(takenLife, paidLife);
        var driftSess = Drift(takenSess, paidSess);
        // Extremes only update when both life and session drift are known, so a missing side
        // leaves the min and max unchanged.
        if (driftLife is { } life && driftSess is { } session) _meterDrift.Observe(life, session);

        // Every audit text is rewritten on a paint that passes the change check, not only the ones
        // that moved.
        CashInLifeText.Text = FormatPounds(cashIn);
        CashInSessText.Text = FormatPounds(cashInSess);
        CashOutLifeText.Text = FormatPounds(cashOut);
        CashOutSessText.Text = FormatPounds(cashOutSess);
        TokensInLifeText.Text = FormatPounds(tokensIn);
        TokensInSessText.Text = FormatPounds(tokensInSess);
        TokensOutLifeText.Text = FormatPounds(tokensOut);
        TokensOutSessText.Text = FormatPounds(tokensOutSess);
        RefillsLifeText.Text = FormatPounds(refills);
        RefillsSessText.Text = FormatPounds(refillsSess);
        TotalTakenLifeText.Text = FormatPounds(takenLife);
        TotalTakenSessText.Text = FormatPounds(takenSess);
        TotalPaidLifeText.Text = FormatPounds(paidLife);
        TotalPaidSessText.Text = FormatPounds(paidSess);
        PnlLifeText.Text = FormatPoundsSigned(AuditMeterMath.ProfitAndLoss(takenLife, paidLife));
        PnlSessText.Text = FormatPoundsSigned(AuditMeterMath.ProfitAndLoss(takenSess, paidSess));
        PercentLifeText.Text = FormatPercent(paidLife, takenLife);
        PercentSessText.Text = FormatPercent(paidSess, takenSess);
        DriftLifeText.Text = FormatPoundsSigned(driftLife);
        DriftSessText.Text = FormatPoundsSigned(driftSess);
        MaxDriftLifeText.Text = FormatPoundsSigned((int?)_meterDrift.MaxLife);
        MaxDriftSessText.Text = FormatPoundsSigned((int?)_meterDrift.MaxSess);
        MinDriftLifeText.Text = FormatPoundsSigned((int?)_meterDrift.MinLife);
        MinDriftSessText.Text = FormatPoundsSigned((int?)_meterDrift.MinSess);
    }

    private void PaintLive(DiagnosticsReadings readings)
    {
        if (!readings.LiveMoneyKnown)
        {
            // The blank state is painted once. Clearing _livePainted makes the first known reading
            // after it repaint everything, even if its totals match the last ones.
            if (_liveBlankPainted) return;
            _liveBlankPainted = true;
            _livePainted = false;
            foreach (var text in new[] { LiveWageredLifeText, LiveWageredSessText, LiveWinningsLifeText, LiveWinningsSessText,
                         LivePnlLifeText, LivePnlSessText, LiveTargetLifeText, LiveTargetSessText, LivePercentLifeText,
                         LivePercentSessText, LiveDriftLifeText, LiveDriftSessText })
                text.Text = "-";
            return;
        }
        _liveBlankPainted = false;
        // Lifetime seeds are captured from the first known reading and kept while _liveSeeded
        // stays set. Later seed values in the readings are ignored.
        if (!_liveSeeded)
        {
            _wageredSeedPence = readings.LiveWageredSeedPence;
            _winningsSeedPence = readings.LiveWinningsSeedPence;
            _liveSeeded = true;
        }
        // Winnings arrive as WinningsTenP and are multiplied by ten to match the pence values used
        // with the seeds and bases here; e.g. 57 becomes 570.
        long wagered = readings.WageredLaunchPence, winnings = readings.WinningsTenP * 10;
        // Recorded before the change check, so it tracks every known reading even when nothing is
        // repainted.
        _lastLaunchExpected = readings.LaunchExpectedReturn;
        if (_livePainted && wagered == _lastWageredPence && winnings == _lastWinningsPence && readings.TargetPercent == _liveDip) return;
        _lastWageredPence = wagered;
        _lastWinningsPence = winnings;
        _liveDip = readings.TargetPercent;
        _livePainted = true;

        // Copies the readings with the captured seeds, so the lifetime, drift and target figures
        // use the same seeds as the totals shown below.
        var seeded = readings with { LiveWageredSeedPence = _wageredSeedPence, LiveWinningsSeedPence = _winningsSeedPence };
        _paintedLifetime = seeded.LifetimeNow;
        // Life totals add the seeds to the launch totals, and session totals subtract the session
        // bases. E.g. seed 50000 and base 500 with 2000 wagered give 52000 for life and 1500 for
        // the session.
        long lifeWagered = _wageredSeedPence + wagered, lifeWinnings = _winningsSeedPence + winnings;
        long sessWagered = wagered - _wageredSessBasePence, sessWinnings = winnings - _winningsSessBasePence;
        long lifeDrift = seeded.LiveDriftLifePence;
        long sessDrift = seeded.LiveDriftSessionPence(sessWagered, sessWinnings, _expectedSessBase);
        _liveDrift.Observe(lifeDrift, sessDrift);

        LiveWageredLifeText.Text = FormatPence(lifeWagered);
        LiveWageredSessText.Text = FormatPence(sessWagered);
        LiveWinningsLifeText.Text = FormatPence(lifeWinnings);
        LiveWinningsSessText.Text = FormatPence(sessWinnings);
        // P&L is wagered minus winnings, so a positive figure means more was taken in than paid
        // back. Its brush comes from PnlBrush on the same amount.
        LivePnlLifeText.Text = FormatPence(lifeWagered - lifeWinnings);
        LivePnlLifeText.Foreground = PnlBrush(lifeWagered - lifeWinnings);
        LivePnlSessText.Text = FormatPence(sessWagered - sessWinnings);
        LivePnlSessText.Foreground = PnlBrush(sessWagered - sessWinnings);
        LiveTargetLifeText.Text = FormatTarget(seeded.LiveTargetLifePercent);
        LiveTargetSessText.Text = FormatTarget(seeded.LiveTargetSessionPercent(sessWagered, _expectedSessBase));
        LivePercentLifeText.Text = FormatPercentLong(lifeWinnings, lifeWagered);
        LivePercentSessText.Text = FormatPercentLong(sessWinnings, sessWagered);
        LiveDriftLifeText.Text = FormatPence(lifeDrift);
        LiveDriftSessText.Text = FormatPence(sessDrift);
        LiveMaxDriftLifeText.Text = FormatPence(_liveDrift.MaxLife);
        LiveMaxDriftSessText.Text = FormatPence(_liveDrift.MaxSess);
        LiveMinDriftLifeText.Text = FormatPence(_liveDrift.MinLife);
        LiveMinDriftSessText.Text = FormatPence(_liveDrift.MinSess);
    }
}
