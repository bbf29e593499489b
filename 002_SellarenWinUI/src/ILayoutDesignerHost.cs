using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Linked;

namespace Sellaren.WinUI;

// What the layout designer reads from the window that hosts it; MainWindow
// implements it.
public interface ILayoutDesignerHost
{
    ComboBox MachineFilter { get; }
    /// <summary>
    /// MainWindow returns an empty list, not null, for club sessions and boards without a link
    /// seam.
    /// </summary>
    IReadOnlyList<LinkedSeat> EditorSeats(LayoutManifest manifest);
    double? BoardReelSymbolAspect { get; }
    double? BoardReelSymbolOffsetLimit { get; }
    bool BoardStylesReelWindows { get; }
    void RefreshReelWindows();
    IReadOnlyDictionary<string, double> BoardNamedLamps(int board);
    string? BoardBindableLamp(int board, string text);
}
