namespace Sellaren.Core.Boards;

/// <summary>A board a player can put a coin into by its value.</summary>
public interface ICoinBoard : IBoard
{
    /// <summary>Puts a coin of <paramref name="pence"/> into the board's coin mech; false when the
    /// mech refuses it.</summary>
    bool InsertCoin(int pence);
}
