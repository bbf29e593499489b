using Sellaren.Core.Boards.Mach2000;
using Sellaren.Layout;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// Imports a .fml against the MACH2000E. Lamps, elements, buttons, digits and reels are
/// bound as on the MACH2000A, so every call is the MACH2000A binding's.
/// </summary>
public sealed class Mach2000RevolutionFmlBinding : IFmlBoardBinding
{
    /// <summary>
    /// Every member except BoardKey forwards to this MACH2000A binding.
    /// </summary>
    private readonly Mach2000FmlBinding _inner = new();

    /// <summary>
    /// This is the board's own key, so imports are tagged mach2000e even though they are bound as
    /// on the MACH2000A.
    /// </summary>
    public string BoardKey => Mach2000RevolutionBoardSet.BoardKey;

    public LampBinding? Lamp(int number) => _inner.Lamp(number);
    public LayoutElement? BoardElement(FmlRecord record) => _inner.BoardElement(record);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence) =>
        _inner.BindButton(button, input, coinPence);

    public (int, int)? Digit(int number) => _inner.Digit(number);

    public int? ReelStopKey(int reel, int stop) => _inner.ReelStopKey(reel, stop);

    public int StepsPerStop(int stops) => _inner.StepsPerStop(stops);

    public int ReelOffset(FmlRecord record, bool reversed) => _inner.ReelOffset(record, reversed);
}
