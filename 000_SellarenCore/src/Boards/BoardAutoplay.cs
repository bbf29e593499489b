namespace Sellaren.Core.Boards;

/// <summary>Seats the board player at a board.</summary>
public static class BoardAutoplay
{
    /// <summary>A player seated at <paramref name="board"/>, playing by <paramref name="plan"/>.</summary>
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(IBoard board, AutoplayPlan plan, ulong seed)
        => new(new BoardAutoplayer(board, plan, seed));

    /// <summary>Each coin as the player puts it in: through the board's coin mech.</summary>
    public static IReadOnlyList<(Func<bool> Insert, int Pence)> Coins(ICoinBoard board, IEnumerable<int> pence)
        => [.. pence.Where(p => p > 0).Select(p => ((Func<bool>)(() => board.InsertCoin(p)), p))];
}
