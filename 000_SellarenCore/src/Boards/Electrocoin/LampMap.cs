namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>The lamps behind a game's deck buttons and prompts, and the lamp pairs of its win plan.</summary>
public sealed record LampMap
{
    public LampAddress Hold1 { get; init; }
    public LampAddress Hold2 { get; init; }
    public LampAddress Hold3 { get; init; }
    public LampAddress Collect { get; init; }
    /// <summary>Null where the cancel button has no lamp.</summary>
    public LampAddress? Cancel { get; init; }
    public LampAddress Start { get; init; }
    public LampAddress Auto { get; init; }
    public LampAddress NudgesRemaining3 { get; init; }
    public LampAddress NudgesRemaining2 { get; init; }
    public LampAddress NudgesRemaining1 { get; init; }
    public LampAddress? BankCollect { get; init; }
    public LampAddress? InsertCoin { get; init; }

    /// <summary>Each win-plan row's two lamps, top row first; null where the plan is unlit.</summary>
    public IReadOnlyList<LampPair>? WinPlanRows { get; init; }
}
