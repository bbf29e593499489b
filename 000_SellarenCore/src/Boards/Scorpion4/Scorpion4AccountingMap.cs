namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>Where a Scorpion 4 game keeps its books: the credit, the money wagered and won, and the game's percentage.</summary>
public sealed record Scorpion4AccountingMap
{
    public IReadOnlyList<Scorpion4RamCell> Credit { get; init; } = [];
    public IReadOnlyList<Scorpion4RamCell> Wagered { get; init; } = [];
    public IReadOnlyList<Scorpion4RamCell> Won { get; init; } = [];

    /// <summary>Where the game keeps its running percentage, where it does.</summary>
    public Scorpion4RamCell? GamePercent { get; init; }
}
