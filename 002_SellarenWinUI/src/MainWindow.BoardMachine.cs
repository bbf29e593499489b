/*
 * Pushes Electrocoin operator changes (percentage reporting and DIP switches) into the cabinet,
 * the working manifest and, when one is loaded, the baseline manifest. It then refreshes the title
 * and hands a bundle writer plus three status messages to WriteIntoOpenBundle, showing whatever
 * string that returns. It also opens the operator switches window, preferring a board-provided
 * window, and turns a DIP verifier result into a plain-text summary ending in a verdict tally.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Buttons;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Windows.UI;
using MediaStretch = Microsoft.UI.Xaml.Media.Stretch;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Windows.Media.SpeechSynthesis;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace Sellaren.WinUI;

/// <summary>The Electrocoin operator surface of this shared window: percentage reporting, the
/// operator switches window, DIP changes and the DIP verifier's summary.</summary>
public sealed partial class MainWindow
{
    /// <summary>Records whether the selected percentage is reported, on the cabinet and in both
    /// manifests, and saves the choice into the open bundle.</summary>
    private void OnReportSelectedPercentageChanged(bool reportSelected)
    {
        Electrocoin.ReportSelectedPercentage = reportSelected;
        // Only true is recorded; false becomes null, so the manifest carries no field rather than
        // an explicit false.
        bool? selected = reportSelected ? true : null;

        // The baseline gets the same value as the working manifest, so the two agree on this
        // field.
        _workingManifest = _workingManifest with { ReportSelectedPercentage = selected };
        if (_baselineManifest is not null)
            _baselineManifest = _baselineManifest with { ReportSelectedPercentage = selected };
        UpdateTitle();
        StatusText.Text = WriteIntoOpenBundle(
            path => BundlePercentReportWriter.Write(path, reportSelected),
            "Percentage reporting saved.",
            "Percentage reporting changed (session only - bundle is read-only).",
            "Percentage reporting changed.");
    }

    private void OnMenuCabinetDoorsKeys(object sender, RoutedEventArgs e)
    {
        // A window supplied by the board takes precedence; the shared window is opened only when
        // the host shows none.
        if (_host.TryShowBoardWindow("operator-switches", this))
            return;
        // The current window is read and stored through _operatorWindow, and a new
        // OperatorSwitchesWindow on this cabinet is built only through the factory.
        SellarenWindowChrome.OpenOrFocus(
            () => _operatorWindow,
            w => _operatorWindow = w,
            () => new OperatorSwitchesWindow(Electrocoin));
    }

    private void NotifyDipChanged()
    {
        DropTurbo();
        // The cabinet's switches are packed into one byte, which is what both manifests and the
        // bundle writer store.
        var dipByte = Electrocoin.SnapshotDipSwitches().PackedValue;
        // The percent link is recorded only where the board lets it be set; otherwise the
        // manifests get null.
        var links = Electrocoin.PercentLinksSettable
            ? (int?)Electrocoin.PercentLinkIndex
            : null;

        _workingManifest = _workingManifest with
        {
            DipSwitches = dipByte,
            PercentLinkIndex = links
        };
        if (_baselineManifest is not null)
            _baselineManifest = _baselineManifest with
            {
                DipSwitches = dipByte,
                PercentLinkIndex = links
            };
        UpdateTitle();
        // The panel may not exist, and then nothing is rebuilt; otherwise its rows come from a
        // fresh switch snapshot.
        _winPlanPanel?.Update(BuildWinPlanRows(Electrocoin.SnapshotDipSwitches()));
        // Each message is prefixed with the host status, so the DIP notice follows the existing
        // status rather than replacing it.
        StatusText.Text = WriteIntoOpenBundle(
            path => BundleDipSwitchWriter.Write(path, dipByte, links),
            $"{_host.Status}  -  DIP saved.",
            $"{_host.Status}  -  DIP changed (session only - bundle is read-only).",
            $"{_host.Status}  -  DIP changed.");
    }

    /// <summary>Dev: runs the DIP verifier.</summary>
    private async void OnMenuDevDipVerify(object sender, RoutedEventArgs e)
    {
        await ShowDipVerifyDialogAsync();
    }

    /// <summary>The verifier's readable summary: one line per stake, percentage and prize cell,
    /// the untested payout switch, any skip reason, the tally and the report path.</summary>
    private static string BuildDipVerifySummary(DipVerifyRomResult rom, string reportPath)
    {
        var text = new StringBuilder();

        foreach (var stake in rom.Stakes)
        {
            string outcome;
            // A negative credit count marks a stake that could not be read. With a realised rate
            // it reads, for example, "2 credits for 20p = 10.0p/credit", using invariant culture
            // so the decimal point stays a dot.
            if (stake.CreditsApplied < 0)
                outcome = "unreadable";
            else if (stake.RealisedPencePerCredit is { } pencePerCredit)
                outcome = $"{stake.CreditsApplied} credits for {stake.InsertedPence}p = " +
                          $"{pencePerCredit.ToString("0.0", CultureInfo.InvariantCulture)}p/credit";
            else
                outcome = $"{stake.CreditsApplied} credits for {stake.InsertedPence}p";
            // The switch byte prints as two uppercase hex digits, for example 0x0A.
            text.AppendLine(
                $"DIP1/2 cost{stake.CostIndex}   0x{stake.DipByte:X2}  claimed {stake.CostLabel}    -> {outcome}   {FormatVerdict(stake.Verdict)}");
        }

        foreach (var percent in rom.Percents)
        {
            var soak = percent.Sweep.Soak;
            // A sweep without soak data still gets a line; otherwise the realised percentage and
            // delta use two invariant decimals.
            var outcome = soak is null
                ? "no soak data"
                : $"realised {soak.RtpPercent.ToString("0.00", CultureInfo.InvariantCulture)}% " +
                  $"({soak.Spins} spins, delta {percent.Sweep.DeltaPercent.ToString("0.00", CultureInfo.InvariantCulture)})";
            var spec = percent.Sweep.Spec;
            text.AppendLine(
                $"{spec.SelectorLabel} pct{spec.SelectorIndex} 0x{spec.DipByte:X2}  claimed {spec.TargetPercent}%    -> {outcome}   {FormatVerdict(percent.Verdict)}");
        }

        foreach (var prize in rom.Prizes)
        {
            // The full ladder joins every entry, for example "£5/£10/£20", while observed keeps
            // only entries flagged as observed.
            var ladder = string.Join("/", prize.Entries.Select(entry => $"£{entry.PrizeGbp}"));
            var observed = string.Join("/", prize.Entries
                .Where(entry => entry.Observed)
                .Select(entry => $"£{entry.PrizeGbp}"));
            // An empty observed list prints "none" rather than a blank.
            if (string.IsNullOrEmpty(observed))
                observed = "none";
            text.AppendLine(
                $"DIP6/7 prize{prize.PrizeIndex}  ladder {ladder} -> observed {observed}, off-ladder {prize.OffLadderWins.Count} amounts   {FormatVerdict(prize.Verdict)}");
        }

        // The payout switch is always reported as untested, matching the extra not-tested count in
        // the tally.
        text.AppendLine($"DIP8 payout    off: {rom.PayoutOffLabel} / on: {rom.PayoutOnLabel}   NOT TESTED");
        if (!string.IsNullOrEmpty(rom.SkipReason))
            text.AppendLine($"(percentage phase skipped: {rom.SkipReason})");
        text.AppendLine();
        text.AppendLine(TallyLine(rom));
        if (!string.IsNullOrEmpty(reportPath))
            text.AppendLine($"Report: {reportPath}");
        // TrimEnd drops the newline left by the final AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// The enum name is uppercased, so Confirmed prints as CONFIRMED.
    /// </summary>
    private static string FormatVerdict(DipVerifyVerdict verdict) =>
        verdict.ToString().ToUpperInvariant();

    /// <summary>Counts every cell's verdict, plus the payout switch as not tested.</summary>
    private static string TallyLine(DipVerifyRomResult rom)
    {
        int confirmed = 0;
        int mismatch = 0;
        int advisory = 0;
        int fail = 0;
        int notTested = 0;
        int unreadable = 0;

        // The local function updates the six counters declared above through closure.
        void Tally(DipVerifyVerdict verdict)
        {
            switch (verdict)
            {
                case DipVerifyVerdict.Confirmed:
                    confirmed++;
                    break;
                case DipVerifyVerdict.Mismatch:
                    mismatch++;
                    break;
                case DipVerifyVerdict.Advisory:
                    advisory++;
                    break;
                case DipVerifyVerdict.Fail:
                    fail++;
                    break;
                case DipVerifyVerdict.Unreadable:
                    unreadable++;
                    break;
                // Any verdict not matched above, including NotTested, counts as not tested.
                default:
                    notTested++;
                    break;
            }
        }

        foreach (var stake in rom.Stakes)
            Tally(stake.Verdict);
        foreach (var percent in rom.Percents)
            Tally(percent.Verdict);
        foreach (var prize in rom.Prizes)
            Tally(prize.Verdict);
        // The payout switch adds one not-tested entry, so that count is at least 1 even when no
        // cell is untested.
        Tally(DipVerifyVerdict.NotTested);

        return $"Tally: {confirmed} confirmed, {mismatch} mismatch, {advisory} advisory, {fail} fail, " +
               $"{notTested} not tested, {unreadable} unreadable.";
    }
}
