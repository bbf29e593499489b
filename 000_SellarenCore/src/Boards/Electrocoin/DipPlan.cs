using System.Text.Json.Serialization;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// What a game's DIP switches set, as its manual prints it. DIP 1 and 2 pick the cost of a game,
/// DIP 3, 4 and 5 the percentage, DIP 6 and 7 the prize structure and DIP 8 the payout; the lower
/// numbered switch is the low bit of each choice.
/// </summary>
public sealed record DipPlan
{
    private const int CostShift = 0, CostBits = 2;
    private const int PercentShift = 2, PercentBits = 3;
    private const int PrizeShift = 5, PrizeBits = 2;
    private const int PayoutBit = 7;

    /// <summary>The plan's name, as the profile lists it.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The cost of a game for each setting of DIP 1 and 2.</summary>
    [JsonPropertyName("cost")]
    public IReadOnlyList<string> CostOptions { get; init; } = [];

    /// <summary>The percentage for each setting of DIP 3, 4 and 5.</summary>
    [JsonPropertyName("percent")]
    public IReadOnlyList<int> Percentages { get; init; } = [];

    /// <summary>The percentage link fitted, an index into <see cref="Percentages"/>; null where the switches choose.</summary>
    public int? ForcedPercentIndex { get; init; }

    /// <summary>Each prize structure's percentage, where the prize structure sets it rather than DIP 3 to 5.</summary>
    [JsonPropertyName("prizePercent")]
    public IReadOnlyList<int>? PrizePercentages { get; init; }

    /// <summary>The label of each prize structure DIP 6 and 7 choose.</summary>
    [JsonPropertyName("prize")]
    public IReadOnlyList<string> PrizeStructures { get; init; } = [];

    /// <summary>Each prize structure's awards in pounds, top prize first.</summary>
    [JsonPropertyName("prizeLadder")]
    public IReadOnlyList<IReadOnlyList<int>> PrizeLadders { get; init; } = [];

    /// <summary>Whether each prize structure pays its jackpot in tokens.</summary>
    [JsonPropertyName("jackpotInTokens")]
    public IReadOnlyList<bool> JackpotInTokensByIndex { get; init; } = [];

    /// <summary>DIP 8 off, as the plan prints it.</summary>
    public string PayoutOff { get; init; } = string.Empty;

    /// <summary>DIP 8 on, as the plan prints it.</summary>
    public string PayoutOn { get; init; } = string.Empty;

    /// <summary>Whether the percentage is out of the switches' hands: a link is fitted, or there is only one.</summary>
    [JsonIgnore]
    public bool PercentageIsFixed => ForcedPercentIndex is not null || Percentages.Count <= 1;

    /// <summary>The plan with the percentage link at <paramref name="index"/>, or none.</summary>
    public DipPlan WithForcedPercentIndex(int? index) => this with { ForcedPercentIndex = index };

    /// <summary>The plan with the jackpot-in-tokens flag of each prize structure replaced.</summary>
    public DipPlan WithJackpotInTokens(IReadOnlyList<bool> flags)
    {
        ArgumentNullException.ThrowIfNull(flags);
        return this with { JackpotInTokensByIndex = [.. flags] };
    }

    /// <summary>
    /// The plan with an operator's relabelling laid over it: each part the override names replaces
    /// the plan's own, and the rest stand.
    /// </summary>
    public DipPlan WithOverride(DipPlanOverride? over)
    {
        if (over is null || over.IsEmpty) return this;
        return this with
        {
            CostOptions = over.Cost ?? CostOptions,
            PrizeStructures = over.Prize ?? PrizeStructures,
            PrizeLadders = over.PrizeLadder is { } ladders ? [.. ladders.Select(l => (IReadOnlyList<int>)l)] : PrizeLadders,
            PayoutOff = over.PayoutOff ?? PayoutOff,
            PayoutOn = over.PayoutOn ?? PayoutOn,
        };
    }

