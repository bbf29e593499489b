using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Devices;
using Sellaren.Layout.Boards.Electrocoin;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// Typed access to a board family's own <b>machine</b> from a <see cref="CabinetFrame"/>. The frame
/// carries an open seam, <see cref="CabinetFrame.BoardState"/>, rather than hard-coding the family —
/// board families have no common machine type to declare on the neutral frame. A UI that is not built
/// for a family simply reads nothing.
/// </summary>
public static class ElectrocoinFrameAccess
{
    /// <summary>
    /// The board's own machine, for the views a neutral frame cannot carry.
    /// </summary>
    public static ElectrocoinFrame? Electrocoin(this CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A frame from another family, or one with no board state, gives null here rather than
        // throwing, so each caller decides what "not this family" means.
        return frame.BoardState as ElectrocoinFrame;
    }

    /// <summary>The machine's DIP links, or <c>0</c> where it has none.</summary>
    public static byte ElectrocoinDipSwitches(this CabinetFrame frame)
    {
        ElectrocoinFrame? frameState = frame.Electrocoin();
        // A frame from another family also reads 0, which cannot be told apart from a machine
        // whose links are all off.
        return frameState is null ? (byte)0 : frameState.DipSwitches;
    }
}
