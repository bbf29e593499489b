using Sellaren.Core.Boards.Igts2000;
using Sellaren.Core.Devices.CoinMechs;

namespace Sellaren.Cabinet.Boards.Igts2000;

/// <summary>
/// The IGT 2000's single coin acceptor: a coin of its one size is passed to <see cref="Igts2000Board.InsertCoin"/>, every other size is
/// rejected. <see cref="CoinAccepted"/> fires once per coin the board accepts.
/// </summary>
public sealed class Igts2000CoinDrop(Igts2000Board board, int pence) : ICoinAcceptor
{
    public int Pence => pence;
    public event Action<int>? CoinAccepted;

    public bool Insert(int value)
    {
        // A coin of another size is refused without reaching the board. CoinAccepted is raised
        // only after the board accepts the coin.
        if (value != pence || !board.InsertCoin()) return false;
        CoinAccepted?.Invoke(value);
        return true;
    }
}