    /// <summary>
    /// What the switches set. <paramref name="percentLinkIndex"/> is the board's settable percentage
    /// links, which win over the switches and the plan's own link; <paramref name="displayOffsetPercent"/>
    /// is what the game is known to report above (or below) its set percentage, unless the operator
    /// has it report the set one.
    /// </summary>
    public ResolvedDipSettings Resolve(byte dip, int? percentLinkIndex = null, int displayOffsetPercent = 0,
        bool reportSelectedPercentage = false)
    {
        int cost = Field(dip, CostShift, CostBits);
        int prize = Field(dip, PrizeShift, PrizeBits);
        var (percent, source) = PercentFor(dip, prize, percentLinkIndex);
        bool shortfall = displayOffsetPercent < 0;
        return new ResolvedDipSettings
        {
            StakeLabel = At(CostOptions, cost) ?? string.Empty,
            Percent = percent,
            DisplayPercent = reportSelectedPercentage && shortfall ? percent : percent + displayOffsetPercent,
            PercentageSource = source,
            PrizeLabel = At(PrizeStructures, prize) ?? string.Empty,
            PrizeLadder = prize < PrizeLadders.Count ? PrizeLadders[prize] : [],
            JackpotInTokens = prize < JackpotInTokensByIndex.Count && JackpotInTokensByIndex[prize],
            PayoutMode = (dip & (1 << PayoutBit)) != 0 ? PayoutOn : PayoutOff,
            HasKnownPercentShortfall = shortfall,
            ReportSelectedPercentage = reportSelectedPercentage,
        };
    }

    /// <summary>
    /// Every stake and prize structure the plan offers, each with <paramref name="dip"/>'s other
    /// switches left as they are. Settings that print the same are listed once.
    /// </summary>
    public IReadOnlyList<MachineConfig> EnumerateConfigs(byte dip)
    {
        var configs = new List<MachineConfig>();
        int costs = Math.Max(1, Math.Min(CostOptions.Count, 1 << CostBits));
        int prizes = Math.Max(1, Math.Min(PrizeStructures.Count, 1 << PrizeBits));
        if (CostOptions.Count == 0 && PrizeStructures.Count == 0) return configs;
        for (int cost = 0; cost < costs; cost++)
        {
            for (int prize = 0; prize < prizes; prize++)
            {
                var config = ConfigAt(dip, cost, prize);
                if (config.StakeLabel.Length == 0 && config.JackpotLabel.Length == 0) continue;
                if (!configs.Any(c => c.StakeLabel == config.StakeLabel && c.JackpotLabel == config.JackpotLabel))
                    configs.Add(config);
            }
        }
        return configs;
    }

    /// <summary>The setting <paramref name="dip"/> itself makes, or null where the plan prints nothing for it.</summary>
    public MachineConfig? ConfigForDip(byte dip)
    {
        var config = ConfigAt(dip, Field(dip, CostShift, CostBits), Field(dip, PrizeShift, PrizeBits));
        return config.StakeLabel.Length == 0 && config.JackpotLabel.Length == 0 ? null : config;
    }

    private MachineConfig ConfigAt(byte dip, int cost, int prize)
    {
        int mask = (((1 << CostBits) - 1) << CostShift) | (((1 << PrizeBits) - 1) << PrizeShift);
        var packed = (byte)((dip & ~mask) | (cost << CostShift) | (prize << PrizeShift));
        int jackpot = prize < PrizeLadders.Count && PrizeLadders[prize].Count > 0 ? PrizeLadders[prize][0] : 0;
        return new MachineConfig(packed, At(CostOptions, cost) ?? string.Empty, At(PrizeStructures, prize) ?? string.Empty, jackpot);
    }

    private (int Percent, DipPercentageSource Source) PercentFor(byte dip, int prize, int? percentLinkIndex)
    {
        if (percentLinkIndex is int link && Percentages.Count > 0)
            return (Percentages[Math.Clamp(link, 0, Percentages.Count - 1)], DipPercentageSource.Linked);
        if (ForcedPercentIndex is int forced && Percentages.Count > 0)
            return (Percentages[Math.Clamp(forced, 0, Percentages.Count - 1)], DipPercentageSource.PercentageLink);
        if (PrizePercentages is { Count: > 0 } byPrize)
            return (byPrize[Math.Min(prize, byPrize.Count - 1)], DipPercentageSource.Prize);
        if (Percentages.Count <= 1)
            return (Percentages.Count == 0 ? 0 : Percentages[0], DipPercentageSource.NonFunctional);
        int index = Field(dip, PercentShift, PercentBits);
        return (Percentages[Math.Min(index, Percentages.Count - 1)], DipPercentageSource.Switches);
    }

    private static int Field(byte dip, int shift, int bits) => (dip >> shift) & ((1 << bits) - 1);

    private static string? At(IReadOnlyList<string> labels, int index) => index < labels.Count ? labels[index] : null;
}
