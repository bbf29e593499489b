using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4Plasma;

/// <summary>
/// How an MPU4 Plasma .fml becomes a layout: the MPU4's bindings throughout,
/// with the plasma record turned into a video screen showing the board's display.
/// </summary>
public sealed class Mpu4PlasmaFmlBinding : Sellaren.Layout.Import.IFmlBoardBinding
{
    /// <summary>The .fml record type of the plasma panel.</summary>
    public const int PlasmaType = 35;

    /// <summary>
    /// Every member but BoardElement is forwarded to this MPU4 binding, built with the same coin
    /// mech.
    /// </summary>
    private readonly Sellaren.Layout.Import.IFmlBoardBinding _mpu4;

    public Mpu4PlasmaFmlBinding(string? coinMech = null) => _mpu4 = new Sellaren.Layout.Boards.Mpu4.Mpu4FmlBinding(coinMech);

    public string BoardKey => "mpu4plasma";
    public int? StartInput => _mpu4.StartInput;

    public LampBinding Lamp(int number) => _mpu4.Lamp(number);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence) =>
        _mpu4.BindButton(button, input, coinPence);

    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence) =>
        _mpu4.BindButton(record, button, input, coinPence);

    public int? CoinPence(FmlRecord record, int? legendPence) => _mpu4.CoinPence(record, legendPence);

    public IReadOnlyCollection<int> ExtraCommonU32 => _mpu4.ExtraCommonU32;
    public bool LampDigits => _mpu4.LampDigits;
    public (int, int)? Digit(int number) => _mpu4.Digit(number);
    public int? ReelStopKey(int reel, int stop) => _mpu4.ReelStopKey(reel, stop);
    public int StepsPerStop(int stops) => _mpu4.StepsPerStop(stops);
    public int ReelOffset(FmlRecord record, bool reversed) => _mpu4.ReelOffset(record, reversed);
    public int ReelDrawTerm(FmlRecord record) => _mpu4.ReelDrawTerm(record);

    /// <summary>A video screen for the plasma record; null for any other.</summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Only the plasma record becomes an element. For every other record the answer is null.
        if (record.Type != PlasmaType) return null;
        // The screen shows video source 0 with a uniform fit, and it carries no record position of
        // its own here.
        return new VideoScreenElement
        {
            Name = "Plasma panel",
            Source = 0,
            Fit = ImageFit.Uniform,
        };
    }
}
