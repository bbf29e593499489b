/*
 * Adds scorpion4 accounting figures to the coin-tally diagnostics when the frame carries a
 * Scorpion4AccountingReading, and otherwise returns the coin-tally readings unchanged.
 */
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Boards.Scorpion4;

public sealed class Scorpion4Readouts : IBoardReadouts
{
    public DiagnosticsReadings Read(CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var board = CoinTallyReadouts.Instance.Read(frame);
        if (frame.BoardState is not Scorpion4AccountingReading a)
            return board;
        // The price is clamped to int.MaxValue. Tens of pence use integer division, so 125 pence
        // gives 12.
        return board with
        {
            StakePence = a.WageredPence,
            PricePence = (int)Math.Min(int.MaxValue, a.LastStakePence),
            WageredTenP = a.WageredPence / 10,
            WinningsTenP = a.WinningsPence / 10
        };
    }
}
