using System.Globalization;
using Sellaren.Core.Soak;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Soak;

/// <summary>What one DIP setting's check found.</summary>
public enum DipVerifyVerdict
{
    /// <summary>The machine did what the label says.</summary>
    Confirmed,
    /// <summary>The machine did something else.</summary>
    Mismatch,
    /// <summary>Close, or short of data: worth a look.</summary>
    Advisory,
    /// <summary>The check could not finish.</summary>
    Fail,
    /// <summary>The machine's answer could not be read.</summary>
    Unreadable,
    /// <summary>The setting was not checked.</summary>
    NotTested,
}

/// <summary>Which DIP settings are checked, and how long each percentage is soaked.</summary>
public sealed record DipVerifyConfig
{
    public SoakConfig Soak { get; init; } = new();
    public bool RunStakePhase { get; init; } = true;
    public bool RunPercentPhase { get; init; } = true;
    /// <summary>Checks only this DIP byte's settings; null checks every setting.</summary>
    public byte? OnlyDipByte { get; init; }
}

/// <summary>A run's progress: its phase and how far through it.</summary>
public sealed record DipVerifyProgress(string Phase, int Completed, int Total, string Detail);

/// <summary>One cost setting (DIP 1 and 2): the credits a coin bought against the price the label claims.</summary>
public sealed record DipVerifyStakeResult(int CostIndex, byte DipByte, string CostLabel, int InsertedPence, int CreditsApplied)
{
    /// <summary>Pence a credit cost, where any credit was given.</summary>
    public double? RealisedPencePerCredit => CreditsApplied > 0 ? (double)InsertedPence / CreditsApplied : null;

    /// <summary>
    /// Unreadable where the credit could not be read (a negative count); Advisory where the label
    /// names no price; Confirmed where the coin bought the credits the label's price gives;
    /// Mismatch otherwise.
    /// </summary>
    public DipVerifyVerdict Verdict
    {
        get
        {
            if (CreditsApplied < 0) return DipVerifyVerdict.Unreadable;
            int price = MachineConfig.ParsePence(CostLabel);
            if (price <= 0) return DipVerifyVerdict.Advisory;
            return CreditsApplied == InsertedPence / price ? DipVerifyVerdict.Confirmed : DipVerifyVerdict.Mismatch;
        }
    }
}

/// <summary>One percentage setting to soak: which switches it is and what it claims.</summary>
public sealed record DipPercentSpec(string SelectorLabel, int SelectorIndex, byte DipByte, int TargetPercent);

/// <summary>A percentage setting's soak and how far its return landed from the claim.</summary>
public sealed record DipPercentSweep(DipPercentSpec Spec, SoakResult? Soak)
{
    public double DeltaPercent => Soak is null ? 0 : Soak.RtpPercent - Spec.TargetPercent;
}

/// <summary>One percentage setting's check.</summary>
public sealed record DipVerifyPercentResult(DipPercentSweep Sweep, double TolerancePercent)
{
    /// <summary>
    /// NotTested with no soak; Fail where the soak failed; Unreadable where the winnings never
    /// moved; Advisory where it was cut short of its games; else Confirmed within the tolerance
    /// and Mismatch beyond it.
    /// </summary>
    public DipVerifyVerdict Verdict => Sweep.Soak switch
    {
        null => DipVerifyVerdict.NotTested,
        { Outcome: SoakOutcome.Fail or SoakOutcome.Skip } => DipVerifyVerdict.Fail,
        { WinningsStuck: true } => DipVerifyVerdict.Unreadable,
        var soak when soak.Spins < soak.TargetSpins => DipVerifyVerdict.Advisory,
        _ => Math.Abs(Sweep.DeltaPercent) <= TolerancePercent ? DipVerifyVerdict.Confirmed : DipVerifyVerdict.Mismatch,
    };
}

/// <summary>One rung of a prize ladder, and whether a win of it was seen.</summary>
public sealed record DipPrizeEntry(int PrizeGbp, bool Observed);

/// <summary>One prize structure's check: the wins seen against its ladder.</summary>
public sealed record DipVerifyPrizeResult(int PrizeIndex, IReadOnlyList<DipPrizeEntry> Entries, IReadOnlyList<long> OffLadderWins)
{
    /// <summary>The check of a ladder against the wins, in pence, a soak saw.</summary>
    public static DipVerifyPrizeResult Judge(int prizeIndex, IReadOnlyList<int> ladderGbp, IReadOnlyList<long> winsPence)
    {
        ArgumentNullException.ThrowIfNull(ladderGbp);
        ArgumentNullException.ThrowIfNull(winsPence);
        var entries = ladderGbp.Select(gbp => new DipPrizeEntry(gbp, gbp > 0 && winsPence.Contains(gbp * 100L))).ToList();
        var offLadder = winsPence.Where(w => w > 0 && !ladderGbp.Any(gbp => gbp * 100L == w)).Distinct().Order().ToList();
        return new DipVerifyPrizeResult(prizeIndex, entries, offLadder);
    }

