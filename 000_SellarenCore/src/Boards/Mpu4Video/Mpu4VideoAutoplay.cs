namespace Sellaren.Core.Boards.Mpu4Video;

/// <summary>Seats a player at an MPU4 video cabinet: it keeps the price of a game on the credit and presses the game's switches.</summary>
public static class Mpu4VideoAutoplay
{
    /// <summary>Cycles between the player's steps: 40 ms of the 1 MHz main board.</summary>
    public const long TickCycles = 40_000;

    /// <summary>A player at <paramref name="board"/>, whose first button starts a game and the rest play it.</summary>
    public static BoardAutoplaySeat<BoardAutoplayer> Seat(ICoinBoard board, Mpu4VideoAutoplayMap map, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(map);
        var inputs = map.Buttons.Select(b => b.Page * 8 + b.Bit).ToArray();
        return BoardAutoplay.Seat(board, new AutoplayPlan
        {
            Start = inputs.Length > 0 ? inputs[0] : -1,
            OtherButtons = [.. inputs.Skip(1)],
            Coins = BoardAutoplay.Coins(board, map.Coins.Select(c => c.Pence)),
            Credit = () => map.CreditAddress >= 0 && map.CreditAddress < board.Nvram.Length ? board.Nvram[map.CreditAddress] * map.CreditUnitPence : 0,
            PriceOfPlayPence = map.PriceOfPlayPence,
        }, seed);
    }
}
