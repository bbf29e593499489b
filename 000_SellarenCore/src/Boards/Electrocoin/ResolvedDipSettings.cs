namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>What a game's DIP switches (and links) set it to: its stake, percentage, prize structure and payout.</summary>
public sealed record ResolvedDipSettings
{
    /// <summary>The price of a game, as the plan prints it.</summary>
    public required string StakeLabel { get; init; }

    /// <summary>The percentage the game is set to pay.</summary>
    public required int Percent { get; init; }

    /// <summary>The percentage the game reports, which a known shortfall may put below <see cref="Percent"/>.</summary>
    public required int DisplayPercent { get; init; }

    public required DipPercentageSource PercentageSource { get; init; }

    /// <summary>The prize structure's label.</summary>
    public required string PrizeLabel { get; init; }

    /// <summary>The prize structure's awards in pounds, top prize first.</summary>
    public required IReadOnlyList<int> PrizeLadder { get; init; }

    /// <summary>Whether the prize structure pays its jackpot in tokens.</summary>
    public required bool JackpotInTokens { get; init; }

    /// <summary>DIP 8's payout setting, as the plan prints it.</summary>
    public required string PayoutMode { get; init; }

    /// <summary>Whether the game is known to report less than it is set to pay.</summary>
    public required bool HasKnownPercentShortfall { get; init; }

    /// <summary>Whether the operator has the game report the percentage it is set to.</summary>
    public required bool ReportSelectedPercentage { get; init; }

    /// <summary>Whether the reported percentage differs from the set one.</summary>
    public bool HasPercentDisplayOffset => DisplayPercent != Percent;

    /// <summary>A line telling the operator why the reported percentage differs; null where it does not.</summary>
    public string? PercentDisplayNote => HasPercentDisplayOffset
        ? $"This game reports {DisplayPercent}% when set to {Percent}%."
        : null;

    /// <summary>The top prize with its unit ("£10 tokens"), or null where the ladder has none.</summary>
    public string? HeadlinePrizeLabel => PrizeLadder.Count > 0 && PrizeLadder[0] > 0
        ? $"£{PrizeLadder[0]}{(JackpotInTokens ? " tokens" : string.Empty)}"
        : null;
}