    /// <summary>NotTested where no win was seen; Mismatch where a win was off the ladder; else Confirmed.</summary>
    public DipVerifyVerdict Verdict
        => Entries.All(e => !e.Observed) && OffLadderWins.Count == 0 ? DipVerifyVerdict.NotTested
            : OffLadderWins.Count > 0 ? DipVerifyVerdict.Mismatch
            : DipVerifyVerdict.Confirmed;
}

/// <summary>Everything checked on one ROM.</summary>
public sealed record DipVerifyRomResult
{
    public string RomSha { get; init; } = string.Empty;
    public string RomFile { get; init; } = string.Empty;
    public IReadOnlyList<DipVerifyStakeResult> Stakes { get; init; } = [];
    public IReadOnlyList<DipVerifyPercentResult> Percents { get; init; } = [];
    public IReadOnlyList<DipVerifyPrizeResult> Prizes { get; init; } = [];
    public string PayoutOffLabel { get; init; } = string.Empty;
    public string PayoutOnLabel { get; init; } = string.Empty;
    /// <summary>Why the percentage phase was skipped, where it was.</summary>
    public string? SkipReason { get; init; }
}

/// <summary>A verification run's results and how it was run.</summary>
public sealed record DipVerifyReportData
{
    public IReadOnlyList<DipVerifyRomResult> Roms { get; init; } = [];
    public int TargetSpins { get; init; }
    public double RtpTolerancePercent { get; init; }
    public uint? Seed { get; init; }
    public int Threads { get; init; }
    public IReadOnlyList<string> SkippedRoms { get; init; } = [];
}

/// <summary>Writes a verification run out: a readable report and its data as JSON.</summary>
public static class DipVerifyReport
{
    /// <summary>Writes <c>dipverify-{stamp}.txt</c> and <c>.json</c> into <paramref name="directory"/>; returns both paths.</summary>
    public static (string Report, string Data) Write(DipVerifyReportData data, string directory, string stamp)
    {
        ArgumentNullException.ThrowIfNull(data);
        Directory.CreateDirectory(directory);
        string report = Path.Combine(directory, $"dipverify-{stamp}.txt");
        string json = Path.Combine(directory, $"dipverify-{stamp}.json");
        File.WriteAllText(report, Text(data));
        File.WriteAllText(json, System.Text.Json.JsonSerializer.Serialize(data,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true }));
        return (report, json);
    }

    /// <summary>The run as readable text, one line a setting.</summary>
    public static string Text(DipVerifyReportData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var inv = CultureInfo.InvariantCulture;
        var text = new System.Text.StringBuilder();
        text.AppendLine(inv, $"DIP verification: {data.TargetSpins} spins a percentage, tolerance {data.RtpTolerancePercent}%, {data.Threads} thread(s)");
        foreach (var rom in data.Roms)
        {
            text.AppendLine().AppendLine(inv, $"{rom.RomFile} ({rom.RomSha})");
            foreach (var stake in rom.Stakes)
                text.AppendLine(inv, $"  cost{stake.CostIndex} 0x{stake.DipByte:X2} {stake.CostLabel}: {stake.CreditsApplied} credits for {stake.InsertedPence}p  {stake.Verdict}");
            foreach (var percent in rom.Percents)
                text.AppendLine(inv, $"  {percent.Sweep.Spec.SelectorLabel} 0x{percent.Sweep.Spec.DipByte:X2} {percent.Sweep.Spec.TargetPercent}%: " +
                    $"{(percent.Sweep.Soak is { } soak ? soak.RtpPercent.ToString("0.00", inv) + "%" : "no soak")}  {percent.Verdict}");
            foreach (var prize in rom.Prizes)
                text.AppendLine(inv, $"  prize{prize.PrizeIndex}: {string.Join("/", prize.Entries.Select(e => $"£{e.PrizeGbp}{(e.Observed ? "*" : "")}"))}, off-ladder {prize.OffLadderWins.Count}  {prize.Verdict}");
            if (rom.SkipReason is { } skip) text.AppendLine(inv, $"  percentage phase skipped: {skip}");
        }
        foreach (var skipped in data.SkippedRoms) text.AppendLine(inv, $"skipped: {skipped}");
        return text.ToString();
    }
}
