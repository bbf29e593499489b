using Sellaren.Core.Boards.Epoch;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Epoch;

namespace Sellaren.Cabinet.Boards.Epoch;

/// <summary>
/// The coin mech an Epoch cabinet is paid through.
/// Which line a coin lands on is the set's wiring; the accounting the firmware keeps is the
/// board's and is not repeated here.
/// </summary>
public sealed class EpochCoinSlot : ICoinAcceptor
{
    private readonly EpochBoard _board;

    /// <summary>Binds the slot to the lines the board exposes.</summary>
    public EpochCoinSlot(EpochBoard board)
    {
        _board = board ?? throw new ArgumentNullException(nameof(board));
    }

    /// <inheritdoc />
    public event Action<int>? CoinAccepted;

    /// <inheritdoc />
    public bool Insert(ButtonElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // With no coin channel, or a code the board refuses, the insert fails and no event is
        // raised.
        if (element.CoinChannel is not { } line || !_board.InsertCoinCode(line))
            return false;

        // The value reported is the named coin's denomination, else the element's own pence, else
        // 0.
        CoinAccepted?.Invoke(element.Coin is { } coin
            ? Core.Money.CoinDenominations.Pence(coin)
            : element.CoinPence ?? 0);
        return true;
    }
}
