namespace Sellaren.Core.WinPlan;

/// <summary>
/// What was found of a game's win plan: the prize ladder of each prize structure, the percentage
/// each percentage setting claims, and the price of play each cost setting charges, where these
/// could be read.
/// </summary>
public sealed record WinPlanReport
{
    /// <summary>Whether the win plan was read.</summary>
    public bool Decoded { get; init; }

    /// <summary>How the plan was read, or why it could not be.</summary>
    public string Format { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    /// <summary>How many symbols win.</summary>
    public int WinSymbolCount { get; init; }

    /// <summary>Each prize structure's awards in pounds, top prize first.</summary>
    public IReadOnlyList<IReadOnlyList<int>> Ladders { get; init; } = [];

    /// <summary>The percentage each percentage setting claims, where the ROM says.</summary>
    public IReadOnlyList<int>? RomPercentages { get; init; }

    /// <summary>A note on how the ROM's percentages compare with the plan's; null where there is nothing to say.</summary>
    public string? PercentageCrossCheckNote { get; init; }

    /// <summary>The price of play each cost setting charges, in pence; null where it was not measured.</summary>
    public IReadOnlyList<int?>? PricePenceByCost { get; init; }

    /// <summary>The report with the measured prices laid in.</summary>
    public WinPlanReport WithPrices(IReadOnlyList<int?>? prices) => this with { PricePenceByCost = prices };
}
