using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Cabinet;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// One paytable line: the up-to-three hit symbols followed by the prize text.
/// </summary>
/// <param name="Symbol1">First hit symbol.</param>
/// <param name="Symbol2">Second hit symbol.</param>
/// <param name="Symbol3">Third hit symbol.</param>
/// <param name="PrizeText">What the line pays.</param>
public sealed record PaytableRowViewModel(
    BitmapImage Symbol1,
    BitmapImage Symbol2,
    BitmapImage Symbol3,
    string PrizeText)
{
    /// <summary>
    /// Creates a line whose three symbols are the same.
    /// </summary>
    /// <param name="symbol">The hit symbol.</param>
    /// <param name="prizeText">What the line pays.</param>
    public PaytableRowViewModel(BitmapImage symbol, string prizeText)
        : this(symbol, symbol, symbol, prizeText)
    {
    }

    /// <summary>
    /// Gets or sets the win lamp for this line. Null when the board has no such lamp.
    /// </summary>
    public LampBinding? WinLamp { get; init; }

    /// <summary>
    /// Gets or sets the payline-value lamp. Null when the board has no such lamp.
    /// </summary>
    public LampBinding? ValueLamp { get; init; }

    /// <summary>
    /// Gets or sets the lamps drawn on this prize tile.
    /// </summary>
    public IReadOnlyList<LampBinding>? RowLamps { get; init; }
}
